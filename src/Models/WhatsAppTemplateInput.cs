namespace Ralratec.Sdk.Models;

/// <summary>The body of a template create or update call — the template plus the WhatsApp
/// number it is created on.
///
/// <para>One declaration serves both calls; what each one sends is what <see cref="ToBody"/>
/// is for.</para></summary>
public sealed record WhatsAppTemplateInput
{
    /// <summary>The WhatsApp number this template is created for.</summary>
    public string NumberId { get; init; } = string.Empty;

    /// <summary>The template name — lowercase letters, digits and underscores only. That
    /// constraint is WhatsApp's, enforced by it, not by the SDK.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The language code the template is written in (<c>en</c>, <c>en_US</c>,
    /// <c>pt_BR</c>, …) — one template has one language, so a second language is a second
    /// template.</summary>
    public string Language { get; init; } = string.Empty;

    /// <summary>
    /// Null here means the category was never set; the getter turns that into "UTILITY", so callers
    /// never see null. CategorySet reads this field rather than Category, which lets ToBody tell a
    /// defaulted category from a chosen one. Example: with no category, a create sends "category":
    /// "UTILITY", while an edit puts null under that key, and the final Where drops it. Explicitly
    /// setting Category to null counts as unset too. The same Where drops every other null entry: a
    /// null Footer, Buttons or header is left out, and so is an empty Header string. "examples" and
    /// "parameterFormat" are always present; with no samples, "examples" is an empty dictionary
    /// when NamedVariables is on and an empty array when it is off.
    /// </summary>
    private string? _category;

    /// <summary>The template's category. Defaults to <c>UTILITY</c>; set it explicitly when the
    /// template is something else.
    ///
    /// <para>On an update an explicitly set value is sent; left unset it is omitted from the
    /// body, so an edit keeps whatever category the template has.</para></summary>
    public string? Category { get => _category ?? "UTILITY"; init => _category = value; }

    /// <summary>Whether <see cref="Category"/> was set rather than defaulted — on an update
    /// <see cref="ToBody"/> omits the field entirely unless it was set.</summary>
    internal bool CategorySet => _category is not null;

    /// <summary>The header as a single line of text.</summary>
    public string? Header { get; init; }

    /// <summary>A richer header than <see cref="Header"/> can be — any media, document or
    /// location one — set instead of it. If both are set, this one is sent.</summary>
    public WhatsAppTemplateHeader? RichHeader { get; init; }

    /// <summary>The main body of the message — the text the customer reads, with <c>{{1}}</c>,
    /// <c>{{2}}</c> … as the variables this template needs.</summary>
    public string Body { get; init; } = string.Empty;

    /// <summary>A short line of small text shown below the body — left out entirely if
    /// you don't want one.</summary>
    public string? Footer { get; init; }

    /// <summary>Sample values for <c>{{1}}</c>, <c>{{2}}</c> …, in order.</summary>
    public IReadOnlyList<string>? Examples { get; init; }

    /// <summary>Whether the variables in this template's text are <em>named</em> (<c>{{name}}</c>)
    /// rather than numbered (<c>{{1}}</c>). Off by default.</summary>
    public bool NamedVariables { get; init; }

    /// <summary>The sample values for a template whose variables are named rather than numbered —
    /// keyed by name, <c>{{name}}</c> → <c>"Ada"</c>. Only used when
    /// <see cref="NamedVariables"/> is on.</summary>
    public IReadOnlyDictionary<string, string>? NamedExamples { get; init; }

    /// <summary>Buttons shown below the body, in order.</summary>
    public IReadOnlyList<WhatsAppTemplateButton>? Buttons { get; init; }

    /// <summary>The request body, with unset fields left out. An edit sends everything but the
    /// number, name and language, which identify the template and cannot be changed.</summary>
    internal Dictionary<string, object?> ToBody(bool edit) => new Dictionary<string, object?>
    {
        ["category"] = edit && !CategorySet ? null : Category,
        ["parameterFormat"] = NamedVariables ? "named" : "positional",
        ["header"] = RichHeader?.ToBody() ?? (!string.IsNullOrEmpty(Header) ? Header : null),
        ["body"] = Body,
        ["footer"] = Footer,
        ["examples"] = NamedVariables ? NamedExamples ?? new Dictionary<string, string>() : Examples ?? Array.Empty<string>(),
        ["buttons"] = Buttons?.Select(b => b.ToBody()).ToArray(),
    }
        .Concat(edit ? Enumerable.Empty<KeyValuePair<string, object?>>() : new Dictionary<string, object?>
        {
            ["numberId"] = NumberId,
            ["name"] = Name,
            ["language"] = Language,
        })
        .Where(kv => kv.Value is not null)
        .ToDictionary(kv => kv.Key, kv => kv.Value);
}
