/*
 * Result record pairing the returned agent spec with an integer version.
 */
namespace Ralratec.Sdk.Models;

public sealed record PublishResult(
    AgentSpec Agent,
    int Version)
{
}
