namespace Ralratec.Sdk.Models;

/// <summary>
/// Optional persona attached to agent config.
/// </summary>
public sealed record AgentPersona(
    string? Name = null,
    string? Role = null,
    string? Gender = null)
{
    /// <summary>
    /// VoiceId is outside the constructor, so it can only be set with an initializer.
    /// </summary>
    public string? VoiceId { get; init; }
}
