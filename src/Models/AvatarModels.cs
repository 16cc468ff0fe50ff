using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>Structural report produced when processing an avatar.</summary>
public sealed record AvatarReport(
    int? MorphTargets = null,
    IReadOnlyList<string>? VisemeMorphs = null,
    IReadOnlyList<string>? MissingForLipSync = null,
    bool? Blink = null,
    bool? Gaze = null,
    long? Triangles = null,
    int? Textures = null,
    int? MaxTextureSize = null,
    long? OriginalBytes = null,
    long? OptimizedBytes = null,
    IReadOnlyList<string>? Warnings = null);

/// <summary>URLs of the display assets.</summary>
public sealed record AvatarFiles(string Model, string? Materials = null, string? Animation = null);

/// <summary>A processed avatar.</summary>
public sealed record Avatar(
    string Id,
    string Name,
    string Source,
    string Type,
    string Status,
    string? Error,
    string? LipSync,
    AvatarReport? Report,
    AvatarFiles? Files,
    string? PreviewUrl,
    long? SizeBytes,
    DateTimeOffset? CreatedAt)
{
    /// <summary>True when the avatar is processed and playable.</summary>
    [JsonIgnore]
    public bool IsReady => Status == "ready";
}

/// <summary>Appearance settings for agents.</summary>
public sealed record AgentAvatarSettings(
    string AvatarId,
    string? Background = null,
    string? Framing = null)
{
    /// <summary>
    /// Voice is not a constructor parameter, so it is set with an object initializer and is left
    /// out of Deconstruct. It stays null unless set, still counts in record equality, and is
    /// carried over by with-expressions.
    /// </summary>
    public string? Voice { get; init; }
}
