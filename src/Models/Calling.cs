/*
 * Immutable records for WhatsApp calling: a call check bundling number calling settings,
 * conversation, window and permission; a call permission request and its result; a permission
 * template; and options for a call. They hold data only, with no validation or behaviour.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Ralratec.Sdk.Models;

public sealed record WhatsAppCallCheck(
    WhatsAppNumberCalling Calling,
    string ConversationId,
    WhatsAppWindow Window,
    WhatsAppCallPermission Permission);

/// <summary>
/// Every property is optional, and nothing here requires or excludes any combination of text,
/// template or opt-in.
/// </summary>
public sealed record WhatsAppCallPermissionRequest
{
    public string? Text { get; init; }

    public WhatsAppTemplateMessage? Template { get; init; }

    public WhatsAppOptIn? OptIn { get; init; }

    public string? EndUserRef { get; init; }

    public string? ClientRef { get; init; }

    public string? IdempotencyKey { get; init; }
}

public sealed record WhatsAppCallPermissionResult(
    string Status,
    string ConversationId,
    string MessageId,
    WhatsAppCallPermission Permission,
    bool Replayed)
{
    /// <summary>
    /// Nullable, so an absent value stays distinct from false.
    /// </summary>
    public bool? Test { get; init; }
}

public sealed record WhatsAppCallPermissionTemplate(
    string Id,
    string Name,
    string Language,
    string Category,
    string Status,
    bool CallPermission,
    JsonElement Components);

public sealed record WhatsAppCallOptions
{
    public string? AgentId { get; init; }

    public IReadOnlyDictionary<string, string>? Context { get; init; }

    public string? EndUserRef { get; init; }

    public string? ClientRef { get; init; }

    public string? IdempotencyKey { get; init; }
}
