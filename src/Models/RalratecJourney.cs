/*
 * Immutable record of one journey: its agent, status, timezone, calling settings and nullable
 * start and end times.
 */
namespace Ralratec.Sdk.Models
{
    public sealed record RalratecJourney(
        string Id,
        string Name,
        string Description,
        string Status,
        string AgentId,
        string AgentName,
        string Timezone,
        RalratecJourneySettings Settings,
        DateTimeOffset? StartsAt,
        DateTimeOffset? EndsAt,
        DateTimeOffset CreatedAt
    )
    {
        /// <summary>
        /// Not part of the constructor; it stays null unless set with an initializer or a
        /// with-expression.
        /// </summary>
        public RalratecJourneySummary? Summary { get; init; }
    }
}
