namespace Ralratec.Sdk.Models;

/// <summary>
/// This has no constructor or Deconstruct, so new RalratecVideoChange() leaves all three properties
/// null.
/// </summary>
public sealed record RalratecVideoChange
{
    public string? Title { get; init; }

    public string? Description { get; init; }

    public bool? SharedWithSubOrgs { get; init; }
}
