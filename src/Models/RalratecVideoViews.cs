using System.Collections.Generic;

namespace Ralratec.Sdk.Models;

/// <summary>
/// One reported video watch event. <c>UniqueSecondsWatched</c> counts each second of the
/// video once; <c>Milestone</c> is set when the event marks a milestone.
/// </summary>
public sealed record RalratecVideoViewEvent(
    string VideoId,
    string? VideoTitle,
    string LinkId,
    string Source,
    string? ClientRef,
    string? EndUserRef,
    string MessageId,
    double UniqueSecondsWatched,
    double DurationSeconds,
    double Percent,
    double FurthestSecond,
    bool Completed,
    DateTimeOffset At)
{
    /// <summary>Gets the milestone.</summary>
    public int? Milestone { get; init; }
}

/// <summary>Aggregated viewing insights for one video.</summary>
public sealed record RalratecVideoInsights(
    string VideoId,
    double DurationSeconds,
    int Links,
    int Opened,
    int Started,
    int Completed,
    double AveragePercentWatched,
    double CompletionRate,
    double HoursPlayed,
    IReadOnlyList<double> DropOff,
    int CurveFrom);

/// <summary>A page of video links, with the cursor for the next page.</summary>
public sealed record RalratecVideoViewsPage(
    IReadOnlyList<RalratecVideoLink> Items,
    DateTimeOffset? NextBefore);
