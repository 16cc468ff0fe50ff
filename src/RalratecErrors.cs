using System.Collections.Frozen;

namespace Ralratec.Sdk;

/// <summary>Error codes the client acts on, beyond reporting them.</summary>
public static class RalratecErrors
{
    /// <summary>The wallet cannot pay for the message.</summary>
    public const string InsufficientBalance = "INSUFFICIENT_BALANCE";

    /// <summary>The sending number is disconnected, blocked or otherwise unable to send.</summary>
    public const string NumberUnavailable = "NUMBER_UNAVAILABLE";

    /// <summary>The messaging provider's own throughput limit for the account was reached.</summary>
    public const string ProviderRateLimited = "PROVIDER_RATE_LIMITED";

    /// <summary>The messaging provider's limit on messages to one recipient was reached.</summary>
    public const string ProviderPairRateLimited = "PROVIDER_PAIR_RATE_LIMITED";

    /// <summary>Codes that end a whole bulk run: every later item would be refused the same way.</summary>
    public static IReadOnlySet<string> BulkStopCodes { get; } =
        new[] { InsufficientBalance, NumberUnavailable }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Codes of a 429 that are the provider's limits rather than Ralratec's; a bulk run does not
    /// wait them out.
    /// </summary>
    public static IReadOnlySet<string> ProviderLimitCodes { get; } =
        new[] { ProviderRateLimited, ProviderPairRateLimited }.ToFrozenSet(StringComparer.Ordinal);
}
