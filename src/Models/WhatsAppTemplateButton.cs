namespace Ralratec.Sdk.Models;

/// <summary>A single button under a WhatsApp template's body — see
/// <see cref="QuickReply"/>, <see cref="Website"/>, <see cref="Phone"/>,
/// <see cref="CopyCode"/> and <see cref="WhatsAppCall"/>.</summary>
public sealed record WhatsAppTemplateButton
{
    /// <summary>
    /// Only the factories can create a button, and the other properties have private init setters,
    /// so Type is always one of the five values set below. ToBody's default arm handles just
    /// QUICK_REPLY, sending Type and Text. URL includes Example only when it is not null, so
    /// Website("Track", url) sends Type, Text and Url. COPY_CODE sends no Text and carries its
    /// sample in Example. VOICE_CALL sends Text only when a label was passed; WhatsAppCall() yields
    /// Type alone. A new button kind needs its own arm here, or it is sent as Type plus Text.
    /// </summary>
    private WhatsAppTemplateButton(string type) { Type = type; }

    /// <summary>The button kind — one of <c>QUICK_REPLY</c>, <c>URL</c>, <c>PHONE_NUMBER</c>,
    /// <c>COPY_CODE</c> and <c>VOICE_CALL</c>. Set only through the factory methods
    /// below.</summary>
    public string Type { get; }

    /// <summary>The button's label. Not used by <see cref="CopyCode"/>, and optional for
    /// <see cref="WhatsAppCall"/>.</summary>
    public string? Text { get; private init; }

    /// <summary>A <c>URL</c> button's destination, which may contain a single <c>{{1}}</c>
    /// variable.</summary>
    public string? Url { get; private init; }

    /// <summary>An example value for <see cref="Url"/>'s <c>{{1}}</c> variable on a <c>URL</c>
    /// button, or the sample code on a <c>COPY_CODE</c> button.</summary>
    public string? Example { get; private init; }

    /// <summary>The button's phone number — <c>PHONE_NUMBER</c>'s destination.</summary>
    public string? PhoneNumber { get; private init; }

    /// <summary>A quick-reply button — shown as a plain tappable chip.</summary>
    public static WhatsAppTemplateButton QuickReply(string text) => new("QUICK_REPLY") { Text = text };

    /// <summary>A website button — opens <paramref name="url"/> when tapped.</summary>
    /// <param name="exampleUrl">An example for <paramref name="url"/>'s single <c>{{1}}</c>
    /// variable, if it has one — omitted otherwise.</param>
    public static WhatsAppTemplateButton Website(string text, string url, string? exampleUrl = null) =>
        new("URL") { Text = text, Url = url, Example = exampleUrl };

    /// <summary>A phone-number button — tapping dials <paramref name="phoneNumber"/> directly,
    /// usually in E.164 format (<c>+15555550100</c>).</summary>
    public static WhatsAppTemplateButton Phone(string text, string phoneNumber) =>
        new("PHONE_NUMBER") { Text = text, PhoneNumber = phoneNumber };

    /// <summary>A copy-code button — <paramref name="sampleCode"/> is an example of the code it
    /// copies. There's no label to pass.</summary>
    public static WhatsAppTemplateButton CopyCode(string sampleCode) =>
        new("COPY_CODE") { Example = sampleCode };

    /// <summary>A WhatsApp-call button. <paramref name="text"/>, if set, becomes the button's
    /// label.</summary>
    public static WhatsAppTemplateButton WhatsAppCall(string? text = null) =>
        new("VOICE_CALL") { Text = text };

    /// <summary>The JSON body shape of this button — only the fields its <see cref="Type"/>
    /// uses.</summary>
    internal object ToBody() => Type switch
    {
        "URL" when Example is not null => new { Type, Text, Url, Example },
        "URL" => new { Type, Text, Url },
        "PHONE_NUMBER" => new { Type, Text, PhoneNumber },
        "COPY_CODE" => new { Type, Example },
        "VOICE_CALL" when Text is not null => new { Type, Text },
        "VOICE_CALL" => new { Type },
        _ => new { Type, Text },
    };
}
