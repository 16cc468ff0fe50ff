namespace Ralratec.Sdk.Models;

/// <summary>Optional filters for <see cref="RalratecClient.GetUsageAsync"/>.</summary>
/// <param name="From">Start of the reporting window.</param>
/// <param name="To">End of the reporting window.</param>
/// <param name="GroupBy">How the report is cut into sections.</param>
public sealed record UsageQuery(
    DateOnly? From = null,
    DateOnly? To = null,
    string? GroupBy = null);

/// <summary>
/// One usage section of a report.
/// </summary>
/// <param name="Key">Key identifying the section.</param>
/// <param name="Mode">Session mode of the section.</param>
/// <param name="Sessions">Session count for this section.</param>
/// <param name="Minutes">Minutes for this section.</param>
/// <param name="Name">Display name, if any.</param>
/// <param name="SubOrg">Whether the row is a sub-organisation, if known.</param>
/// <param name="ByMode">Minutes per mode key.</param>
/// <param name="Estimate">Priced estimate, if any.</param>
/// <param name="AiGenerations">AI generations, if reported.</param>
/// <param name="PhoneCalls">Phone-call usage, if any.</param>
public sealed record UsageRow(
    string Key,
    string Mode,
    long Sessions,
    double Minutes,
    string? Name = null,
    bool? SubOrg = null,
    IReadOnlyDictionary<string, double>? ByMode = null,
    UsageEstimate? Estimate = null,
    long? AiGenerations = null,
    UsagePhoneCalls? PhoneCalls = null);

/// <summary>
/// Grand totals across every reported section.
/// </summary>
/// <param name="Sessions">Total session count.</param>
/// <param name="Minutes">Total minutes.</param>
/// <param name="ByMode">Minutes per mode key.</param>
/// <param name="AiGenerations">Total AI generations, if reported.</param>
/// <param name="PhoneCalls">Phone-call usage totals, if any.</param>
public sealed record UsageTotals(
    long Sessions,
    double Minutes,
    IReadOnlyDictionary<string, double> ByMode,
    long? AiGenerations = null,
    UsagePhoneCalls? PhoneCalls = null)
{
    /// <summary>Minutes for one mode key, or zero when the mode is absent.</summary>
    public double MinutesFor(string mode) =>
        ByMode is not null && ByMode.TryGetValue(mode, out var value) ? value : 0;
}

/// <summary>One mode's priced cost on a usage row's <see cref="UsageEstimate"/>.</summary>
/// <param name="Minutes">Minutes for this mode.</param>
/// <param name="Rate">Per-minute rate.</param>
/// <param name="Amount">Priced amount for this mode.</param>
public sealed record UsageModeEstimate(
    double Minutes,
    decimal Rate,
    decimal Amount);
