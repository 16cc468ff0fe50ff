using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using Ralratec.Sdk.Models;

#pragma warning disable CA1062 // That an argument is not null is the caller's contract.

namespace Ralratec.Sdk;

/// <summary>
/// The WhatsApp surface (<c>whatsapp/*</c>). Every
/// <c>Send</c> method generates a persistent <c>Idempotency-Key</c> when the caller did not
/// set one — the Http pipeline keeps it across retries, which is what makes a resend safe.
/// </summary>
public sealed partial class RalratecWhatsApp
{
    /// <summary>Pauses bulk starts across one bulk run while a rate limit is being respected.</summary>
    private sealed class BulkGate
    {
        /// <summary>
        /// Absolute deadline in DateTime.UtcNow ticks, shared by every worker of one bulk run. It
        /// is only read and written through Interlocked, so the 64-bit value is never seen
        /// half-written by concurrent workers.
        /// </summary>
        private long _untilTicks;

        /// <summary>
        /// Clamped at zero: the initial value of zero, or a deadline already in the past, both mean
        /// no wait at all.
        /// </summary>
        public TimeSpan Remaining() =>
            TimeSpan.FromTicks(Math.Max(0, Interlocked.Read(ref _untilTicks) - DateTime.UtcNow.Ticks));

        /// <summary>
        /// Raises the shared deadline to now plus wait and never lowers it. If two workers get 429s
        /// with 5 s and 2 s delays at about the same moment, the 5 s deadline stays in place, so
        /// the shorter pause cannot cut the longer one short.
        /// </summary>
        public void PauseFor(TimeSpan wait)
        {
            long target = DateTime.UtcNow.Ticks + wait.Ticks;
            long seen;
            // Compare-and-swap retry. If another worker changes the deadline between the read and
            // the exchange, the exchange returns a different value and the loop reads again. The
            // loop ends once the stored deadline is at least the target, so a later deadline set
            // by someone else is kept.
            do
            {
                seen = Interlocked.Read(ref _untilTicks);
            } while (seen < target &&
                     Interlocked.CompareExchange(ref _untilTicks, target, seen) != seen);
        }
    }

    private readonly IRalratecClient _client;

    internal RalratecWhatsApp(IRalratecClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>The numbers of the account.</summary>
    public async Task<IReadOnlyList<WhatsAppNumber>> ListNumbersAsync(
        CancellationToken cancellationToken = default)
    {
        ItemList<WhatsAppNumber> result = await TypedAsync<ItemList<WhatsAppNumber>>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/numbers"), cancellationToken).ConfigureAwait(false);
        return result.Items;
    }

    /// <summary>One number.</summary>
    public Task<WhatsAppNumber> GetNumberAsync(string numberId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppNumber>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/numbers/" + Esc(numberId, nameof(numberId))), cancellationToken);

    /// <summary>
    /// Sends an approved template — initiates a conversation. The first contact can only go
    /// through an approved template.
    /// </summary>
    public Task<WhatsAppSendResult> SendTemplateAsync(
        string numberId,
        WhatsAppRecipient recipient,
        WhatsAppTemplateMessage template,
        WhatsAppSendOptions? options = null,
        CancellationToken cancellationToken = default) =>
        SendAsync(numberId, recipient,
            new Dictionary<string, object?>
            {
                ["template"] = new
                {
                    name = template.Name,
                    language = template.Language,
                    components = template.Components,
                }
            },
            options, cancellationToken);

    /// <summary>
    /// Starts several template conversations with bounded concurrency, waits out rate limits and
    /// stops on the codes that end a bulk run. Results are yielded as soon as they are known.
    /// </summary>
    public IAsyncEnumerable<WhatsAppBulkOutcome> SendTemplatesAsync(
        string numberId,
        IEnumerable<WhatsAppBulkTemplate> items,
        WhatsAppBulkOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Checked eagerly because this overload is not an iterator. The async overload runs its
        // own checks only on the first MoveNextAsync, so without this a null items would only
        // surface once enumeration starts.
        if (items is null)
        {
            throw new ArgumentNullException(nameof(items));
        }

        return SendTemplatesAsync(numberId, Wrap(items), options, cancellationToken);
    }

    /// <summary>
    /// Sends one bulk item. Its own failures never throw; every result, rejection or error becomes
    /// an outcome. Only cancellation of ct escapes. Stopped is true only for the bulk stop codes,
    /// which is the signal to end the whole run.
    /// </summary>
    private async Task<WhatsAppBulkOutcome> SendOneAsync(
        string numberId,
        WhatsAppBulkTemplate item,
        WhatsAppBulkOptions o,
        BulkGate gate,
        CancellationToken ct)
    {
        // The idempotency key is built from the Id, so an item without one fails on its own
        // without any request being made. A null item yields an outcome whose Item is null.
        if (item is null || string.IsNullOrEmpty(item.Id))
        {
            return new WhatsAppBulkOutcome(item!, null, new ArgumentException(
                "Every item needs an Id: it makes the Idempotency-Key."), false);
        }

        // The key is KeyPrefix, a colon and the item Id: prefix "spring" and Id "42" give
        // "spring:42". It is identical on every pass of the retry loop and on a rerun of the same
        // items with the same prefix, so the server can recognise a repeat instead of sending
        // again. ClientRef falls back to the Id when the item has none.
        var sendOptions = new WhatsAppSendOptions
        {
            IdempotencyKey = o.KeyPrefix + ":" + item.Id,
            ClientRef = item.ClientRef ?? item.Id,
            EndUserRef = item.EndUserRef,
            TtlSeconds = item.TtlSeconds,
            OptIn = item.OptIn,
        };

        // Measured from the first attempt, so MaxWait bounds the total time spent on this item
        // across all waits, not each single wait.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // The gate belongs to the whole run: a 429 seen by one item delays the next attempt of
            // every worker, not just its own.
            TimeSpan remaining = gate.Remaining();
            if (remaining > TimeSpan.Zero)
            {
                // Waits on the caller's token, so cancelling during a rate-limit pause ends the
                // item at once. That cancellation is outside the try and propagates.
                await Task.Delay(remaining, ct).ConfigureAwait(false);
            }

            // The order of the catches matters. A stop code is matched first, so a stop code that
            // arrives on a 429 ends the run instead of being waited out. A 429 with a provider
            // limit code, or without Retry-After, skips the second catch and fails only this item
            // in the last one.
            try
            {
                // sendOptions carries an explicit IdempotencyKey, so SendAsync does not generate a
                // fresh one, and every pass of this loop reuses the same key.
                WhatsAppSendResult result = await SendTemplateAsync(
                    numberId, item.Recipient, item.Template, sendOptions, ct).ConfigureAwait(false);
                return new WhatsAppBulkOutcome(item, result, null, false);
            }
            catch (RalratecApiException exception) when (RalratecErrors.BulkStopCodes.Contains(exception.Code))
            {
                // The exception stays on this item's outcome. Stopped = true makes the bulk loop
                // cancel intake of the remaining items.
                return new WhatsAppBulkOutcome(item, null, exception, true);
            }
            catch (RalratecApiException exception)
                when (exception.Status == 429 &&
                      exception.RetryAfter is not null &&
                      !RalratecErrors.ProviderLimitCodes.Contains(exception.Code))
            {
                // Gives up before sleeping when the wait would overrun the budget. With MaxWait 60
                // s, 50 s already spent and Retry-After 20 s, 70 s exceeds 60 s, so the item fails
                // now with the 429 instead of waiting and failing later.
                if (clock.Elapsed + exception.RetryAfter.Value > o.MaxWait)
                {
                    // Stopped stays false, so the rest of the run continues and only this item is
                    // reported as failed.
                    return new WhatsAppBulkOutcome(item, null, exception, false);
                }

                // Adds 0 to 20 % jitter, since NextDouble is in [0, 1). A 10 s Retry-After pauses
                // between 10 and 12 s, which spreads out the restart of workers that were held
                // back together. The pause goes on the shared gate, so the next loop pass, and
                // every other worker, waits it out before sending.
                gate.PauseFor(TimeSpan.FromMilliseconds(
                    exception.RetryAfter.Value.TotalMilliseconds * (1 + Random.Shared.NextDouble() * 0.2)));
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Any other failure belongs to this item alone. An OperationCanceledException
                // counts as an item failure only when ct was not cancelled, for instance a timeout
                // raised through another token. A real cancellation of ct propagates.
                return new WhatsAppBulkOutcome(item, null, exception, false);
            }
        }
    }
    /// <summary>
    /// Adapts a synchronous sequence to the async overload. Items are pulled lazily as workers
    /// become free, so the source is enumerated by the bulk run's background work, not on the
    /// caller's thread.
    /// </summary>
    internal static async IAsyncEnumerable<WhatsAppBulkTemplate> Wrap(
        IEnumerable<WhatsAppBulkTemplate> source)
    {
        foreach (WhatsAppBulkTemplate item in source)
        {
            yield return item;
        }
    }

    /// <summary>All conversations, following the pages.</summary>
    public IAsyncEnumerable<WhatsAppConversation> ListAllConversationsAsync(
        WhatsAppConversationQuery? query = null,
        CancellationToken cancellationToken = default) =>
        PagesAsync(cursor => ListConversationsAsync(
            (query ?? new WhatsAppConversationQuery()) with { Cursor = cursor }, cancellationToken),
            cancellationToken);

    /// <summary>All messages of a conversation, following the pages.</summary>
    public IAsyncEnumerable<WhatsAppMessage> ListAllMessagesAsync(
        string conversationId,
        int? pageSize = null,
        CancellationToken cancellationToken = default) =>
        PagesAsync(cursor => ListMessagesAsync(conversationId, pageSize, cursor, cancellationToken),
            cancellationToken);

    /// <summary>Billable conversations across pages, newest first. Pages hold 200 items unless a size is given.</summary>
    /// <example>
    /// <code>
    /// await foreach (WhatsAppCharge charge in client.WhatsApp.ListAllChargesAsync(
    ///                    from: DateTimeOffset.UtcNow.AddDays(-30), pageSize: 200))
    /// {
    ///     Console.WriteLine($"{charge.MessageId}: {charge.ChargedMicro}µ");
    /// }
    /// </code>
    /// </example>
    public IAsyncEnumerable<WhatsAppCharge> ListAllChargesAsync(
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default) =>
        PagesAsync(cursor => ListChargesAsync(from, to, pageSize ?? 200, cursor, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Sends a text. Only allowed inside the 24-hour window opened by the recipient's last
    /// inbound message.
    /// </summary>
    /// <example>
    /// <code>
    /// WhatsAppSendResult result = await client.WhatsApp.SendTextAsync(
    ///     numberId, recipient, "Your order has shipped.");
    /// </code>
    /// </example>
    public Task<WhatsAppSendResult> SendTextAsync(
        string numberId,
        WhatsAppRecipient recipient,
        string text,
        WhatsAppSendOptions? options = null,
        CancellationToken cancellationToken = default) =>
        SendAsync(numberId, recipient,
            new Dictionary<string, object?> { ["text"] = Required(text, nameof(text)) },
            options, cancellationToken);

    /// <summary>Sends an already-uploaded media object.</summary>
    public Task<WhatsAppSendResult> SendMediaAsync(
        string numberId,
        WhatsAppRecipient recipient,
        string mediaId,
        string? caption = null,
        WhatsAppSendOptions? options = null,
        CancellationToken cancellationToken = default) =>
        SendAsync(numberId, recipient,
            new Dictionary<string, object?>
            {
                ["media"] = new { mediaId = Required(mediaId, nameof(mediaId)), caption }
            },
            options, cancellationToken);

    /// <summary>Sends a previously uploaded video.</summary>
    /// <param name="numberId">The WhatsApp business number that sends the message.</param>
    /// <param name="recipient">Who receives it.</param>
    /// <param name="videoId">Identifier returned by <see cref="UploadMediaAsync"/>.</param>
    /// <param name="caption">Optional video caption.</param>
    /// <example>
    /// <code>
    /// WhatsAppSendResult result = await client.WhatsApp.SendVideoAsync(
    ///     numberId, recipient, videoId, caption: "Demo");
    /// </code>
    /// </example>
    public Task<WhatsAppSendResult> SendVideoAsync(
        string numberId,
        WhatsAppRecipient recipient,
        string videoId,
        string? caption = null,
        WhatsAppSendOptions? options = null,
        CancellationToken cancellationToken = default) =>
        SendAsync(numberId, recipient,
            new Dictionary<string, object?>
            {
                ["video"] = new Dictionary<string, object?> { ["videoId"] = Required(videoId, nameof(videoId)), ["caption"] = caption }.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value)
            },
            options, cancellationToken);

    /// <summary>
    /// Sends a Meta-tracked video, optionally with an approved template and variables.
    /// </summary>
    /// <param name="numberId">The WhatsApp business number that sends the message.</param>
    /// <param name="recipient">Who receives it.</param>
    /// <param name="videoId">Identifier returned by <see cref="UploadMediaAsync"/>.</param>
    /// <param name="caption">Optional video caption.</param>
    /// <param name="template">Optional template carried alongside the video.</param>
    /// <example>
    /// <code>
    /// WhatsAppSendResult result = await client.WhatsApp.SendTrackedVideoAsync(
    ///     numberId, recipient, videoId);
    /// </code>
    /// </example>
    public Task<WhatsAppSendResult> SendTrackedVideoAsync(
        string numberId,
        WhatsAppRecipient recipient,
        string videoId,
        string? caption = null,
        WhatsAppTemplateMessage? template = null,
        WhatsAppSendOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Optional keys are added only when set. The null cleanup in SendAsync strips top-level
        // keys only, and this dictionary is nested under "video".
        var video = new Dictionary<string, object?> { ["videoId"] = Required(videoId, nameof(videoId)), ["tracked"] = true };
        if (caption is not null)
        {
            video["caption"] = caption;
        }

        if (template is not null)
        {
            video["template"] = new { name = template.Name, language = template.Language, components = template.Components };
        }

        return SendAsync(numberId, recipient, new Dictionary<string, object?> { ["video"] = video }, options, cancellationToken);
    }

    /// <summary>
    /// Sends an interactive message — up to three buttons or a selectable list.
    /// </summary>
    public Task<WhatsAppSendResult> SendInteractiveAsync(
        string numberId,
        WhatsAppRecipient recipient,
        WhatsAppInteractive interactive,
        WhatsAppSendOptions? options = null,
        CancellationToken cancellationToken = default) =>
        SendAsync(numberId, recipient,
            new Dictionary<string, object?>
            {
                ["interactive"] = (interactive ?? throw new ArgumentNullException(nameof(interactive))).ToBody()
            },
            options, cancellationToken);

    /// <summary>
    /// Uploads media for later sends.
    /// </summary>
    public Task<WhatsAppMedia> UploadMediaAsync(
        Stream content,
        string fileName,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        if (content is null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        // The stream is read when the request is sent, from its current position, so it must stay
        // readable until the returned task completes. Parse throws on a malformed contentType
        // before anything is sent.
        var part = new StreamContent(content);
        part.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        return TypedAsync<WhatsAppMedia>(
            new RalratecRequest(HttpMethod.Post, "whatsapp/media")
            {
                Content = new MultipartFormDataContent { { part, "file", Required(fileName, nameof(fileName)) } },
            },
            cancellationToken);
    }

    /// <summary>One message with its media metadata.</summary>
    public Task<WhatsAppMessage> GetMessageAsync(string messageId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppMessage>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/messages/" + Esc(messageId, nameof(messageId))),
            cancellationToken);

    /// <summary>Downloads a message's media.</summary>
    public async Task<RalratecFile> DownloadMediaAsync(string messageId, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response = await _client.SendAsync(
            new RalratecRequest(HttpMethod.Get, "whatsapp/messages/" + Esc(messageId, nameof(messageId)) + "/media"),
            cancellationToken).ConfigureAwait(false);
        // The response is disposed as soon as the bytes are copied out, so the whole media is
        // buffered in memory and RalratecFile holds its own array.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw await RalratecApiException.FromResponseAsync(response, cancellationToken).ConfigureAwait(false);
            }

            byte[] content = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // Falls back to application/octet-stream when the response has no Content-Type.
            string type = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
            // FileNameStar, the extended form that can carry non-ASCII names, wins over FileName.
            // A plain FileName may arrive quoted, hence the Trim. The name stays null when neither
            // is sent.
            string? name = response.Content.Headers.ContentDisposition?.FileNameStar
                ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
            return new RalratecFile(content, type, name);
        }
    }

    /// <summary>The templates of the account. Filter by number, status (<c>approved</c>, <c>rejected</c>, <c>pending</c>) or name.</summary>
    public async Task<IReadOnlyList<WhatsAppTemplate>> ListTemplatesAsync(
        string? numberId = null,
        string? status = null,
        string? name = null,
        CancellationToken cancellationToken = default)
    {
        ItemList<WhatsAppTemplate> result = await TypedAsync<ItemList<WhatsAppTemplate>>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/templates" + Query(
                ("numberId", numberId), ("status", status), ("name", name))), cancellationToken)
            .ConfigureAwait(false);
        return result.Items;
    }

    /// <summary>One template.</summary>
    public Task<WhatsAppTemplate> GetTemplateAsync(string templateId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppTemplate>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/templates/" + Esc(templateId, nameof(templateId))), cancellationToken);

    /// <summary>Submits a new template to Meta.</summary>
    /// <example>
    /// <code>
    /// WhatsAppTemplateButton button = WhatsAppTemplateButton.Website(
    ///     "View",
    ///     "https://example.com/charts/{{1}}",
    ///     "https://example.com/charts/demo");
    ///
    /// WhatsAppTemplateInput request = new()
    /// {
    ///     NumberId = numberId,
    ///     Name = "mortgage_inform",
    ///     Language = "es",
    ///     Category = "UTILITY",
    ///     Body = "Hello {{1}}, your mortgage study is ready.",
    ///     Buttons = new[] { button },
    /// };
    ///
    /// WhatsAppTemplate created = await client.WhatsApp.CreateTemplateAsync(request);
    /// </code>
    /// </example>
    public Task<WhatsAppTemplate> CreateTemplateAsync(
        WhatsAppTemplateInput template, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppTemplate>(
            new RalratecRequest(HttpMethod.Post, "whatsapp/templates")
            {
                Content = Json((template ?? throw new ArgumentNullException(nameof(template))).ToBody(false))
            }, cancellationToken);

    /// <summary>Updates a template that Meta has not approved yet.</summary>
    public Task<WhatsAppTemplate> UpdateTemplateAsync(
        string templateId, WhatsAppTemplateInput content, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppTemplate>(
            new RalratecRequest(
                HttpMethod.Patch,
                "whatsapp/templates/" + Esc(templateId, nameof(templateId)))
            {
                Content = Json((content ?? throw new ArgumentNullException(nameof(content))).ToBody(true))
            }, cancellationToken);

    /// <summary>Deletes a template.</summary>
    public Task DeleteTemplateAsync(string templateId, CancellationToken cancellationToken = default) =>
        NoBodyAsync(
            new RalratecRequest(HttpMethod.Delete, "whatsapp/templates/" + Esc(templateId, nameof(templateId))),
            cancellationToken);
    /// <summary>Uploads a sample file for template headers accepted by Meta.</summary>
    /// <param name="numberId">WhatsApp number selecting the Meta app used by the upload.</param>
    /// <param name="format">Accepted Meta sample format such as <c>IMAGE</c>, <c>VIDEO</c> or <c>DOCUMENT</c>.</param>
    /// <param name="content">Binary file content.</param>
    /// <param name="fileName">File name sent to Meta.</param>
    /// <param name="contentType">Media type used to create the temporary upload session.</param>
    /// <example>
    /// <code>
    /// using var file = File.OpenRead("template.jpg");
    /// string handle = await client.WhatsApp.UploadTemplateSampleAsync(
    ///     numberId, "IMAGE", file, "template.jpg", "image/jpeg");
    /// </code>
    /// </example>
    /// <returns>Opaque handle that can be used as an <c>example_media_id</c> while creating or updating a template.</returns>
    public async Task<string> UploadTemplateSampleAsync(string numberId, string format, Stream content,
        string fileName, string contentType, CancellationToken cancellationToken = default)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        // Same stream rules as UploadMediaAsync. The format is upper-cased below, so "image" goes
        // out as "IMAGE".
        var part = new StreamContent(content);
        part.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        var request = new RalratecRequest(HttpMethod.Post, "whatsapp/templates/samples")
        {
            Content = new MultipartFormDataContent
            {
                { new StringContent(Required(numberId, nameof(numberId))), "numberId" },
                { new StringContent(Required(format, nameof(format)).ToUpperInvariant()), "format" },
                { part, "file", Required(fileName, nameof(fileName)) },
            },
        };
        return (await TypedAsync<SampleHandle>(request, cancellationToken).ConfigureAwait(false)).Handle;
    }

    /// <summary>Uses an uploaded video as a template sample and returns its opaque handle.</summary>
    /// <example>
    /// <code>
    /// string handle = await client.WhatsApp.UploadTemplateSampleFromVideoAsync(numberId, videoId);
    /// </code>
    /// </example>
    public async Task<string> UploadTemplateSampleFromVideoAsync(
        string numberId,
        string videoId,
        CancellationToken cancellationToken = default)
    {
        // JSON form of the samples endpoint: the video is referenced by its id instead of being
        // uploaded, and the format is always VIDEO.
        var request = new RalratecRequest(HttpMethod.Post, "whatsapp/templates/samples")
        {
            Content = Json(new { numberId = Required(numberId, nameof(numberId)), format = "VIDEO", videoId = Required(videoId, nameof(videoId)) }),
        };
        return (await TypedAsync<SampleHandle>(request, cancellationToken).ConfigureAwait(false)).Handle;
    }


    /// <summary>
    /// Shape of the samples response; only the handle is read.
    /// </summary>
    private sealed record SampleHandle(string Handle);

    /// <summary>Returns Meta-managed template examples available to the account.</summary>
    /// <example>
    /// <code>
    /// WhatsAppTemplateLibrary library = await client.WhatsApp.ListTemplateLibraryAsync(
    ///     new WhatsAppTemplateLibraryQuery { Language = "es", Category = "UTILITY" });
    /// </code>
    /// </example>
    public Task<WhatsAppTemplateLibrary> ListTemplateLibraryAsync(
        WhatsAppTemplateLibraryQuery? query = null,
        CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppTemplateLibrary>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/templates/library" + Query(
                ("numberId", query?.NumberId),
                ("language", query?.Language),
                ("category", query?.Category),
                ("industry", query?.Industry),
                ("topic", query?.Topic),
                ("usecase", query?.Usecase),
                ("search", query?.Search),
                ("source", query?.Source))),
            cancellationToken);

    /// <summary>Creates a template from a Meta library example.</summary>
    /// <example>
    /// <code>
    /// WhatsAppTemplate created = await client.WhatsApp.CreateTemplateFromLibraryAsync(
    ///     new WhatsAppLibraryTemplateInput
    ///     {
    ///         NumberId = numberId, Source = "whatsapp", LibraryName = "utility_alert", Language = "en", Name = "order_alert",
    ///     });
    /// </code>
    /// </example>
    public Task<WhatsAppTemplate> CreateTemplateFromLibraryAsync(
        WhatsAppLibraryTemplateInput input,
        CancellationToken cancellationToken = default)
    {
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        var body = new
        {
            numberId = Required(input.NumberId, nameof(input.NumberId)),
            source = Required(input.Source, nameof(input.Source)),
            libraryName = Required(input.LibraryName, nameof(input.LibraryName)),
            language = Required(input.Language, nameof(input.Language)),
            name = Required(input.Name, nameof(input.Name)),
            buttons = (input.Buttons ?? Array.Empty<WhatsAppLibraryButtonInput>())
                .Select(b => new { url = b?.Url, urlExample = b?.UrlExample, phoneNumber = b?.PhoneNumber })
                .ToArray(),
        };
        return TypedAsync<WhatsAppTemplate>(
            new RalratecRequest(HttpMethod.Post, "whatsapp/templates/library") { Content = Json(body) },
            cancellationToken);
    }

    /// <summary>Lists drafts and published versions.</summary>
    public async Task<IReadOnlyList<WhatsAppSequence>> ListSequencesAsync(CancellationToken cancellationToken = default)
    {
        ItemList<WhatsAppSequence> result = await TypedAsync<ItemList<WhatsAppSequence>>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/sequences"), cancellationToken).ConfigureAwait(false);
        return result.Items;
    }

    /// <summary>Gets a draft with a structural revision or a fixed published version.</summary>
    public Task<WhatsAppSequence> GetSequenceAsync(string sequenceId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppSequence>(new RalratecRequest(HttpMethod.Get,
            "whatsapp/sequences/" + Esc(sequenceId, nameof(sequenceId))), cancellationToken);

    /// <summary>Creates a draft.</summary>
    /// <example>
    /// <code>
    /// WhatsAppSequence sequence = await client.WhatsApp.CreateSequenceAsync("Onboarding",
    ///     new WhatsAppSequenceDefinition
    ///     {
    ///         Start = new WhatsAppSequenceStart("welcome", "en"),
    ///         Steps = new[]
    ///         {
    ///             WhatsAppSequenceStep.Message("send", "Thanks for joining."),
    ///             WhatsAppSequenceStep.End("end"),
    ///         },
    ///     });
    /// </code>
    /// </example>
    public Task<WhatsAppSequence> CreateSequenceAsync(string name, WhatsAppSequenceDefinition draft,
        string? description = null, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppSequence>(new RalratecRequest(HttpMethod.Post, "whatsapp/sequences")
        {
            Content = Json(new { name = Required(name, nameof(name)), description = description ?? string.Empty,
                draft = (draft ?? throw new ArgumentNullException(nameof(draft))).ToBody() })
        }, cancellationToken);

    /// <summary>Updates only non-null draft fields.</summary>
    public Task<WhatsAppSequence> UpdateSequenceAsync(string sequenceId, WhatsAppSequenceDefinition? draft = null,
        string? name = null, string? description = null, CancellationToken cancellationToken = default)
    {
        // Null arguments are removed below, so omitted fields are not part of the PATCH at all. A
        // field therefore cannot be cleared to null through this call. An empty description is not
        // null and is sent.
        var body = new Dictionary<string, object?> { ["name"] = name, ["description"] = description, ["draft"] = draft?.ToBody() };
        foreach (string key in body.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList()) body.Remove(key);
        return TypedAsync<WhatsAppSequence>(new RalratecRequest(HttpMethod.Patch,
            "whatsapp/sequences/" + Esc(sequenceId, nameof(sequenceId))) { Content = Json(body) }, cancellationToken);
    }

    /// <summary>Publishes the structural revision the current draft was built from.</summary>
    public Task<WhatsAppSequence> PublishSequenceAsync(string sequenceId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppSequence>(new RalratecRequest(HttpMethod.Post,
            "whatsapp/sequences/" + Esc(sequenceId, nameof(sequenceId)) + "/publish"), cancellationToken);

    /// <summary>Starts a run with an explicit or generated mutation key.</summary>
    public Task<WhatsAppSequenceRun> StartSequenceAsync(string sequenceId, string numberId,
        WhatsAppRecipient recipient, WhatsAppSequenceRunOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Throws unless exactly one of To and UserId is non-empty, before the body is built.
        ValidRecipient(recipient);
        var body = new Dictionary<string, object?> { ["numberId"] = Required(numberId, nameof(numberId)), ["to"] = recipient.To,
            ["userId"] = recipient.UserId, ["variables"] = options?.Variables, ["clientRef"] = options?.ClientRef,
            ["endUserRef"] = options?.EndUserRef, ["optIn"] = options?.OptIn };
        foreach (string key in body.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList()) body.Remove(key);
        // A generated key is new on every call, so it only covers retries inside the pipeline. A
        // caller who repeats StartSequenceAsync after an unclear result must pass the same
        // IdempotencyKey both times for the two calls to share a key.
        return TypedAsync<WhatsAppSequenceRun>(new RalratecRequest(HttpMethod.Post,
            "whatsapp/sequences/" + Esc(sequenceId, nameof(sequenceId)) + "/runs") { Content = Json(body),
            IdempotencyKey = string.IsNullOrEmpty(options?.IdempotencyKey) ? Guid.NewGuid().ToString("N") : options.IdempotencyKey },
            cancellationToken);
    }

    /// <summary>Gets a complete run.</summary>
    public Task<WhatsAppSequenceRun> GetSequenceRunAsync(string runId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppSequenceRun>(new RalratecRequest(HttpMethod.Get,
            "whatsapp/sequence-runs/" + Esc(runId, nameof(runId))), cancellationToken);

    /// <summary>Lists every run for a sequence.</summary>
    /// <param name="sequenceId">Immutable sequence identifier.</param>
    /// <param name="status">Optional run status filter.</param>
    /// <param name="endUserRef">Optional caller-owned reference filter.</param>
    /// <param name="limit">Optional maximum number of runs to return.</param>
    /// <param name="cancellationToken">Token used to cancel the request.</param>
    /// <example>
    /// <code>
    /// IReadOnlyList&lt;WhatsAppSequenceRun&gt; runs = await client.WhatsApp.ListSequenceRunsAsync(sequenceId, "running");
    /// </code>
    /// </example>
    public async Task<IReadOnlyList<WhatsAppSequenceRun>> ListSequenceRunsAsync(
        string sequenceId,
        string? status = null,
        string? endUserRef = null,
        int? limit = null,
        CancellationToken cancellationToken = default)
    {
        ItemList<WhatsAppSequenceRun> result = await TypedAsync<ItemList<WhatsAppSequenceRun>>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/sequences/" +
                Esc(sequenceId, nameof(sequenceId)) + "/runs" + Query(
                ("status", status), ("endUserRef", endUserRef),
                ("limit", limit?.ToString(CultureInfo.InvariantCulture)))),
            cancellationToken).ConfigureAwait(false);
        return result.Items;
    }

    /// <summary>Lists a cursor page of runs for a sequence.</summary>
    /// <param name="sequenceId">Immutable sequence identifier.</param>
    /// <param name="status">Optional run status filter.</param>
    /// <param name="endUserRef">Optional caller-owned reference filter.</param>
    /// <param name="before">Optional creation timestamp cursor; returned as the next page cursor.</param>
    /// <param name="limit">Optional maximum number of runs to return.</param>
    /// <param name="cancellationToken">Token used to cancel the request.</param>
    /// <example>
    /// <code>
    /// WhatsAppSequenceRunsPage page = await client.WhatsApp.ListSequenceRunsPageAsync(sequenceId, limit: 50);
    /// </code>
    /// </example>
    public Task<WhatsAppSequenceRunsPage> ListSequenceRunsPageAsync(
        string sequenceId,
        string? status = null,
        string? endUserRef = null,
        DateTimeOffset? before = null,
        int? limit = null,
        CancellationToken cancellationToken = default) => TypedAsync<WhatsAppSequenceRunsPage>(
        new RalratecRequest(HttpMethod.Get, "whatsapp/sequences/" +
            Esc(sequenceId, nameof(sequenceId)) + "/runs" + Query(
            ("status", status), ("endUserRef", endUserRef),
            ("before", before is null ? null : RalratecWireTime.ToWire(before.Value)),
            ("limit", limit?.ToString(CultureInfo.InvariantCulture)))), cancellationToken);

    /// <summary>Cancels a run and prevents its remaining steps from resuming.</summary>
    public Task<WhatsAppSequenceRun> CancelSequenceRunAsync(string runId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppSequenceRun>(new RalratecRequest(HttpMethod.Post,
            "whatsapp/sequence-runs/" + Esc(runId, nameof(runId)) + "/cancel"), cancellationToken);

    /// <summary>The conversations, newest first.</summary>
    public Task<Page<WhatsAppConversation>> ListConversationsAsync(
        WhatsAppConversationQuery? query = null,
        CancellationToken cancellationToken = default) =>
        TypedAsync<Page<WhatsAppConversation>>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/conversations" + Query(
                ("numberId", query?.NumberId), ("mode", query?.Mode), ("endUserRef", query?.EndUserRef),
                ("limit", query?.Limit?.ToString(CultureInfo.InvariantCulture)), ("cursor", query?.Cursor))),
            cancellationToken);

    /// <summary>Finds recent account-wide conversations by phone number or BSUID.</summary>
    public Task<Page<WhatsAppConversation>> FindConversationsAsync(
        WhatsAppRecipient recipient, CancellationToken cancellationToken = default) =>
        FindConversationsAsync(recipient, limit: null, cursor: null,
            cancellationToken);

    /// <summary>
    /// Finds a person's conversations across all numbers of the account,
    /// matching by phone number or by BSUID. Filter by number afterwards.
    /// </summary>
    public Task<Page<WhatsAppConversation>> FindConversationsAsync(
        WhatsAppRecipient recipient, int? limit, string? cursor = null,
        CancellationToken cancellationToken = default) =>
        TypedAsync<Page<WhatsAppConversation>>(
            new RalratecRequest(HttpMethod.Post, "whatsapp/conversations/search" + Query(
                ("limit", limit?.ToString(CultureInfo.InvariantCulture)), ("cursor", cursor)))
            {
                // ValidRecipient validates and hands back the recipient, so the search body is
                // the recipient exactly as given.
                Content = Json(ValidRecipient(recipient))
            }, cancellationToken);

    /// <summary>One conversation.</summary>
    public Task<WhatsAppConversation> GetConversationAsync(
        string conversationId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppConversation>(
            new RalratecRequest(HttpMethod.Get, ConversationPath(conversationId)), cancellationToken);

    /// <summary>Messages of a conversation, oldest first. The cursor paginates backwards.</summary>
    public Task<Page<WhatsAppMessage>> ListMessagesAsync(
        string conversationId,
        int? limit = null,
        string? cursor = null,
        CancellationToken cancellationToken = default) =>
        TypedAsync<Page<WhatsAppMessage>>(
            new RalratecRequest(
                HttpMethod.Get,
                ConversationPath(conversationId) + "/messages" +
                    Query(("limit", limit?.ToString(CultureInfo.InvariantCulture)), ("cursor", cursor))),
            cancellationToken);

    /// <summary>Hands the conversation over to a human and stops automatic replies and flows.</summary>
    public Task<WhatsAppConversation> HandOverAsync(
        string conversationId,
        string reason,
        string? team = null,
        CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppConversation>(
            new RalratecRequest(HttpMethod.Post, ConversationPath(conversationId) + "/handover")
            {
                Content = Json(new { reason = Required(reason, nameof(reason)), team })
            }, cancellationToken);

    /// <summary>Returns the conversation from human handling back to automatic handling.</summary>
    public Task<WhatsAppConversation> ResumeAsync(string conversationId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppConversation>(
            new RalratecRequest(HttpMethod.Post, ConversationPath(conversationId) + "/resume"), cancellationToken);

    /// <summary>Records that the person opted in for marketing messages.</summary>
    public Task SetOptedInAsync(
        WhatsAppRecipient recipient, WhatsAppOptIn optIn, CancellationToken cancellationToken = default) =>
        NoBodyAsync(
            new RalratecRequest(HttpMethod.Put, "whatsapp/recipients/consent")
            {
                Content = Json(new { recipient.To, recipient.UserId, status = "opted_in",
                    at = RalratecWireTime.ToWire(optIn.At), source = optIn.Source })
            }, cancellationToken);

    /// <summary>Records that the person unsubscribed.</summary>
    public Task SetOptedOutAsync(WhatsAppRecipient recipient, CancellationToken cancellationToken = default) =>
        NoBodyAsync(
            new RalratecRequest(HttpMethod.Put, "whatsapp/recipients/consent")
            {
                Content = Json(new { recipient.To, recipient.UserId, status = "opted_out" })
            }, cancellationToken);

    /// <summary>Deletes the person's message content and send audit on all numbers of the account.</summary>
    public Task EraseRecipientAsync(WhatsAppRecipient recipient, CancellationToken cancellationToken = default) =>
        NoBodyAsync(
            new RalratecRequest(HttpMethod.Post, "whatsapp/recipients/erase")
            {
                Content = Json(ValidRecipient(recipient))
            }, cancellationToken);

    /// <summary>The account balance.</summary>
    public Task<WhatsAppBalance> GetBalanceAsync(CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppBalance>(new RalratecRequest(HttpMethod.Get, "whatsapp/balance"), cancellationToken);

    /// <summary>Daily consumption from a date, inclusive. Omit the dates for the whole available range.</summary>
    public async Task<IReadOnlyList<WhatsAppUsageLine>> GetUsageAsync(
        DateTimeOffset? from = null, DateTimeOffset? to = null, CancellationToken cancellationToken = default)
    {
        ItemList<WhatsAppUsageLine> list = await TypedAsync<ItemList<WhatsAppUsageLine>>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/usage" + Query(("from", Date(from)), ("to", Date(to)))),
            cancellationToken).ConfigureAwait(false);
        return list.Items;
    }

    /// <summary>Billable conversations, newest first. Movements are not in this list.</summary>
    public Task<Page<WhatsAppCharge>> ListChargesAsync(
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        int? limit = null,
        string? cursor = null,
        CancellationToken cancellationToken = default) =>
        TypedAsync<Page<WhatsAppCharge>>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/charges" +
                Query(("from", Date(from)), ("to", Date(to)),
                    ("limit", limit?.ToString(CultureInfo.InvariantCulture)), ("cursor", cursor))),
            cancellationToken);

    /// <summary>Streams the charges CSV of the range into <paramref name="destination"/>. Returns the bytes written.</summary>
    /// <example>
    /// <code>
    /// await using FileStream file = File.Create("whatsapp-charges.csv");
    /// long bytes = await client.WhatsApp.DownloadChargesCsvAsync(file);
    /// </code>
    /// </example>
    public async Task<long> DownloadChargesCsvAsync(
        Stream destination,
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        CancellationToken cancellationToken = default)
    {
        if (destination is null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        var request = new RalratecRequest(
            HttpMethod.Get,
            "whatsapp/charges" + Query(("from", Date(from)), ("to", Date(to)), ("format", "csv")))
        {
            // Asks for CSV through the Accept header as well as through format=csv.
            Accept = "text/csv"
        };
        HttpResponseMessage response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw await RalratecApiException.FromResponseAsync(response, cancellationToken).ConfigureAwait(false);
            }

            await using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // 81920 bytes is the default Stream.CopyToAsync buffer size, which stays below the
            // large object heap threshold. Data is written as it arrives, so a failure midway
            // leaves a partial destination. The destination is neither flushed nor rewound here.
            var buffer = new byte[81920];
            long written = 0;
            int read;
            while ((read = await body.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // The total is counted from what was actually received; Content-Length is not
                // consulted.
                written += read;
            }

            return written;
        }
    }

    /// <summary>The charges CSV of the range, buffered. Prefer <see cref="DownloadChargesCsvAsync"/> for large exports.</summary>
    public async Task<RalratecFile> ExportChargesCsvAsync(
        DateTimeOffset? from = null, DateTimeOffset? to = null, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response = await _client.SendAsync(
            new RalratecRequest(
                HttpMethod.Get,
                "whatsapp/charges" + Query(("from", Date(from)), ("to", Date(to)), ("format", "csv"))),
            cancellationToken).ConfigureAwait(false);
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw await RalratecApiException.FromResponseAsync(response, cancellationToken).ConfigureAwait(false);
            }

            // Type and name are fixed rather than taken from the response headers, and the whole
            // export is held in memory.
            return new RalratecFile(
                await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false),
                "text/csv",
                "whatsapp-charges.csv");
        }
    }

    /// <summary>WhatsApp Business Calling state for a number.</summary>
    public Task<WhatsAppNumberCalling> GetNumberCallingAsync(
        string numberId,
        CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppNumberCalling>(new RalratecRequest(
            HttpMethod.Get,
            "whatsapp/numbers/" + Esc(numberId, nameof(numberId)) + "/calling"), cancellationToken);

    /// <summary>Estimates whether a proactive call can be placed now.</summary>
    public Task<WhatsAppCallCheck> CheckCallPermissionAsync(
        string numberId,
        string to,
        CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppCallCheck>(new RalratecRequest(HttpMethod.Post, "whatsapp/call-permissions/check")
        {
            Content = Json(new { numberId = Required(numberId, nameof(numberId)), to = Required(to, nameof(to)) }),
        }, cancellationToken);

    /// <summary>Requests or refreshes proactive call permission.</summary>
    /// <example>
    /// <code>
    /// await client.WhatsApp.RequestCallPermissionAsync(
    ///     numberId,
    ///     to,
    ///     new WhatsAppCallPermissionRequest { Text = "May we call you about this request?" });
    /// </code>
    /// </example>
    public Task<WhatsAppCallPermissionResult> RequestCallPermissionAsync(
        string numberId,
        string to,
        WhatsAppCallPermissionRequest? options = null,
        CancellationToken cancellationToken = default)
    {
        // Text and Template are exclusive. Giving neither is allowed and sends only the base
        // fields.
        if (options?.Text is not null && options.Template is not null)
        {
            throw new ArgumentException("Give Text or Template, not both.", nameof(options));
        }

        Dictionary<string, object?> body = new()
        {
            ["numberId"] = Required(numberId, nameof(numberId)),
            ["to"] = Required(to, nameof(to)),
            ["text"] = options?.Text,
            ["template"] = options?.Template is null ? null : new
            {
                name = options.Template.Name,
                language = options.Template.Language,
                components = options.Template.Components,
            },
            ["optIn"] = options?.OptIn,
            ["endUserRef"] = options?.EndUserRef,
            ["clientRef"] = options?.ClientRef,
        };
        foreach (string key in body.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList())
        {
            body.Remove(key);
        }

        // Same key rule as StartSequenceAsync: a generated key is fresh on every call, so a
        // repeated call needs an explicit IdempotencyKey to share one.
        return TypedAsync<WhatsAppCallPermissionResult>(
            new RalratecRequest(HttpMethod.Post, "whatsapp/call-permissions")
            {
                Content = Json(body),
                IdempotencyKey = string.IsNullOrEmpty(options?.IdempotencyKey) ? Guid.NewGuid().ToString("N") : options.IdempotencyKey,
            }, cancellationToken);
    }

    /// <summary>Creates a draft Meta call-permission template with the required component.</summary>
    public Task<WhatsAppCallPermissionTemplate> CreateCallPermissionTemplateAsync(
        string numberId,
        WhatsAppTemplateInput template,
        CancellationToken cancellationToken = default)
    {
        // ToBody(false) is the same call CreateTemplateAsync uses. numberId is set afterwards, so
        // it replaces any numberId key the body already had.
        Dictionary<string, object?> body =
            (template ?? throw new ArgumentNullException(nameof(template))).ToBody(false);
        body["numberId"] = Required(numberId, nameof(numberId));
        return TypedAsync<WhatsAppCallPermissionTemplate>(
            new RalratecRequest(HttpMethod.Post, "whatsapp/call-permission-templates") { Content = Json(body) },
            cancellationToken);
    }

    /// <summary>Places an outbound WhatsApp Business call.</summary>
    /// <example>
    /// <code>
    /// WhatsAppCall call = await client.WhatsApp.StartCallAsync(
    ///     numberId,
    ///     to,
    ///     new WhatsAppCallOptions { AgentId = "support-agent", ClientRef = "case-123" });
    /// </code>
    /// </example>
    public Task<WhatsAppCall> StartCallAsync(
        string numberId,
        string to,
        WhatsAppCallOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        Dictionary<string, object?> body = new()
        {
            ["numberId"] = Required(numberId, nameof(numberId)),
            ["to"] = Required(to, nameof(to)),
            ["agentId"] = options?.AgentId,
            ["context"] = options?.Context,
            ["endUserRef"] = options?.EndUserRef,
            ["clientRef"] = options?.ClientRef,
        };
        foreach (string key in body.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList())
        {
            body.Remove(key);
        }

        // Same key rule: without an explicit IdempotencyKey, each call gets a fresh key and only
        // in-pipeline retries reuse it.
        return TypedAsync<WhatsAppCall>(
            new RalratecRequest(HttpMethod.Post, "whatsapp/calls")
            {
                Content = Json(body),
                IdempotencyKey = string.IsNullOrEmpty(options?.IdempotencyKey) ? Guid.NewGuid().ToString("N") : options.IdempotencyKey,
            }, cancellationToken);
    }

    /// <summary>Lists calls with cursor pagination.</summary>
    /// <example>
    /// <code>
    /// Page&lt;WhatsAppCall&gt; page = await client.WhatsApp.ListCallsAsync();
    /// foreach (WhatsAppCall call in page.Items)
    /// {
    ///     Console.WriteLine($"{call.Id}: {call.Status}");
    /// }
    /// </code>
    /// </example>
    public Task<Page<WhatsAppCall>> ListCallsAsync(
        WhatsAppCallQuery? query = null,
        CancellationToken cancellationToken = default) =>
        TypedAsync<Page<WhatsAppCall>>(
            new RalratecRequest(HttpMethod.Get, "whatsapp/calls" + Query(
                ("numberId", query?.NumberId),
                ("direction", query?.Direction),
                ("conversationId", query?.ConversationId),
                ("endUserRef", query?.EndUserRef),
                ("limit", query?.Limit?.ToString(CultureInfo.InvariantCulture)),
                ("cursor", query?.Cursor))),
            cancellationToken);

    /// <summary>Returns final call status and CDR metadata.</summary>
    public Task<WhatsAppCall> GetCallAsync(string callId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppCall>(new RalratecRequest(HttpMethod.Get, CallPath(callId)), cancellationToken);

    /// <summary>Returns diarized call text and extracted signals.</summary>
    public Task<WhatsAppCallTranscript> GetCallTranscriptAsync(
        string callId,
        CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppCallTranscript>(new RalratecRequest(HttpMethod.Get, CallPath(callId) + "/transcript"), cancellationToken);

    /// <summary>Ends an active call.</summary>
    public Task<WhatsAppCall> EndCallAsync(string callId, CancellationToken cancellationToken = default) =>
        TypedAsync<WhatsAppCall>(new RalratecRequest(HttpMethod.Post, CallPath(callId) + "/end"), cancellationToken);

    private static string CallPath(string callId) => "whatsapp/calls/" + Esc(callId, nameof(callId));

    private Task<WhatsAppSendResult> SendAsync(
        string numberId,
        WhatsAppRecipient recipient,
        Dictionary<string, object?> content,
        WhatsAppSendOptions? options,
        CancellationToken ct)
    {
        // Throws before the body is built unless exactly one of To and UserId is non-empty.
        ValidRecipient(recipient);
        // Copies the content keys and adds the common fields. The indexer assignments overwrite
        // any content key that has the same name as a common field.
        var body = new Dictionary<string, object?>(content)
        {
            ["numberId"] = Required(numberId, nameof(numberId)),
            ["to"] = recipient.To,
            ["userId"] = recipient.UserId,
            ["endUserRef"] = options?.EndUserRef,
            ["clientRef"] = options?.ClientRef,
            ["ttlSeconds"] = options?.TtlSeconds,
            ["optIn"] = options?.OptIn,
        };
        // Only nulls are removed, so the JSON carries just the fields that were given; empty
        // strings stay. Keys are collected with ToList first because removing entries while
        // enumerating the dictionary would throw.
        foreach (string key in body.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList())
        {
            body.Remove(key);
        }

        return TypedAsync<WhatsAppSendResult>(
            new RalratecRequest(HttpMethod.Post, "whatsapp/messages")
            {
                Content = Json(body),
                // A generated key rides every retry of this call — the whole
                // safety of a send that may have timed out rests on this line.
                IdempotencyKey = string.IsNullOrEmpty(options?.IdempotencyKey)
                    ? Guid.NewGuid().ToString("N")
                    : options.IdempotencyKey
            },
            ct);
    }

    /// <summary>
    /// Returns the recipient so it can be validated inline, as in Json(ValidRecipient(recipient)).
    /// </summary>
    private static WhatsAppRecipient ValidRecipient(WhatsAppRecipient recipient)
    {
        if (recipient is null)
        {
            throw new ArgumentNullException(nameof(recipient));
        }

        // Equal emptiness means both are set or neither is. To set with UserId empty passes; both
        // set, or both null or empty, throws.
        if (string.IsNullOrEmpty(recipient.To) == string.IsNullOrEmpty(recipient.UserId))
        {
            throw new ArgumentException("Set exactly one of To and UserId.", nameof(recipient));
        }

        return recipient;
    }

    private static string ConversationPath(string conversationId) =>
        "whatsapp/conversations/" + Esc(conversationId, nameof(conversationId));

    /// <summary>
    /// Sent in UTC with whole seconds: 10:30:15.900 at +02:00 becomes ...T08:30:15Z, and the
    /// fraction is dropped. Null omits the parameter through Query.
    /// </summary>
    private static string? Date(DateTimeOffset? value) =>
        value is null
            ? null
            : value.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the query string. It skips null and empty values, so with nothing set it returns an
    /// empty string and the path stays as it is. Only the values are escaped; the names are
    /// literals. For example (a, "1"), (b, null), (c, "x y") gives "?a=1&amp;c=x%20y".
    /// </summary>
    internal static string Query(params (string Name, string? Value)[] parts)
    {
        var builder = new StringBuilder();
        foreach ((string name, string? value) in parts)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // The first value that is kept gets '?', every later one '&', whatever position
                // the skipped parts had.
                builder.Append(builder.Length == 0 ? '?' : '&').Append(name).Append('=')
                    .Append(Uri.EscapeDataString(value));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Every body goes through the shared RalratecJson.Options and is sent as UTF-8
    /// application/json.
    /// </summary>
    private static HttpContent Json<T>(T value) => RalratecJson.Content(value);

    /// <summary>
    /// A non-success status throws RalratecApiException built from the response; a null body
    /// throws JsonException. See <see cref="RalratecJson.ReadAsync{T}"/>.
    /// </summary>
    private Task<T> TypedAsync<T>(RalratecRequest request, CancellationToken ct) =>
        RalratecJson.ReadAsync<T>(_client, request, ct);

    /// <summary>
    /// For endpoints whose success body carries nothing needed; the response is disposed unread.
    /// </summary>
    private async Task NoBodyAsync(RalratecRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await _client.SendAsync(request, ct).ConfigureAwait(false);
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw await RalratecApiException.FromResponseAsync(response, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Escapes the id so that a value such as "a/b" stays a single path segment, "a%2Fb", instead
    /// of changing the route.
    /// </summary>
    private static string Esc(string value, string name) =>
        Uri.EscapeDataString(Required(value, name));

    /// <summary>
    /// Null and empty both throw ArgumentException, not ArgumentNullException. Whitespace passes.
    /// </summary>
    private static string Required(string value, string name) =>
        string.IsNullOrEmpty(value)
            ? throw new ArgumentException(name + " is required.", name)
            : value;

    /// <summary>
    /// Envelope of list endpoints that return all of their items at once under Items, with no
    /// cursor.
    /// </summary>
    private sealed record ItemList<T>(IReadOnlyList<T> Items);
}
