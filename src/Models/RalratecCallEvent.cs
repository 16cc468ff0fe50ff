namespace Ralratec.Sdk.Models;

/// <summary>
/// Lifecycle event for a call the agent started.
/// </summary>
public sealed record RalratecCallEvent(
    string CallRequestId,
    string? CallId,
    string? AgentName,
    string Channel,
    string Status,
    string? Reason,
    string? AgentId,
    string To,
    RalratecCallPerson? EndUser,
    IReadOnlyDictionary<string, string>? Context,
    IReadOnlyList<RalratecCallAttempt>? Attempts,
    int? DurationSeconds,
    RalratecCallResults? Results,
    bool Test);
