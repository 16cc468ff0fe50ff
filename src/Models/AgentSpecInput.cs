/*
 * Immutable record describing an agent specification, with every property set only through an
 * object initializer and compared by value.
 */
namespace Ralratec.Sdk.Models;

public sealed record AgentSpecInput
{
    /// <summary>
    /// The default! initializers leave these non-nullable properties null until a caller assigns
    /// them; nothing in the record rejects a missing value.
    /// </summary>
    public string Name { get; init; } = default!;
    public string Purpose { get; init; } = default!;
    public AgentPersona Persona { get; init; } = default!;
    public string Instructions { get; init; } = default!;
    public string? OpeningLine { get; init; }
    public AgentLanguage Language { get; init; } = default!;
    public AgentKnowledge Knowledge { get; init; } = default!;
    public AgentExperience Experience { get; init; } = default!;
    public AgentSessionSettings Session { get; init; } = default!;
    public IReadOnlyList<string>? Placements { get; init; }
    public AgentScoring? Scoring { get; init; }
    public AgentPractice Practice { get; init; } = default!;
}
