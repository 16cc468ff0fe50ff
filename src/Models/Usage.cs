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

/// <summary>
/// One row of the report; Period and InstanceId are both nullable, so neither can be relied on to
/// identify a row.
/// </summary>
public sealed record UsageRow(
    [property: JsonPropertyName("period")] string? Period,
    [property: JsonPropertyName("instanceId")] string? InstanceId,
    [property: JsonPropertyName("byMode")] IReadOnlyDictionary<string, UsageRowTotal> ByMode,
    [property: JsonPropertyName("totalPayloads")] long TotalPayloads,
    [property: JsonPropertyName("totalBytes")] long TotalBytes,
    [property: JsonPropertyName("aiGenerations")] UsageAiGenerations AiGenerations);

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

/// <summary>
/// Mirrors UsageRow without Period and InstanceId.
/// </summary>
public sealed record UsageTotals(
    [property: JsonPropertyName("byMode")] IReadOnlyDictionary<string, UsageRowTotal> ByMode,
    [property: JsonPropertyName("totalPayloads")] long TotalPayloads,
    [property: JsonPropertyName("totalBytes")] long TotalBytes,
    [property: JsonPropertyName("aiGenerations")] UsageAiGenerations AiGenerations);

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
/// Rate may be null while Count and Amount are not; System.Text.Json binds a missing count or
/// amount as 0.
/// </summary>
public sealed record UsageModeEstimate(
    [property: JsonPropertyName("count")] long Count,
    [property: JsonPropertyName("rate")] decimal? Rate,
    [property: JsonPropertyName("amount")] decimal Amount);

/// <summary>
/// Same shape as UsageModeEstimate but a separate type, so a change to one does not carry over to
/// the other.
/// </summary>
public sealed record UsageAiGenerationEstimate(
    [property: JsonPropertyName("count")] long Count,
    [property: JsonPropertyName("rate")] decimal? Rate,
    [property: JsonPropertyName("amount")] decimal Amount);
