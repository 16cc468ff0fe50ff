using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Ralratec.Sdk.Models;

/// <summary>A WhatsApp QA run of one sequence version.</summary>
public sealed record WhatsAppSequenceRun(string Id, string SequenceId, int Version, string Status, string NumberId, string ConversationId, string? ClientRef, string? EndUserRef, IReadOnlyList<WhatsAppSequenceAnswer> Answers, double? Points, double? MaxPoints, int? Score, bool? Passed, string? Failure, DateTimeOffset StartedAt, DateTimeOffset? FinishedAt)
{
    /// <summary>
    /// A plain bool, so a payload that omits it deserializes as false.
    /// </summary>
    public bool Replayed { get; init; }

    /// <summary>
    /// Nullable, unlike Replayed, so an absent value stays null instead of reading as false.
    /// </summary>
    public bool? Test { get; init; }

    /// <summary>Raw run variables.</summary>
    public IReadOnlyDictionary<string, JsonElement>? Variables { get; init; }

    /// <summary>Recipient phone captured on the run.</summary>
    public string? Phone { get; init; }

    /// <summary>Recipient display name captured on the run.</summary>
    public string? Name { get; init; }

    /// <summary>Reads the run from a whatsapp.sequence.* webhook event.</summary>
    public static WhatsAppSequenceRun Read(RalratecWebhookEvent evt) =>
        evt is null ? throw new ArgumentNullException(nameof(evt))
        : !evt.Type.StartsWith("whatsapp.sequence.", StringComparison.Ordinal) ? throw new ArgumentException($"This is a {evt.Type} event.", nameof(evt))
        : JsonSerializer.Deserialize<WhatsAppSequenceRun>(evt.Data, RalratecJson.Options) ?? throw new JsonException("The event has no data.");
}

/// <summary>A page of WhatsApp QA runs.</summary>
public sealed record WhatsAppSequenceRunsPage(IReadOnlyList<WhatsAppSequenceRun> Items, DateTimeOffset? NextBefore);

/// <summary>Options for starting a WhatsApp QA run.</summary>
public sealed record WhatsAppSequenceRunOptions
{
    /// <summary>
    /// These values are plain strings, but a run exposes its Variables as raw JSON elements, so
    /// read them back with JsonElement accessors rather than as strings.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Variables { get; init; }

    public string? ClientRef { get; init; }

    public string? EndUserRef { get; init; }

    public WhatsAppOptIn? OptIn { get; init; }

    public string? IdempotencyKey { get; init; }
}
