namespace Ralratec.Sdk.Models;

/// <summary>An opaque tracked share link carrying playback progress.</summary>
public sealed record RalratecVideoLink(
    string Id,
    string VideoId,
    string Url,
    string Token,
    string Source,
    string? EndUserRef,
    string? ClientRef,
    string? Label,
    string? ConversationId,
    string? MessageId,
    DateTimeOffset? ExpiresAt,
    bool Revoked,
    DateTimeOffset CreatedAt,
    RalratecVideoProgress Progress);
