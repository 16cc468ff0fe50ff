/*
 * Immutable records carry a rubric generation request, where only Instructions is required and
 * every other setting is optional, and its result, which pairs a generation id with scored
 * criteria and traits.
 */
namespace Ralratec.Sdk.Models;

/// <summary>Request body for generating a rubric.</summary>
public sealed record GenerateRubricRequest(string Instructions)
{
	public string? Purpose { get; init; }
	public string? Name { get; init; }
	public GenerateRubricPersona? Persona { get; init; }
	public string? Scenario { get; init; }
	public string? Language { get; init; }
	public int? Count { get; init; }
	public IReadOnlyList<GenerateRubricExisting>? Existing { get; init; }
	public string? AgentId { get; init; }
	public IReadOnlyList<string>? GuideDocumentIds { get; init; }
	public int? TraitCount { get; init; }
}

public sealed record GenerateRubricPersona(string? Name = null, string? Role = null);
public sealed record GenerateRubricExisting(string Name);

/// <summary>Result of a rubric generation.</summary>
public sealed record GenerateRubricResult(string GenerationId, IReadOnlyList<ScoringCriterion> Rubric)
{
	private readonly IReadOnlyList<ScoringTrait> _traits = Array.Empty<ScoringTrait>();

	public IReadOnlyList<ScoringTrait> Traits
	{
		get => _traits;
		// A null assigned in an initializer falls back to an empty array, so Traits stays non-null
		// even when it is set to null.
		init => _traits = value ?? Array.Empty<ScoringTrait>();
	}
}
