namespace Ralratec.Sdk.Models;

/// <summary>Aggregate watch statistics for a video.</summary>
public sealed record RalratecVideoProgress(
    double DurationSeconds,
    double UniqueSecondsWatched,
    double Percent,
    double FurthestSecond,
    bool Completed,
    DateTimeOffset? CompletedAt,
    bool Started,
    bool Opened,
    int Views,
    int Plays,
    double SecondsPlayed,
    double SecondsOnPage,
    string Device,
    DateTimeOffset? FirstOpenedAt,
    DateTimeOffset? FirstWatchedAt,
    DateTimeOffset? LastWatchedAt);
