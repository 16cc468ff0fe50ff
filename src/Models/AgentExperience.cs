/*
 * Immutable record of optional agent modes, default mode and avatar settings.
 */
namespace Ralratec.Sdk.Models;

public sealed record AgentExperience(
    IReadOnlyList<string>? Modes = null,
    string? DefaultMode = null,
    AgentAvatarSettings? Avatar = null);
