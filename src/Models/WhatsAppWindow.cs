namespace Ralratec.Sdk.Models;

/// <summary>Whether the customer-service window with a contact is open right now — the
/// 24-hour window, opened by the customer's last message, within which free-form messages can be
/// sent without a pre-approved template — and when it closes.</summary>
public sealed record WhatsAppWindow(bool Open, DateTimeOffset? ClosesAt);
