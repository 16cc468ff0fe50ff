/*
 * Immutable record pairing an outcome's key and label with a count of people.
 */
namespace Ralratec.Sdk.Models
{
    public sealed record RalratecJourneyOutcomeCount(
        string Key,
        string Label,
        int People
    );
}
