using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>A stored video. POSTER/THUMB/PREVIEW are omitted while the pipeline
/// is still producing them; STATUS tells the caller whether the media is READY.</summary>
public sealed record RalratecVideo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    /// <summary>The video's description.</summary>
    [property: JsonPropertyName("description")] string Description,
    /// <summary>The video's processing status, e.g. READY once the media is playable.</summary>
    [property: JsonPropertyName("status")] string Status,
    /// <summary>Why processing failed; only populated once STATUS is FAILED.</summary>
    [property: JsonPropertyName("failure")] string? Failure,
    /// <summary>Readable by sub-account API keys of this account.</summary>
    [property: JsonPropertyName("sharedWithSubAccounts")] bool SharedWithSubOrgs,
    /// <summary>Whether the video is shared.</summary>
    [property: JsonPropertyName("shared")] bool Shared,
    /// <summary>The uploaded source's file name.</summary>
    [property: JsonPropertyName("filename")] string? Filename,
    /// <summary>Duration in seconds, when probed from the uploaded source.</summary>
    [property: JsonPropertyName("durationSeconds")] double? DurationSeconds,
    /// <summary>Playback width in pixels, when probed.</summary>
    [property: JsonPropertyName("width")] int? Width,
    /// <summary>Playback height in pixels, when probed.</summary>
    [property: JsonPropertyName("height")] int? Height,
    /// <summary>The raw upload's size in bytes.</summary>
    [property: JsonPropertyName("sourceBytes")] long SourceBytes,
    /// <summary>The video's total stored footprint in bytes.</summary>
    [property: JsonPropertyName("storedBytes")] long StoredBytes,
    /// <summary>Whether the video is deliverable over WhatsApp.</summary>
    [property: JsonPropertyName("whatsappReady")] bool WhatsappReady,
    /// <summary>The poster still (media host URL); omitted while processing.</summary>
    [property: JsonPropertyName("posterUrl")] string? PosterUrl,
    /// <summary>The square thumbnail video (media host URL); omitted while processing.</summary>
    [property: JsonPropertyName("thumbUrl")] string? ThumbUrl,
    /// <summary>The preview video (media host URL); omitted while processing.</summary>
    [property: JsonPropertyName("previewUrl")] string? PreviewUrl,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("readyAt")] DateTimeOffset? ReadyAt)
{
    /// <summary>
    /// Codec metadata per stored file, keyed by rendition name; absent while processing.
    /// </summary>
    [JsonPropertyName("renditions")]
    public IReadOnlyDictionary<string, RalratecVideoRendition>? Renditions { get; init; }
}
