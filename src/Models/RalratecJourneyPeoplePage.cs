/*
 * Record holding a list of journey people with integer total and page values, rather than the
 * cursor that Page<T> uses.
 */
namespace Ralratec.Sdk.Models;

public sealed record RalratecJourneyPeoplePage(IReadOnlyList<RalratecJourneyPerson> Items, int Total, int Page);
