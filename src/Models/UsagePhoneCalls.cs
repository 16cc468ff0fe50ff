namespace Ralratec.Sdk.Models;

/// <summary>
/// Minutes of telephony use plus the number of calls that scored.
/// </summary>
public sealed record UsagePhoneCalls(long Calls, double Minutes, long WithResults);
