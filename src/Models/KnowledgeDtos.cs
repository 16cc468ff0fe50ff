using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>A knowledge document scoped to your organization.</summary>
public sealed record KnowledgeDocument(
    string Id,
    string Name,
    long SizeBytes,
    string? ContentType,
    int? ChunkCount,
    DateTimeOffset? CreatedAt,
    IReadOnlyList<string> AgentIds)
{
    /// <summary>"processing" while Ralratec indexes the content; "ready" once it can ground calls.</summary>
    public string? Status { get; init; }

    /// <summary>
    /// Starts empty so the list is also non-null when the property is never set.
    /// </summary>
    private readonly IReadOnlyList<string> _scoringGuideForAgentIds = Array.Empty<string>();

    /// <summary>Agents whose recorded conversations this grounds the quality evaluation in.</summary>
    public IReadOnlyList<string> ScoringGuideForAgentIds
    {
        get => _scoringGuideForAgentIds;
        // A null value, such as an explicit JSON null, is stored as an empty list, so callers
        // never see null here.
        init => _scoringGuideForAgentIds = value ?? Array.Empty<string>();
    }

    /// <summary>True once the document is indexed and active.</summary>
    [JsonIgnore]
    public bool IsReady => string.Equals(Status, "ready", StringComparison.Ordinal);
}

/// <summary>The chosen avatar for a placement. <c>Background</c> is a flat color ("#RRGGBB") or a gradient (three hex stops with an angle). <c>Framing</c> is "portrait" (default) or "full-body".</summary>
public sealed record PlacementAvatar(string Id, string? Type = null, string? PreviewUrl = null, string? Background = null, string? Framing = null);
