using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>Practice tuning for an agent: sessions, objections and timing options.</summary>
public sealed record AgentPractice
{
    /// <summary>
    /// Record equality compares these lists by reference, so equal contents in separate list
    /// instances make two practices unequal.
    /// </summary>
    public IReadOnlyList<PracticeSession>? Sessions { get; init; }

    public IReadOnlyList<string>? Objections { get; init; }

    public int? MinEndPercent { get; init; }

    public int? GraceSeconds { get; init; }

    public double? AnswerPauseSeconds { get; init; }

    public double? ListenDelaySeconds { get; init; }

    public bool? CallerVoiceOnly { get; init; }
}

/// <summary>The full definition of an agent, with its publish state and timestamps.</summary>
public sealed record AgentSpec(
    string Id,
    string Name,
    string? Purpose,
    AgentPersona? Persona,
    string? Instructions,
    string? OpeningLine,
    AgentLanguage? Language,
    AgentKnowledge? Knowledge,
    AgentExperience? Experience,
    AgentSessionSettings? Session,
    string Status,
    int? PublishedVersion,
    DateTimeOffset? PublishedAt,
    bool Advanced,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt,
    IReadOnlyList<string>? Placements = null,
    AgentScoring? Scoring = null,
    AgentLiveSettings? Live = null)
{
    /// <summary>
    /// Declared outside the positional list, so it is set only through an initializer or `with`,
    /// and Deconstruct leaves it out, though record equality still compares it.
    /// </summary>
    public AgentPractice? Practice { get; init; }

    /// <summary>True when the agent has a live-settings block.</summary>
    [JsonIgnore]
    public bool IsLive => Live is not null;
}
