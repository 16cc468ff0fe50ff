using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>
/// What goes into <see cref="RalratecWhatsApp"/>'s send call to ask the reader
/// to do something rather than say something.
///
/// Reply buttons are for a choice they already know. The List button opens a
/// sheet when the choice is longer than a row of buttons can show - a date
/// picker, a list of branches.
/// </summary>
// The id is whatever you chose; nothing parses it.
// A choice may echo a job id, a date, an option key.
public sealed record WhatsAppInteractive
{
	/// <summary>
	/// Private so that only Buttons and List build one, which means Type is always "buttons" or
	/// "list".
	/// </summary>
	private WhatsAppInteractive(string type, string body)
	{
		Type = type;
		Body = body;
	}

	/// <summary>1-3 buttons, each a quick answer - yes or no, a pick of one of three times. 20 chars each.</summary>
	public static WhatsAppInteractive Buttons(string body, params WhatsAppReplyButton[] buttons) =>
		new("buttons", body) { ReplyButtons = buttons };

	/// <summary>Up to 10 rows under one section - a date or branch picker. 24 characters on each title.</summary>
	public static WhatsAppInteractive List(string body, string button, params WhatsAppListRow[] rows) =>
		new("list", body)
		{
			ListButton = button,
			Sections = new[] { new WhatsAppListSection(null, rows) },
		};

	/// <summary>
	/// Each section keeps its own title, while the rows overload above puts everything in one
	/// section with a null title.
	/// </summary>
	public static WhatsAppInteractive List(
		string body,
		string button,
		IReadOnlyList<WhatsAppListSection> sections) =>
		new("list", body) { ListButton = button, Sections = sections };

	public string Type { get; }
	public string Body { get; }
	public string? Header { get; init; }
	public string? Footer { get; init; }
	/// <summary>
	/// Only Buttons sets this, just as only List sets ListButton and Sections. ToBody reads only
	/// the members of the branch that Type selects.
	/// </summary>
	public IReadOnlyList<WhatsAppReplyButton> ReplyButtons { get; private init; }
	public string? ListButton { get; private init; }
	public IReadOnlyList<WhatsAppListSection> Sections { get; private init; }

	/// <summary>
	/// Any Type but "buttons" takes the list shape. Buttons("Pick a time", a, b) gives type, body,
	/// header, footer and buttons [{id, title}, {id, title}].
	/// </summary>
	internal object ToBody() => Type == "buttons"
		? new
		{
			type = Type,
			body = Body,
			header = Header,
			footer = Footer,
			buttons = ReplyButtons.Select(b => new { id = b.Id, title = b.Title }).ToArray(),
		}
		: new
		{
			type = Type,
			body = Body,
			header = Header,
			footer = Footer,
			button = ListButton,
			sections = Sections.Select(s => new
			{
				title = s.Title,
				rows = s.Rows.Select(r => new
				{
					id = r.Id,
					title = r.Title,
					description = r.Description,
				}).ToArray(),
			}).ToArray(),
		};
}

/// <summary>
/// What the reader chose from an interactive message - a reply button's 20
/// characters or a list row's 24.
///
/// Present on <see cref="WhatsAppMessageReceived"/> when the reader picked
/// an option.
/// </summary>
public sealed record WhatsAppTappedReply(
	[property: JsonPropertyName("kind")] string Kind,
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("title")] string Title);
