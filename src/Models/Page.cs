namespace Ralratec.Sdk.Models;

/// <summary>One page of <see cref="Page{T}.Items"/>. <see cref="Page{T}.NextCursor"/> is non-null while more remain.</summary>
public sealed record Page<T>(IReadOnlyList<T> Items, string? NextCursor);
