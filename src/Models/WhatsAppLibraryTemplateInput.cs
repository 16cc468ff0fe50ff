namespace Ralratec.Sdk.Models;

/// <summary>Adopt a library template into your account.</summary>
public sealed record WhatsAppLibraryTemplateInput
{
	/// <summary>
	/// Unlike Name and Buttons, these four default to an empty string instead of null, so an
	/// initializer that omits one still leaves a non-null value.
	/// </summary>
	public string NumberId { get; init; } = string.Empty;
	public string Source { get; init; } = string.Empty;
	public string LibraryName { get; init; } = string.Empty;
	public string Language { get; init; } = string.Empty;

	/// <summary>Optional name for your adopted copy.</summary>
	public string? Name { get; init; }

	/// <summary>Values for the template's buttons.</summary>
	public IReadOnlyList<WhatsAppLibraryButtonInput>? Buttons { get; init; }
}

/// <summary>Values for a library button.</summary>
public sealed record WhatsAppLibraryButtonInput
{
	/// <summary>URL for a url-type button.</summary>
	public string? Url { get; init; }

	/// <summary>Sample URL for the button.</summary>
	public string? UrlExample { get; init; }

	/// <summary>Phone number for a call-type button.</summary>
	public string? PhoneNumber { get; init; }
}
