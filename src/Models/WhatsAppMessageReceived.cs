using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>
/// The payload of `whatsapp.message.received`.
///
/// Read it with <see cref="Read"/> when you took the event off a
/// <see cref="RalratecWebhooks"/> rather than having one posted at you.
/// </summary>
public sealed record WhatsAppMessageReceived(
	/// The Cloud API's `wamid.` - the id Meta itself uses.
	[property: JsonPropertyName("message_id")] string MessageId,
	/// What to send `Reply` a message in.
	[property: JsonPropertyName("conversation_id")] string ConversationId,
	/// Our row id of the line the message arrived on.
	[property: JsonPropertyName("number_id")] string NumberId,
	/// Their number in E.164.
	[property: JsonPropertyName("from")] string From,
	/// The Ralratec account behind the number, when it has one.
	[property: JsonPropertyName("user_id")] string? UserId,
	[property: JsonPropertyName("profile_name")] string? ProfileName,
	/// What they send for `Send`'s `EndUserRef` when the message leads to a
	/// booking, so the account's end-user match recognises the right identity.
	[property: JsonPropertyName("end_user_ref")] string EndUserRef,
	/// `text`, `image`, `audio`, `document`, `video`, `sticker`, `location`,
	/// `contacts`, `interactive` - or what Meta says for anything else.
	[property: JsonPropertyName("type")] string Type,
	/// The message's text, or a placeholder describing anything else - so the
	/// handler needs no per-type branching for a "what's in it".
	[property: JsonPropertyName("text")] string Text,
	/// Whether the message carries media.
	[property: JsonPropertyName("has_media")] bool HasMedia,
	/// Only when the reader picked an option.
	[property: JsonPropertyName("reply")] WhatsAppTappedReply? Reply = null,
	/// The message this one answers, when the reader replied to one.
	[property: JsonPropertyName("reply_to_message_id")] string? ReplyToMessageId = null,
	[property: JsonPropertyName("reply_to_client_ref")] string? ReplyToClientRef = null,
	/// When the free-form reply window runs out.
	[property: JsonPropertyName("window_closes_at")] DateTimeOffset? WindowClosesAt = null)
{
	/// <summary>
	/// Throws rather than returning null on a null event, on any event type but this one, and on
	/// data that is JSON null.
	/// </summary>
	public static WhatsAppMessageReceived Read(RalratecWebhookEvent evt)
	{
		if (evt is null) throw new ArgumentNullException(nameof(evt));
		// This is checked before deserializing because another event's data need not fail there,
		// and fields it lacks would come back null or default.
		if (evt.Type != "whatsapp.message.received")
			throw new ArgumentException($"This is a {evt.Type} event.", nameof(evt));

		// Matches on the JsonPropertyName names. Reply, the reply-to fields and WindowClosesAt
		// default to null when the data leaves them out.
		return JsonSerializer.Deserialize<WhatsAppMessageReceived>(evt.Data)
			?? throw new JsonException("The event has no data.");
	}
}
