namespace Ralratec.Sdk.Models;

/// <summary>One button as returned by the backend.
/// A button carries only the fields relevant to its <see cref="Type"/>.</summary>
public sealed record WhatsAppTemplateButtonView(string? Type, string? Text, string? Url, string? PhoneNumber);
