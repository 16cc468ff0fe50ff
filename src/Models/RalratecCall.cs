/*
 * Immutable records hold a call with its attempts and results, a page of calls with a next cursor,
 * and one conversation turn; they carry data, plus a key lookup over result fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralratec.Sdk.Models;

public sealed record RalratecCall(
    string Id,
    string Status,
    string? Reason,
    string AgentId,
    string To,
    RalratecCallPerson? EndUser,
    IReadOnlyDictionary<string, string>? Context,
    DateTimeOffset? ScheduledAt,
    RalratecCallWindow? Window,
    int MaxAttempts,
    IReadOnlyList<RalratecCallAttempt>? Attempts,
    int? DurationSeconds,
    bool HasRecording,
    RalratecCallResults? Results,
    bool Test,
    DateTimeOffset CreatedAt,
    DateTimeOffset? FinishedAt)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an object initializer.
    /// </summary>
    public bool? Replayed { get; init; }
}

public sealed record RalratecCallResults(
    string Status,
    string? Reason,
    RalratecCallOutcome? Outcome,
    IReadOnlyList<RalratecCallResultField> Fields,
    string? Summary,
    string? Source,
    DateTimeOffset? UpdatedAt = null)
{
    /// <summary>
    /// Compares keys case-sensitively in list order, so a duplicate key returns its first field and
    /// a missing key returns null.
    /// </summary>
    public RalratecCallResultField? Field(string key) => Fields.FirstOrDefault(f => f.Key == key);
}

public sealed record RalratecCallsPage(
    IReadOnlyList<RalratecCall> Items,
    string? NextCursor);

public sealed record RalratecCallTurn(
    string Role,
    string Text,
    DateTimeOffset At);
