/*
 * Immutable record of live-session settings: modes, default mode, limits, scoring.
 */
namespace Ralratec.Sdk.Models;

public sealed record AgentLiveSettings(
    IReadOnlyList<string> Modes,
    string DefaultMode,
    string? AvatarId,
    int? MaxMinutes,
    string? Language,
    LiveScoring Scoring)
{
}
