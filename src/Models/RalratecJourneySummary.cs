/*
 * Immutable journey tally of people by stage, plus a read-only list of per-outcome counts.
 */
namespace Ralratec.Sdk.Models
{
    public sealed record RalratecJourneySummary(
        int People,
        int Called,
        int Reached,
        int InProgress,
        int NotReached,
        int NeedsReview,
        IReadOnlyList<RalratecJourneyOutcomeCount> Outcomes
    );
}
