namespace Ralratec.Sdk.Models;

/// <summary>
/// Persisted call-log record for a call. Enrichment fields
/// (<see cref="AgentName"/>, <see cref="Phone"/>, <see cref="JourneyId"/>, …) may be missing.
/// </summary>
public sealed record RalratecCallResultsEvent(
    string CallId,
    string? AgentId,
    string? AgentName,
    string Direction,
    string? Phone,
    string? JourneyId,
    string? CallRequestId,
    string? EndUserRef,
    string? CustomerId,
    string? BusinessPhone,
    string Channel,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    int? DurationSeconds,
    bool Test,
    RalratecCallResults? Results);
