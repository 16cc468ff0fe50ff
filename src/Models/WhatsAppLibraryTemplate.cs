using System.Text.Json;

namespace Ralratec.Sdk.Models;

/// <summary>A WhatsApp message template from the template library.</summary>
public sealed record WhatsAppLibraryTemplate(
	string Id,
	string Source,
	string? LibraryName,
	string Language,
	string Category,
	IReadOnlyList<string> Industries,
	string Topic,
	string TopicLabel,
	string? Usecase,
	string? Header,
	string Body,
	string? Footer,
	IReadOnlyList<WhatsAppLibraryButton> Buttons,
	string ParameterFormat,
	JsonElement Examples,
	bool Editable);

/// <summary>A button on a WhatsApp library template.</summary>
public sealed record WhatsAppLibraryButton(string Type, string Text, string? Needs);
