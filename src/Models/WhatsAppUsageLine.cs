namespace Ralratec.Sdk.Models;

/// <summary>One day of usage for one number.</summary>
public sealed record WhatsAppUsageLine(
    string Day,
    string OrganizationId,
    string NumberId,
    string Category,
    string Currency,
    int Messages,
    long FeeMicro,
    long ChargedMicro);
