/*
 * Record of optional language settings; Languages is set only through initializers.
 */
namespace Ralratec.Sdk.Models;

public sealed record AgentLanguage(
    string? Primary = null,
    bool? FollowUser = null)
{
    public IReadOnlyList<string>? Languages { get; init; }
}
