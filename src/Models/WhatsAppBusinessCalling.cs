/*
 * Describes calling availability for one number and for business-initiated calls.
 */
namespace Ralratec.Sdk.Models
{
    public sealed record WhatsAppBusinessCalling(bool Available, string? Reason);

    /// <summary>
    /// BusinessInitiated is nullable, so that detail may be absent.
    /// </summary>
    public sealed record WhatsAppNumberCalling(string NumberId, bool Enabled, string? State, string? Reason, bool Offered, string? AgentId, WhatsAppBusinessCalling? BusinessInitiated);
}
