/*
 * Immutable records that describe a session's details and the outcome of ending a session.
 */
using System;
using System.Collections.Generic;

namespace Ralratec.Sdk.Models;

/// <summary>
/// Test and Context default to null when omitted, and the start, end and duration values can also
/// be null.
/// </summary>
public sealed record SessionDetails(
    string SessionId,
    string Mode,
    string Status,
    AgentRef Agent,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    double? DurationSeconds,
    EndUserRefInfo EndUser,
    IReadOnlyList<TranscriptEntry> Transcript,
    bool? Test = null,
    System.Text.Json.JsonElement? Context = null);

public sealed record SessionEndResult(string SessionId, string Status, double? DurationSeconds);
