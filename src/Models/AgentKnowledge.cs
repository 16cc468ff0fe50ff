/*
 * Immutable record wrapping a required, read-only list of document ids.
 */
namespace Ralratec.Sdk.Models;

public sealed record AgentKnowledge(
    IReadOnlyList<string> DocumentIds);
