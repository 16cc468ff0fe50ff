/*
 * Holds a call permission's status, timing limits and what is allowed.
 */
namespace Ralratec.Sdk.Models
{
    public sealed record WhatsAppCallPermission(string Status, bool Permanent, DateTimeOffset? ExpiresAt, DateTimeOffset? NextRequestAt, bool CanRequest, bool CanCall, DateTimeOffset? CallLimitUntil);
}
