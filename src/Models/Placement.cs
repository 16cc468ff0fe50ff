using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ralratec.Sdk.Models;

/// <summary>
/// One org-placed slot: "agent X is where users land on surface Y". The app
/// embeds exactly one conversational surface per placement — `Key` is the
/// stable slot name the app looks up (typically the surface id, e.g. "web",
/// "mobile"), `Agent` +`Modes` describe what runs there.
/// </summary>
/// <remarks>
/// Declarative wiring, like toolsets/rigs: the agent's own runtime config — its
/// avatar and scoring — lives on configure too and is inherited by every
/// placement; scoring criteria are rubric-only and graded by a backend LLM pass.
/// A placement may override the agent cosmetically (<see cref="Avatar"/>) or
/// opt in to live mid-call cue scoring (<see cref="Scoring"/>).
/// </remarks>
public sealed record Placement(
    string Key,
    AgentRef Agent,
    IReadOnlyList<string> Modes,
    string DefaultMode,
    PlacementAvatar? Avatar = null,
    LiveScoring? Scoring = null,
    int? MaxMinutes = null)
{
    /// <summary>
    /// Keys must start with a lowercase letter or digit, followed by 1 to 62 more lowercase
    /// letters, digits or hyphens, so a valid key is 2 to 63 characters long. For example, "web"
    /// and "web-" pass, while "w", "-web" and "Web" fail. A single character always fails because
    /// the tail needs at least one more. A hyphen cannot come first but may come last or repeat.
    /// Uppercase is rejected because IgnoreCase is not set. CultureInvariant keeps matching the
    /// same whatever the current culture is. The pattern is built once per type and shared by every
    /// IsValidKey call, so changing it changes the guard for all callers together.
    /// </summary>
    private static readonly Regex KeyPattern = new("^[a-z0-9][a-z0-9-]{1,62}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// True when <paramref name="key"/> matches the placement-key shape
    /// (<c>^[a-z0-9][a-z0-9-]{1,62}$</c>). A caller-side guard; the server
    /// re-validates and surfaces a structured error.
    /// </summary>
    public static bool IsValidKey(string key) => key is not null && KeyPattern.IsMatch(key);
}

/// <summary>One rubric criterion: a numeric weight plus a per-criterion analyst prompt.</summary>
public sealed record ScoringCriterion(
    string Name,
    int Weight,
    string Guidance,
    string? Key = null);

/// <summary>Where a trait lands on the certificate when it's met.</summary>
public sealed record ScoringTrait(
    string Name,
    string Description,
    string? Key = null);

/// <summary>
/// The opt-in scoring block on <see cref="AgentSpec"/>: the agent itself is
/// the source of truth for what it expects, and runs declaratively off configure.
/// It configures exactly two things — a post-call scorecard and the
/// optional live signal — consumed by the app's declarative scoring runtime.
/// </summary>
public sealed record AgentScoring(
    bool Enabled,
    double? PassMark = null,
    IReadOnlyList<ScoringCriterion>? Rubric = null)
{
    // Deterministic signals stay wire-accepted, inert:
    // the scoring contract is rubric-only for now — per-user grading is a backend
    // raw-transcript LLM pass, and the live signal is hardwired analyst prose
    // (server-composed from the rubric). These fields stay so already-configured agents
    // round-trip cleanly; the runtime ignores them.
    #region "deprecated"
    // Deprecation: this field stays wire-accepted so already-configured agents round-trip
    // cleanly, but the runtime no longer reads it — it's tolerated and inert while remaining
    // part of our API.
    public IReadOnlyList<string>? Keywords { get; init; }

    // Deprecation: this field stays wire-accepted so already-configured agents round-trip
    // cleanly, but the runtime no longer reads it — it's tolerated and inert while remaining
    // part of our API.
    public IReadOnlyList<string>? ForbiddenPhrases { get; init; }

    // Deprecation: this field stays wire-accepted so already-configured agents round-trip
    // cleanly, but the runtime no longer reads it — it's tolerated and inert while remaining
    // part of our API.
    public IReadOnlyList<string>? GuideDocumentIds { get; init; }

    // Deprecation: this field stays wire-accepted so already-configured agents round-trip
    // cleanly, but the runtime no longer reads it — it's tolerated and inert while remaining
    // part of our API.
    public IReadOnlyList<ScoringTrait>? Traits { get; init; }

    // Deprecation: this field stays wire-accepted so already-configured agents round-trip
    // cleanly, but the runtime no longer reads it — it's tolerated and inert while remaining
    // part of our API.
    public double? MinCoverage { get; init; }

    #endregion
}

/// <summary>
/// One row of a placement's <b>score card</b> — the per-criterion grade of a
/// finished assessment session (affirmed / missed, with rationale). Mirrors the
/// backend's ScorecardTrait: keyed by the criterion, so it diffs predictably.
/// Platform-tracked sessions (with corpus-linked rubrics) carry evidence and a
/// note on every graded criterion; org-placed free-text criteria affirmed by
/// the analyst carry the key, level and evidence but no note. Level wire
/// values are met / missed.
/// </summary>
public sealed record ScorecardTrait(
    string Key,
    string Name,
    string Level,
    string Evidence,
    string Note);
