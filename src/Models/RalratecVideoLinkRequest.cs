namespace Ralratec.Sdk.Models;

/// <summary>Optional attribution metadata for a generated tracked link.</summary>
public sealed record RalratecVideoLinkRequest
{
    /// <summary>
    /// Every property defaults to null, so a new instance carries no metadata.
    /// </summary>
    public string? EndUserRef { get; init; }
    public string? ClientRef { get; init; }
    public string? Label { get; init; }
    public int? ExpiresInDays { get; init; }
}
