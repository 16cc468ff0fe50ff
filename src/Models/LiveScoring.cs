namespace Ralratec.Sdk.Models;

/// <summary>Whether scoring is enabled, and the optional pass mark.</summary>
public sealed record LiveScoring(bool Enabled, int? PassMark);
