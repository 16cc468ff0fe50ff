namespace Ralratec.Sdk.Models;

/// <summary>
/// The resolved avatar attached to a session.
/// </summary>
public sealed record SessionAvatar(
    string Id,
    string Type,
    string LipSync,
    AvatarFiles Files,
    string PreviewUrl,
    string Background,
    string Framing);
