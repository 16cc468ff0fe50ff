/*
 * Immutable calling settings; CallingStart, CallingEnd and MaxAttempts are nullable, while Days is
 * a read-only list of ints.
 */
namespace Ralratec.Sdk.Models
{
    public sealed record RalratecJourneySettings(
        int? CallingStart,
        int? CallingEnd,
        IReadOnlyList<int> Days,
        int? MaxAttempts
    );
}
