using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>
/// A criterion row on the scorecard. Mirrors the per-criterion entries that
/// the runtime writes into <c>scorecard.scores</c>. All fields are nullable
/// because the runtime sometimes omits <c>max</c>/<c>weight</c> for
/// qualitative rows (CSAT, NPS) that don't follow the numeric scoring shape.
/// <para>
/// The trailing <c>covered</c>/<c>heard</c>/<c>inFocus</c> fields are
/// additive transparency signals. They're null when the caller's session
/// wasn't routed via the per-criterion plumbing, so no signals resolve.
/// Use <see cref="Scorecard.IsLowCoverage"/> and
/// <see cref="ScorecardCriterion.Covered"/> for the gated branches the
/// dashboard wants.
/// </para>
/// </summary>
public sealed record ScorecardCriterion(
    string? Key,
    string? Name,
    double? Score,
    double? Max,
    int? Weight,
    string? Evidence,
    string? Suggestion
)
{
    /// <summary>
    /// Tri-state coverage flag for this criterion. True = the caller captured
    /// a session that visited this criterion; false = captured or finalised
    /// but the criterion never landed; null = upstream coverage tracking
    /// wasn't reachable, so we don't know.
    /// </summary>
    public bool? Covered { get; init; }

    /// <summary>
    /// Provenance string: "direct" (this interviewer skipped to the
    /// criterion), "relayed" (a sibling interviewer's topic.addressed
    /// event propagated), or null when coverage isn't tracked.
    /// </summary>
    public string? Heard { get; init; }

    /// <summary>
    /// True when the criterion was the current-focus marker on at least one
    /// captured session. Doesn't imply coverage — focus is the in-flight
    /// signal, addressed is the durable one. Null when coverage tracking
    /// isn't reachable.
    /// </summary>
    public bool? InFocus { get; init; }
}

/// <summary>
/// Coverage rollup that explains why a low-coverage scorecard collapsed.
/// Mirrors <c>mapping::CoverageSummary</c> in the runtime; every numeric
/// field is zero when the call predates the new emission path (the caller
/// should gate on <see cref="Scorecard.IsLowCoverage"/> not on these
/// numbers).
/// </summary>
public sealed record ScorecardCoverage(
    double CoveredWeight,
    double TotalWeight,
    double Percent,
    double Required
);

/// <summary>
/// Final scorecard for a call. The complete shape mirrors
/// <c>mapping::Scorecard</c> in the runtime; legacy fields
/// (<see cref="Status"/>, <see cref="Overall"/>, <see cref="Passed"/>,
/// <see cref="Criteria"/>, <see cref="Coaching"/>, <see cref="Reason"/>) are
/// kept for backward compatibility with v2.11 consumers.
/// </summary>
public sealed record Scorecard(
    string Status,
    double? Overall = null,
    bool? Passed = null,
    IReadOnlyList<ScorecardCriterion>? Criteria = null,
    string? Coaching = null,
    string? Reason = null,
    DateTimeOffset? ScoredAt = null
)
{
    /// <summary>
    /// 0..5 telephony/caller-experience signals stamped on the call session
    /// (<c>CallSession.traits</c>). Empty when the runtime hasn't set any
    /// (older builds, synthetic /v1/scorecard bodies, crash rehydrate).
    /// </summary>
    public IReadOnlyList<ScorecardTrait> Traits
    {
        // The synthesized record equality compares this backing field with the default comparer,
        // which is reference equality for arrays and lists. Two records whose traits are both
        // empty share the cached empty instance and compare equal. Two separately deserialized,
        // non-empty lists with the same items compare unequal.
        get => _traits;
        // System.Text.Json calls this setter when the payload has "traits": null, and object
        // initializers can pass null too. Folding null into an empty array keeps Traits non-null
        // either way, so callers can enumerate it without a null check.
        init => _traits = value ?? Array.Empty<ScorecardTrait>();
    }

    /// <summary>
    /// This covers the case where the setter never runs: the property is missing from the JSON, or
    /// the record is built without an initializer. A `with` copy carries the field across
    /// unchanged. Array.Empty returns one shared cached instance, so empty records allocate nothing
    /// extra.
    /// </summary>
    private readonly IReadOnlyList<ScorecardTrait> _traits = Array.Empty<ScorecardTrait>();

    /// <summary>
    /// Stable reason code on a low-coverage scorecard. Today only one value
    /// is defined: <c>"low_coverage"</c>. Branch on
    /// <see cref="IsLowCoverage"/> for readability — this raw accessor is
    /// reserved for log keys and exotic dashboards.
    /// </summary>
    public string? ReasonCode { get; init; }

    /// <summary>
    /// Coverage rollup, populated alongside <see cref="ReasonCode"/> = low_coverage.
    /// Null on "complete" summaries and on low-coverage rows that predate
    /// the persistence patch.
    /// </summary>
    public ScorecardCoverage? Coverage { get; init; }

    /// <summary>
    /// Serialised transcript the scorer saw. Null on low-coverage rows —
    /// scoring never ran so there's nothing to record.
    /// </summary>
    public string? Transcript { get; init; }

    /// <summary>
    /// Convenience flag — true when the scorecard collapsed because no
    /// criterion was actually attempted. The dashboard renders a
    /// distinct "couldn't score" card in that branch and skips the
    /// per-criterion table.
    /// </summary>
    [JsonIgnore]
    public bool IsLowCoverage =>
        string.Equals(ReasonCode, "low_coverage", StringComparison.Ordinal);

    /// <summary>
    /// Convenience flag for the "scoring hasn't fired yet" state.
    /// <c>true</c> when <c>status == "pending"</c>; consumers should
    /// re-poll until this resolves to <c>false</c>. The placeholder
    /// scorecard is always valid on the wire — null/false gating fields,
    /// empty criteria, no reason_code, no coverage rollup.
    /// </summary>
    [JsonIgnore]
    public bool IsPending =>
        string.Equals(Status, "pending", StringComparison.Ordinal);
}
