using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>
/// `whatsapp.call.permission.updated` — a WhatsApp-calling permission row changed:
/// the agent asked a contact about calling, or the contact allowed or denied.
/// </summary>
/// <param name="ConversationId">The conversation the row belongs to.</param>
/// <param name="NumberId">The number the conversation is on.</param>
/// <param name="Phone">The contact's phone number, E.164.</param>
/// <param name="UserId">The user the permission belongs to (empty for a phone-only contact).</param>
/// <param name="EndUserRef">The client's reference for the contact.</param>
/// <param name="Status">`approved`, `denied` or `pending`.</param>
/// <param name="Permanent">Whether a contact's answer is permanent; a request's is not.</param>
/// <param name="ExpiresAt">When the permission lapses, if it does.</param>
/// <param name="Source">What Waba reported the permission by (empty for a bot request).</param>
/// <param name="At">When the row changed.</param>
public sealed record WhatsAppCallPermissionUpdated(
    [property: JsonPropertyName("conversation_id")] string ConversationId,
    [property: JsonPropertyName("number_id")] string NumberId,
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("end_user_ref")] string EndUserRef,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("permanent")] bool Permanent,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("at")] DateTimeOffset At)
{
    /// <summary>The event type this describes.</summary>
    public const string EventType = "whatsapp.call.permission.updated";

    /// <summary>Read the permission update out of a delivered event.</summary>
    /// <param name="evt">The event as it arrived.</param>
    /// <returns>The decoded event.</returns>
    public static WhatsAppCallPermissionUpdated Read(RalratecWebhookEvent evt)
    {
        // This check runs before evt.Type is read, so a null event raises ArgumentNullException
        // rather than NullReferenceException.
        ArgumentNullException.ThrowIfNull(evt);
        // The string comparison is ordinal and case-sensitive, so only the exact constant passes.
        // A differently cased type is rejected.
        if (evt.Type != EventType)
            throw new ArgumentException($"This is a {evt.Type} event.", nameof(evt));
        // Deserialize returns null when the payload is the JSON literal null, so that case is
        // thrown as a JsonException like other bad data. Because the record binds through its
        // constructor, a field missing from the payload arrives as its default: null for a string,
        // false for a bool, null for ExpiresAt.
        return JsonSerializer.Deserialize<WhatsAppCallPermissionUpdated>(evt.Data)
            ?? throw new JsonException("The event has no data.");
    }
}

/// <summary>
/// `whatsapp.call.started` / `whatsapp.call.ended`.
/// </summary>
/// <param name="CallId">The platform's id for the call.</param>
/// <param name="NumberId">The number the call comes in on.</param>
/// <param name="ConversationId">The call's own conversation.</param>
/// <param name="Direction">`user_initiated` or `business_initiated`.</param>
/// <param name="From">The caller's phone number, E.164.</param>
/// <param name="To">The called number, E.164 (the business number on a user-initiated call).</param>
/// <param name="AgentId">Who picked up (empty while Ringing).</param>
/// <param name="AgentName">The name shown for that agent.</param>
/// <param name="StartedBy">`BUSINESS`, `USER` or `AGENT`.</param>
/// <param name="ClientRef">Your reference for the business that took the call.</param>
/// <param name="EndUserRef">The client's reference for the contact.</param>
/// <param name="Context">Your opaque document for the call.</param>
/// <param name="StartedAt">When the contact's side connected (Started events only).</param>
/// <param name="Test">Whether this is a test.</param>
public sealed record WhatsAppCallEvent(
    [property: JsonPropertyName("call_id")] string CallId,
    [property: JsonPropertyName("number_id")] string NumberId,
    [property: JsonPropertyName("conversation_id")] string ConversationId,
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("to")] string To,
    [property: JsonPropertyName("agent_id")] string AgentId,
    [property: JsonPropertyName("agent_name")] string AgentName,
    [property: JsonPropertyName("started_by")] string StartedBy,
    [property: JsonPropertyName("client_ref")] string ClientRef,
    [property: JsonPropertyName("end_user_ref")] string EndUserRef,
    [property: JsonPropertyName("context")] IReadOnlyDictionary<string, string> Context,
    [property: JsonPropertyName("started_at")] DateTimeOffset? StartedAt,
    [property: JsonPropertyName("test")] bool Test)
{
    /// <summary>The event type a call that came to an agent arrives as.</summary>
    public const string StartedType = "whatsapp.call.started";

    /// <summary>The event type a call that ended — missed or otherwise — arrives as.</summary>
    public const string EndedType = "whatsapp.call.ended";

    /// <summary>`ringing`, `connected`, `on_aether` or `ended` (Ended only).</summary>
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    /// <summary>`answered`, `declined`, `missed`, `failed` or `ended` (Ended only).</summary>
    [JsonPropertyName("end_reason")]
    public string? EndReason { get; init; }

    /// <summary>When the call ended (Ended only).</summary>
    [JsonPropertyName("ended_at")]
    public DateTimeOffset? EndedAt { get; init; }

    /// <summary>How long the call lasted, rounded up (Ended only).</summary>
    [JsonPropertyName("duration_seconds")]
    public int? DurationSeconds { get; init; }

    /// <summary>Read the call out of a delivered event.</summary>
    /// <param name="evt">The event as it arrived.</param>
    /// <returns>The decoded event.</returns>
    public static WhatsAppCallEvent Read(RalratecWebhookEvent evt)
    {
        // This check runs before evt.Type is read, so a null event raises ArgumentNullException
        // rather than NullReferenceException.
        ArgumentNullException.ThrowIfNull(evt);
        // One reader serves both types, and the decoded record does not keep evt.Type. A caller
        // that must tell a start from an end has to check evt.Type itself.
        if (evt.Type != StartedType && evt.Type != EndedType)
            throw new ArgumentException($"This is a {evt.Type} event.", nameof(evt));
        // Status, EndReason, EndedAt and DurationSeconds are init properties outside the
        // constructor, so a Started payload that lacks them leaves them null. Constructor fields
        // missing from the payload get their defaults, and a missing context leaves Context null.
        return JsonSerializer.Deserialize<WhatsAppCallEvent>(evt.Data)
            ?? throw new JsonException("The event has no data.");
    }
}
