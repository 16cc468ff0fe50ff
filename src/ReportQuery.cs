/*
 * Carries optional query values in an immutable record; each property is nullable and init-only,
 * so any value left unset stays null.
 */
namespace Ralratec.Sdk;

public sealed record ReportQuery
{
    public DateTimeOffset? From { get; init; }
    public DateTimeOffset? To { get; init; }
    public string? Mode { get; init; }
    public string? Tests { get; init; }
    public string? Search { get; init; }
    public int? Limit { get; init; }
    public string? Cursor { get; init; }
    public int? Offset { get; init; }
}
