namespace Ralratec.Sdk.Models;

/// <summary>
/// Direction, Type and Status stay raw strings. System.Text.Json does not enforce the non-nullable
/// annotations, so a reply lacking a required field still deserializes, with null there.
/// </summary>
public sealed record WhatsAppMessage(
    string Id,
    string ConversationId,
    string Direction,
    string Type,
    string? Text,
    string? Sender,
    string Status,
    WhatsAppMessageError? Error,
    WhatsAppTemplateMessage? Template,
    WhatsAppMedia? Media,
    string? ClientRef,
    string? ReplyTo,
    DateTimeOffset At,
    DateTimeOffset? SentAt,
    DateTimeOffset? DeliveredAt,
    DateTimeOffset? ReadAt,
    DateTimeOffset? ExpiresAt
)
{
    /// <summary>
    /// True only when an outbound TEXT message was held by quiet hours — scheduled for delivery
    /// after service hours. Read over JSON. <see cref="Direction"/> + <see cref="Type"/> are
    /// passed through as raw strings so consumers don't have to special-case unknown values.
    /// </summary>
    public bool? Held { get; init; }
}

/// <summary>Why a message failed, as the platform reported it.</summary>
public sealed record WhatsAppMessageError(string Code, string? Message);
