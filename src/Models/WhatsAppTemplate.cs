using System.Text.Json;

namespace Ralratec.Sdk.Models;

/// <summary>
/// Components keeps the raw JSON. When the reply omits it, it becomes a default JsonElement whose
/// ValueKind is Undefined, and reading it throws InvalidOperationException. Record equality
/// compares that element as a plain struct, not by JSON content. Header, Footer, Buttons,
/// PreviousCategory and Editable stay null when absent.
/// </summary>
public sealed record WhatsAppTemplate(
    string? Id,
    string Name,
    string Language,
    string Category,
    string Status,
    string Body,
    JsonElement Components,
    string? ParameterFormat,
    string? RejectedReason,
    string? Quality,
    DateTimeOffset? UpdatedAt
)
{
    /// <summary>
    /// The approved template's HEADER-component format (NONE / TEXT / IMAGE / VIDEO / DOCUMENT /
    /// LOCATION), or null when the channel hasn't surfaced one.
    /// </summary>
    public WhatsAppTemplateHeaderView? Header { get; init; }

    /// <summary>
    /// The approved template's FOOTER text — the fixed small string under the body (e.g.
    /// "Reply STOP to unsubscribe."). Read-only; null when the approved template has no footer.
    /// </summary>
    public string? Footer { get; init; }

    /// <summary>
    /// The approved template's BUTTONS — quick-reply and/or call-to-action (URL / phone). Read-only
    /// configuration read from Meta (the BUTTONS component). Null or empty when the template has
    /// no buttons.
    /// </summary>
    public IReadOnlyList<WhatsAppTemplateButtonView>? Buttons { get; init; }

    /// <summary>
    /// The category this template was blocked from and re-categorized INTO by Meta (the
    /// "previous A but Meta sent it as B" detection), or null when no re-categorization is known.
    /// Read-only configuration read from Meta.
    /// </summary>
    public string? PreviousCategory { get; init; }

    /// <summary>
    /// True when the channel reports this template can be edited to fix a rejection
    /// (Meta's "eligible for edit"); false otherwise. Null when the channel hasn't computed it.
    /// Read-only.
    /// </summary>
    public bool? Editable { get; init; }
}
