/*
 * Holds one WhatsApp message charge as an immutable record with value equality, grouping message,
 * number and pricing details with amounts and timestamps.
 */
using System;

namespace Ralratec.Sdk.Models;

/// <summary>
/// Amounts are whole long values in Currency; only WhatsappCostMicro may be null, while FeeMicro
/// and ChargedMicro cannot be.
/// </summary>
public sealed record WhatsAppCharge(
    string Id,
    string Kind,
    string OrganizationId,
    string BillingOrganizationId,
    string MessageId,
    string NumberId,
    string RecipientCountry,
    string Category,
    string PricingType,
    string PricingModel,
    bool Billable,
    string Sender,
    long FeeMicro,
    long? WhatsappCostMicro,
    long ChargedMicro,
    string Currency,
    string WhatsappBilling,
    DateTimeOffset OccurredAt,
    DateTimeOffset CreatedAt);
