/*
 * Immutable records describing a practice session and the optional persona it may embed.
 */
namespace Ralratec.Sdk.Models;

public sealed record PracticeSessionPersona(
    string? Name = null,
    string? Role = null,
    string? Gender = null,
    string? VoiceId = null);

/// <summary>
/// Has no constructor parameters, so members are set by object initializer and default to null.
/// </summary>
public sealed record PracticeSession
{
    public string? Title { get; init; }
    public string? OpeningLine { get; init; }
    public PracticeSessionPersona? Persona { get; init; }
    public string? Scenario { get; init; }
    public string? Topic { get; init; }
    public IReadOnlyList<string>? Focus { get; init; }
}
