using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralratec.Sdk.Models;

/// <summary>
/// Per-call options for sending a WhatsApp message.
/// </summary>
public sealed record WhatsAppSendOptions
{
    public string? EndUserRef { get; init; }
    public string? ClientRef { get; init; }

    /// <summary>Maximum number of seconds the message may stay queued.</summary>
    public int? TtlSeconds { get; init; }

    /// <summary>
    /// A marketing opt-in to record before sending.
    /// </summary>
    public WhatsAppOptIn? OptIn { get; init; }

    /// <summary>Explicit <c>Idempotency-Key</c>.</summary>
    public string? IdempotencyKey { get; init; }
}

/// <summary>
/// A WhatsApp template, with its components in the wire form the platform expects.
/// </summary>
public sealed record WhatsAppTemplateMessage(string Name, string Language)
{
    /// <summary>Each component is sent verbatim; the SDK does not interpret it.</summary>
    public IReadOnlyList<object>? Components { get; init; }

    /// <summary>A template with one text parameter per body placeholder, in order.</summary>
    public static WhatsAppTemplateMessage WithBody(string name, string language, params string[] values)
        => new(name, language)
        {
            Components = new object[]
            {
                new { type = "body", parameters = values.Select(v => new { type = "text", text = v }).ToArray() }
            }
        };

    /// <summary>A template with one named text parameter per body placeholder (<c>named_params</c>).</summary>
    public static WhatsAppTemplateMessage WithNamedBody(
        string name, string language, IReadOnlyDictionary<string, string> values)
        => new(name, language)
        {
            Components = new object[]
            {
                new
                {
                    // Each key becomes parameter_name, so placeholders match by name rather than
                    // position; an empty dictionary sends a body with no parameters.
                    type = "body",
                    parameters = values.Select(kv => new { type = "text", parameter_name = kv.Key, text = kv.Value }).ToArray()
                }
            }
        };

    /// <summary>
    /// A media header whose media resolves from <paramref name="link"/>. The SDK does not fetch
    /// or re-host it.
    /// </summary>
    /// <param name="kind"><c>image</c>, <c>video</c> or <c>document</c>.</param>
    public WhatsAppTemplateMessage WithHeaderMedia(string kind, string link)
    {
        // Lower-casing first means "VIDEO" is accepted and sent as "video"; a null kind fails here
        // instead.
        string mediaKind = (kind ?? throw new ArgumentNullException(nameof(kind))).ToLowerInvariant();
        if (mediaKind != "image" && mediaKind != "video" && mediaKind != "document")
            throw new ArgumentException("kind is image, video or document.", nameof(kind));

        // A dictionary rather than an anonymous type because the media property's name is the kind
        // itself, e.g. "image": { link }, which an anonymous type cannot name at run time.
        return With(new Dictionary<string, object>
        {
            ["type"] = "header",
            ["parameters"] = new object[] { new Dictionary<string, object> { ["type"] = mediaKind, [mediaKind] = new { link } } }
        });
    }

    /// <summary>
    /// A video header referencing uploaded media by id.
    /// </summary>
    public WhatsAppTemplateMessage WithHeaderVideo(string videoId)
        => With(new Dictionary<string, object>
        {
            ["type"] = "header",
            ["parameters"] = new object[]
            {
                new Dictionary<string, object>
                {
                    // The throw sits inside the initializer, so a null or empty id fails before
                    // With runs and no component is appended.
                    ["type"] = "video",
                    ["video"] = new
                    {
                        id = !string.IsNullOrEmpty(videoId)
                            ? videoId
                            : throw new ArgumentException("videoId is required.", nameof(videoId))
                    }
                }
            }
        });

    /// <summary>A text header with one text parameter.</summary>
    public WhatsAppTemplateMessage WithHeaderText(string value)
        => With(new { type = "header", parameters = new object[] { new { type = "text", text = value } } });

    /// <summary>A URL button: the suffix appended to the button's base URL is a text parameter.</summary>
    public WhatsAppTemplateMessage WithUrlButton(int index, string suffix)
        => With(new { type = "button", sub_type = "url", index, parameters = new object[] { new { type = "text", text = suffix } } });

    /// <summary>A copy-code button.</summary>
    public WhatsAppTemplateMessage WithCopyCode(int index, string code)
        => With(new { type = "button", sub_type = "copy_code", index, parameters = new object[] { new { type = "coupon_code", coupon_code = code } } });

    /// <summary>
    /// Returns a new record rather than changing this one: earlier instances keep their own
    /// component array. A null Components counts as empty, and components stay in call order, so
    /// chained calls such as WithHeaderText then WithUrlButton send header first.
    /// </summary>
    private WhatsAppTemplateMessage With(object component)
        => this with { Components = (Components ?? Array.Empty<object>()).Append(component).ToArray() };
}

/// <summary>
/// The platform's acknowledgement of a message send.
/// </summary>
public sealed record WhatsAppSendResult(
    string Id,
    string Status,
    string ConversationId,
    DateTimeOffset? EstimatedSendAt,
    DateTimeOffset? ExpiresAt,
    string ClientRef,
    bool Replayed)
{
    /// <summary>A download link for a video the template carries.</summary>
    public WhatsAppVideoLink? VideoLink { get; init; }
}

/// <summary>A download link the send result can carry.</summary>
public sealed record WhatsAppVideoLink(string Token, string Url);
