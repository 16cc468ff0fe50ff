namespace Ralratec.Sdk.Models;

/// <summary>
/// The template's HEADER-component format (NONE / TEXT / IMAGE / VIDEO / DOCUMENT / LOCATION), and
/// the text when the format is TEXT. Present on approved channel templates.
/// </summary>
public sealed record WhatsAppTemplateHeaderView(string? Format, string? Text);
