/*
 * Request record carrying the list of document ids for an agent's knowledge.
 */
namespace Ralratec.Sdk.Models;

public sealed record SetAgentKnowledgeRequest(
    IReadOnlyList<string> DocumentIds)
{
}
