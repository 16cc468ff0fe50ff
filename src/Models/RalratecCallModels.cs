/*
 * Immutable records describe an outbound call request, with its recipient, consent, optional
 * schedule, calling window and retry limits, and the shapes of call attempts, extracted result
 * fields and outcomes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

public sealed record RalratecCallWindow
{
    public string? Timezone { get; init; }
    public IReadOnlyList<int>? Days { get; init; }
    public string? Start { get; init; }
    public string? End { get; init; }
}

public sealed record RalratecCallPerson(string? Ref = null, string? DisplayName = null);

public sealed record RalratecCallRequest(string AgentId, string To, RalratecCallConsent Consent)
{
    public RalratecCallPerson? EndUser { get; init; }

    public IReadOnlyDictionary<string, string>? Context { get; init; }

    [JsonConverter(typeof(RalratecNullableUtcTimeConverter))]
    public DateTimeOffset? ScheduledAt { get; init; }

    public RalratecCallWindow? Window { get; init; }

    public int? MaxAttempts { get; init; }

    public int? RetryAfterMinutes { get; init; }

    public int? MaxDurationSeconds { get; init; }
}

public sealed record RalratecCallAttempt(
    string CallId,
    DateTimeOffset At,
    DateTimeOffset? AnsweredAt,
    DateTimeOffset? EndedAt,
    int? SipCode,
    string? EndReason);

public sealed record RalratecCallResultField(string Key, string Label, string Type, JsonElement? Value, string Evidence)
{
    /// <summary>
    /// Turns the optional JSON value into text. A missing value or JSON null gives null. A JSON
    /// string gives its unquoted content, so "yes" becomes yes. Any other kind gives its raw JSON,
    /// so 42 stays 42 and an object keeps its braces.
    /// </summary>
    public string? ValueText =>
        Value is null || Value.Value.ValueKind == JsonValueKind.Null
            ? null
            : Value.Value.ValueKind == JsonValueKind.String
                ? Value.Value.GetString()
                : Value.Value.GetRawText();
}

public sealed record RalratecCallOutcome(string Key, string Label);
