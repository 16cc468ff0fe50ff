namespace Ralratec.Sdk.Models;

/// <summary>A conversation row.</summary>
public sealed record WhatsAppConversation(
    string Id,
    string NumberId,
    string Phone,
    string? UserId,
    string? Name,
    string? EndUserRef,
    string Mode,
    WhatsAppWindow Window,
    DateTimeOffset? LastMessageAt,
    string? LastMessagePreview,
    DateTimeOffset CreatedAt);
