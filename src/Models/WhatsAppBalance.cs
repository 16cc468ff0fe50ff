namespace Ralratec.Sdk.Models;

/// <summary>Wallet balance, in micro units of the billing currency.</summary>
public sealed record WhatsAppBalance(
    string Currency,
    long BalanceMicro,
    long HeldMicro,
    long CreditLimitMicro,
    long AvailableMicro,
    long LowBalanceMicro);
