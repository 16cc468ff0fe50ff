using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>The authenticated organization's usage report.</summary>
public sealed record UsageReport(
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("to")] string To,
    [property: JsonPropertyName("groupBy")] string GroupBy,
    [property: JsonPropertyName("rows")] IReadOnlyList<UsageRow> Rows,
    [property: JsonPropertyName("totals")] UsageTotals Totals,
    [property: JsonPropertyName("estimate")] UsageEstimate? Estimate = null);

public sealed record UsageRowTotal(
    [property: JsonPropertyName("payloads")] long Payloads,
    [property: JsonPropertyName("bytes")] long Bytes);

/// <summary>
/// EstimatedBillableGenerations is nullable, so a null means no estimate was given and must not be
/// read as zero billable generations.
/// </summary>
public sealed record UsageAiGenerations(
    [property: JsonPropertyName("eligibleEvents")] long EligibleEvents,
    [property: JsonPropertyName("sentAudioInputs")] long SentAudioInputs,
    [property: JsonPropertyName("sentAudioInputBytes")] long SentAudioInputBytes,
    [property: JsonPropertyName("semanticSuccessfulGenerations")] long SemanticSuccessfulGenerations,
    [property: JsonPropertyName("billingEvidenceCandidates")] long BillingEvidenceCandidates,
    [property: JsonPropertyName("estimatedBillableGenerations")] long? EstimatedBillableGenerations,
    [property: JsonPropertyName("pricingStatus")] string PricingStatus);

/// <summary>An estimated amount in <c>currency</c>, per mode and in total.</summary>
public sealed record UsageEstimate(
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("byMode")] IReadOnlyDictionary<string, UsageModeEstimate> ByMode,
    [property: JsonPropertyName("total")] decimal Total,
    [property: JsonPropertyName("aiGenerations")] UsageAiGenerationEstimate? AiGenerations = null)
{
    /// <summary>The estimate for the given mode, or null when there is none.</summary>
    public UsageModeEstimate? For(string mode) =>
        ByMode != null && ByMode.TryGetValue(mode, out var estimate) ? estimate : null;
}

/// <summary>
/// Priced like UsageModeEstimate, but by the count of generations rather than minutes, and
/// Rate may be null.
/// </summary>
public sealed record UsageAiGenerationEstimate(
    [property: JsonPropertyName("count")] long Count,
    [property: JsonPropertyName("rate")] decimal? Rate,
    [property: JsonPropertyName("amount")] decimal Amount);
