namespace Ralratec.Sdk.Models;

/// <summary>A header that is not just a line of text — an image, a video, a document or a
/// location, via <see cref="Image"/>, <see cref="Video"/>, <see cref="Document"/> and
/// <see cref="Location"/>. To add this kind of header to a template, set
/// <see cref="WhatsAppTemplateInput.RichHeader"/> instead of <see cref="WhatsAppTemplateInput.Header"/>.
///
/// <para>A sample asset is required with the media kinds, and only one header is sent — if
/// <see cref="WhatsAppTemplateInput.Header"/> and <see cref="WhatsAppTemplateInput.RichHeader"/>
/// are both set, the rich one wins.</para></summary>
public sealed record WhatsAppTemplateHeader
{
    /// <summary>
    /// The constructor is private and every other property has a private init, so the factory
    /// methods are the only source of instances. Outside code can't change these fields with a
    /// with-expression either. This keeps Format to the five values the factories pass, and ToBody
    /// relies on that. Its default arm covers IMAGE, VIDEO and DOCUMENT with Format and Handle.
    /// TEXT leaves Example out when it is null, and LOCATION sends Format alone. For example,
    /// Image("h") serializes with Format "IMAGE" and Handle "h", and Location() with Format only.
    /// Handle is passed through as given. A new header kind needs its own arm if it must not fall
    /// into the Handle shape.
    /// </summary>
    private WhatsAppTemplateHeader(string format) { Format = format; }

    /// <summary>One of <c>TEXT</c>, <c>IMAGE</c>, <c>VIDEO</c>, <c>DOCUMENT</c> and
    /// <c>LOCATION</c> — the same values the SDK sends.</summary>
    public string Format { get; }

    /// <summary>The header's text — a single line, which may include <c>{{1}}</c>. Only meaningful
    /// when <see cref="Format"/> is <c>TEXT</c>; set through <see cref="Line"/>.</summary>
    public string? Text { get; private init; }

    /// <summary>A value to fill <see cref="Text"/>'s <c>{{1}}</c> with as an example, if <see
    /// cref="Text"/> uses one. Only used when <see cref="Format"/> is <c>TEXT</c>.</summary>
    public string? Example { get; private init; }

    /// <summary>A sample upload's handle — required for <c>IMAGE</c>, <c>VIDEO</c> and
    /// <c>DOCUMENT</c>; unused for <c>LOCATION</c>, which has no sample.</summary>
    public string? Handle { get; private init; }

    /// <summary>A single line of text, optionally with an <c>{{1}}</c> variable filled in by
    /// <paramref name="example"/> — the ordinary <see cref="WhatsAppTemplateInput.Header"/> string
    /// is still the shorter way to write a <em>non</em>-variable line of text; reach for this only
    /// when the line needs a variable.</summary>
    public static WhatsAppTemplateHeader Line(string text, string? example = null) =>
        new("TEXT") { Text = text, Example = example };

    /// <summary>An image slot. <paramref name="sampleHandle"/> is the handle of a sample
    /// image upload.</summary>
    public static WhatsAppTemplateHeader Image(string sampleHandle) => new("IMAGE") { Handle = sampleHandle };

    /// <summary>A video slot. <paramref name="sampleHandle"/> is the handle of a sample
    /// video upload.</summary>
    public static WhatsAppTemplateHeader Video(string sampleHandle) => new("VIDEO") { Handle = sampleHandle };

    /// <summary>A document slot. <paramref name="sampleHandle"/> is the handle of a sample
    /// document upload.</summary>
    public static WhatsAppTemplateHeader Document(string sampleHandle) => new("DOCUMENT") { Handle = sampleHandle };

    /// <summary>A location — no sample asset, since the location itself is supplied at send
    /// time.</summary>
    public static WhatsAppTemplateHeader Location() => new("LOCATION");

    /// <summary>The JSON body shape of this header — only the fields its <see cref="Format"/>
    /// uses.</summary>
    internal object ToBody() => Format switch
    {
        "TEXT" => Example is null ? new { Format, Text } : new { Format, Text, Example },
        "LOCATION" => new { Format },
        _ => new { Format, Handle },
    };
}
