/*
 * Turns each API call into a RalratecRequest, builds an HttpRequestMessage from it with auth,
 * tenant, end-user, idempotency and correlation headers, and sends it through the HttpClient's
 * retry and signing pipeline, mapping timeouts, transport failures and non-2xx responses to
 * RalratecApiException. Typed endpoints finish in SendJsonAsync, which reads the body under its
 * own timeout, or in SendNoContentAsync; the streaming endpoint hands the raw response body to
 * SseReader. Clients from WithSubOrg and ForParentOrg share the same HttpClient and options and
 * differ only in the sub-org they send. A seekable avatar over the single-request limit goes
 * through a create, parts, complete sequence and is deleted again if any step after creation
 * fails.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Ralratec.Sdk.Http;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk;

/// <summary>
/// The Ralratec client. Non-2xx responses throw <see cref="RalratecApiException"/>;
/// nothing fails silently.
/// </summary>
public sealed class RalratecClient : IRalratecClient
{
    /// <summary>
    /// Resolved against the base URL in the constructor; request paths are relative to it, which is
    /// why BuildMessage strips a leading slash: under standard URI resolution "/whoami" would
    /// replace the whole path and drop this prefix.
    /// </summary>
    internal const string ApiPrefix = "api/sdk/v1/";
    /// <summary>
    /// Three-part assembly version, or "0" when the assembly carries no version.
    /// </summary>
    private static readonly string UserAgent =
        "ralratec-sdk-dotnet/" + (typeof(RalratecClient).Assembly.GetName().Version?.ToString(3) ?? "0");

    /// <summary>
    /// Shared by every client that WithSubOrg or ForParentOrg derives from this one, so they all
    /// reuse one connection pool and one pipeline.
    /// </summary>
    private readonly HttpClient _http;
    private readonly RalratecOptions _options;
    /// <summary>
    /// Absolute base plus ApiPrefix; every request URI is resolved against it.
    /// </summary>
    private readonly Uri _apiBase;
    /// <summary>
    /// Empty means no sub-org header is sent unless the request carries its own SubOrgId.
    /// </summary>
    private readonly string _subOrgId;

    /// <summary>
    /// Largest avatar that goes up as one request. Anything bigger travels in parts
    /// instead of buffering the whole file.
    /// </summary>
    public const long SingleAvatarUploadMaxBytes = 95 * 1024 * 1024;

    /// <summary>
    /// Builds a client over a configured <see cref="HttpClient"/>. The HttpClient supplies the signing
    /// and retry handlers — construct it with <see cref="Create"/> or via dependency injection rather
    /// than configuring it by hand.
    /// </summary>
    public RalratecClient(HttpClient httpClient, IOptions<RalratecOptions> options)
        : this(httpClient, (options ?? throw new ArgumentNullException(nameof(options))).Value, subOrgOverride: null)
    {
    }

    /// <summary>
    /// Both the public constructor and Create end here. Validate returns messages, and all of them
    /// are joined into one ArgumentException, so a caller sees every configuration problem at once.
    /// </summary>
    internal RalratecClient(HttpClient httpClient, RalratecOptions options, string? subOrgOverride)
    {
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _options = options ?? throw new ArgumentNullException(nameof(options));

        var invalid = options.Validate().ToList();
        if (invalid.Count > 0)
        {
            throw new ArgumentException(string.Join(" ", invalid), nameof(options));
        }

        var baseUrl = options.BaseUrl.EndsWith('/') ? options.BaseUrl : options.BaseUrl + "/";
        _apiBase = new Uri(new Uri(baseUrl, UriKind.Absolute), ApiPrefix);
        // Null falls back to the configured sub-org; an empty string is kept as it is, and
        // BuildMessage then sends no sub-org header.
        _subOrgId = subOrgOverride ?? options.SubOrgId;
    }

    /// <summary>
    /// Builds a client with a correctly configured internal <see cref="HttpClient"/>: request
    /// signing, retry, no client-wide timeout and a pooled connection. Prefer this over <c>new RalratecClient()</c>.
    /// </summary>
    /// <param name="options">API key, signing secret, base URL and the configured timeouts.</param>
    /// <param name="primaryHandler">
    /// Optional replacement for the default <see cref="SocketsHttpHandler"/>. When supplied you control
    /// connection pooling yourself; leave <c>null</c> in normal use.
    /// </param>
    public static RalratecClient Create(RalratecOptions options, HttpMessageHandler? primaryHandler = null)
    {
        // Checked first because the next lines read options.SigningSecret.
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        // Pipeline, outermost first: retry -> sign -> transport.
        // The default transport recycles pooled connections periodically so DNS changes land.
        var signing = new RalratecSigningHandler(options.SigningSecret) { InnerHandler = primaryHandler ?? new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) } };
        // Retry sits outside signing, so every attempt the retry handler sends passes through the
        // signing handler again.
        var pipeline = new RalratecRetryHandler(options) { InnerHandler = signing };

        // The returned client owns this HttpClient; pinned clients created from it share it.
        var http = new HttpClient(pipeline)
        {
            // Every request carries its own bounded timeout (options.Timeout / StreamTimeout and
            // per-request overrides), so never fail a long stream on a fixed client-wide deadline.
            Timeout = Timeout.InfiniteTimeSpan,
        };

        return new RalratecClient(http, options, subOrgOverride: null);
    }

    // ----- pinning (single transport, per-call tenant scope) ------------

    public IRalratecClient WithSubOrg(string subOrgId) =>
        new RalratecClient(_http, _options, subOrgId);

    /// <summary>
    /// Passing an empty string rather than null stops the constructor from falling back to
    /// options.SubOrgId, so requests go out with no sub-org header unless a request sets its own.
    /// </summary>
    public IRalratecClient ForParentOrg() => new RalratecClient(_http, _options, subOrgOverride: string.Empty);

    // ----- identity -----------------------------------------------------

    public Task<WhoAmI> WhoAmIAsync(CancellationToken cancellationToken = default) =>
        SendJsonAsync<WhoAmI>(new RalratecRequest(HttpMethod.Get, "whoami"), cancellationToken);

    // ----- sessions -----------------------------------------------------

    public Task<SessionStarted> StartSessionAsync(
        StartSessionRequest request, string? idempotencyKey = null, CancellationToken cancellationToken = default)
    {
        // The method is not async, so this exception and anything Validate throws reach the caller
        // directly, not through the returned task.
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        request.Validate();
        // Without a caller key a fresh 32-character hex key is generated per call: it stays the
        // same on every attempt of this call, but only a caller-supplied key makes two separate
        // calls count as one.
        return SendJsonAsync<SessionStarted>(new RalratecRequest(HttpMethod.Post, "sessions")
        {
            Content = Json(request),
            IdempotencyKey = string.IsNullOrEmpty(idempotencyKey) ? Guid.NewGuid().ToString("N") : idempotencyKey,
        }, cancellationToken);
    }

    /// <summary>
    /// Id escapes the session id and rejects null or empty; Required rejects a missing end-user ref
    /// before anything is sent.
    /// </summary>
    public Task<SessionDetails> GetSessionAsync(string sessionId, string endUserRef, CancellationToken cancellationToken = default) =>
        SendJsonAsync<SessionDetails>(new RalratecRequest(HttpMethod.Get, "sessions/" + Id(sessionId))
        {
            EndUserRef = Required(endUserRef, nameof(endUserRef)),
        }, cancellationToken);

    /// <summary>
    /// Ending a session always gets a new idempotency key, so each call is its own operation while
    /// its retry attempts carry the same key.
    /// </summary>
    public Task<SessionEndResult> EndSessionAsync(string sessionId, string endUserRef, CancellationToken cancellationToken = default) =>
        SendJsonAsync<SessionEndResult>(new RalratecRequest(HttpMethod.Post, "sessions/" + Id(sessionId) + "/end")
        {
            EndUserRef = Required(endUserRef, nameof(endUserRef)),
            IdempotencyKey = Guid.NewGuid().ToString("N"),
        }, cancellationToken);

    public Task<Scorecard> GetScorecardAsync(string sessionId, string endUserRef, CancellationToken cancellationToken = default) =>
        SendJsonAsync<Scorecard>(new RalratecRequest(HttpMethod.Get, "sessions/" + Id(sessionId) + "/scorecard")
        {
            EndUserRef = Required(endUserRef, nameof(endUserRef)),
        }, cancellationToken);

    /// <summary>
    /// The key is escaped as one path segment: "a/b" is sent as "a%2Fb".
    /// </summary>
    public Task<Placement> GetPlacementAsync(string key, CancellationToken cancellationToken = default) =>
        SendJsonAsync<Placement>(new RalratecRequest(HttpMethod.Get, "placements/" + Id(key)), cancellationToken);

    // ----- messages -----------------------------------------------------

    public Task<MessageResult> SendMessageAsync(
        string sessionId, string endUserRef, string text, CancellationToken cancellationToken = default) =>
        SendJsonAsync<MessageResult>(new RalratecRequest(HttpMethod.Post, "sessions/" + Id(sessionId) + "/messages")
        {
            EndUserRef = Required(endUserRef, nameof(endUserRef)),
            Content = Json(new SendMessageRequest(text)),
        }, cancellationToken);

    /// <summary>
    /// An async iterator: nothing in the body runs, including the Id and Required checks, until the
    /// caller starts enumerating.
    /// </summary>
    public async IAsyncEnumerable<RalratecStreamEvent> StreamMessageAsync(
        string sessionId, string endUserRef, string text, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var request = new RalratecRequest(HttpMethod.Post, "sessions/" + Id(sessionId) + "/messages/stream")
        {
            EndUserRef = Required(endUserRef, nameof(endUserRef)),
            Content = Json(new SendMessageRequest(text)),
            Accept = "text/event-stream",
        };

        // The event-stream Accept makes AttemptTimeout pick StreamTimeout, and SendAsync returns
        // once headers arrive, leaving the body open for reading.
        var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        try
        {
            // The error body is read and parsed into the exception; the finally block still
            // disposes the response.
            if (!response.IsSuccessStatusCode)
            {
                throw await RalratecApiException.FromResponseAsync(response, cancellationToken).ConfigureAwait(false);
            }

            // SseReader also disposes this stream when it finishes or is cancelled; the using
            // covers the path where enumeration ends early.
            using (var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            {
                await foreach (var evt in SseReader.ReadAsync(body, cancellationToken).ConfigureAwait(false))
                {
                    // Disposing the enumerator early, for example by breaking out of an await
                    // foreach, still runs the finally and releases the connection.
                    yield return evt;
                }
            }
        }
        finally
        {
            response.Dispose();
        }
    }

    // ----- agent studio -------------------------------------------------

    public Task<Page<AgentSpec>> ListAgentsAsync(
        int? limit = null, string? cursor = null, string? status = null, string? query = null,
        CancellationToken cancellationToken = default) =>
        SendJsonAsync<Page<AgentSpec>>(new RalratecRequest(HttpMethod.Get,
            "agents" + RalratecWhatsApp.Query(("status", status), ("q", query), ("limit", limit?.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("cursor", cursor))), cancellationToken);

    /// <summary>
    /// Null is rejected synchronously; other validation of the spec is left to the server, whose
    /// rejection comes back as RalratecApiException.
    /// </summary>
    public Task<AgentSpec> CreateAgentAsync(AgentSpecInput spec, CancellationToken cancellationToken = default)
    {
        if (spec is null)
        {
            throw new ArgumentNullException(nameof(spec));
        }

        return SendJsonAsync<AgentSpec>(new RalratecRequest(HttpMethod.Post, "agents")
        {
            Content = Json(spec),
        }, cancellationToken);
    }

    public Task<AgentSpec> GetAgentAsync(string agentId, CancellationToken cancellationToken = default) =>
        SendJsonAsync<AgentSpec>(new RalratecRequest(HttpMethod.Get, "agents/" + Id(agentId)), cancellationToken);

    /// <summary>
    /// Sent as PATCH, so the body is the partial update the server applies to the existing agent.
    /// </summary>
    public Task<AgentSpec> UpdateAgentAsync(string agentId, AgentSpecInput patch, CancellationToken cancellationToken = default)
    {
        if (patch is null)
        {
            throw new ArgumentNullException(nameof(patch));
        }

        return SendJsonAsync<AgentSpec>(new RalratecRequest(HttpMethod.Patch, "agents/" + Id(agentId))
        {
            Content = Json(patch),
        }, cancellationToken);
    }

    /// <summary>
    /// SendNoContentAsync checks only the status; any response body is ignored.
    /// </summary>
    public Task DeleteAgentAsync(string agentId, CancellationToken cancellationToken = default) =>
        SendNoContentAsync(new RalratecRequest(HttpMethod.Delete, "agents/" + Id(agentId)), cancellationToken);

    /// <summary>
    /// The label may be null; the publish body is sent either way.
    /// </summary>
    public Task<PublishResult> PublishAgentAsync(string agentId, string? label = null, CancellationToken cancellationToken = default) =>
        SendJsonAsync<PublishResult>(new RalratecRequest(HttpMethod.Post, "agents/" + Id(agentId) + "/publish")
        {
            Content = Json(new PublishRequest(label)),
        }, cancellationToken);

    public Task<SessionStarted> StartTestSessionAsync(
        string agentId, TestSessionRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        return SendJsonAsync<SessionStarted>(new RalratecRequest(HttpMethod.Post, "agents/" + Id(agentId) + "/test-session")
        {
            Content = Json(request),
        }, cancellationToken);
    }

    /// <summary>
    /// ToList enumerates the ids once, at call time, so a lazy sequence is not re-run by
    /// serialization or by later changes to its source.
    /// </summary>
    public Task<AgentSpec> SetAgentKnowledgeAsync(
        string agentId, IEnumerable<string> documentIds, CancellationToken cancellationToken = default)
    {
        if (documentIds is null)
        {
            throw new ArgumentNullException(nameof(documentIds));
        }

        // PUT carries the whole list of document ids for the agent.
        return SendJsonAsync<AgentSpec>(new RalratecRequest(HttpMethod.Put, "agents/" + Id(agentId) + "/knowledge")
        {
            Content = Json(new SetAgentKnowledgeRequest(documentIds.ToList())),
        }, cancellationToken);
    }

    // ----- knowledge documents -----------------------------------------

    public Task<Page<KnowledgeDocument>> ListDocumentsAsync(
        int? limit = null, string? cursor = null, CancellationToken cancellationToken = default) =>
        SendJsonAsync<Page<KnowledgeDocument>>(new RalratecRequest(HttpMethod.Get,
            "knowledge/documents" + RalratecWhatsApp.Query(("limit", limit?.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("cursor", cursor))), cancellationToken);

    /// <summary>
    /// Unlike the avatar upload, this sends one request whatever the stream's size.
    /// </summary>
    public Task<KnowledgeDocument> UploadDocumentAsync(
        Stream content, string fileName, string? contentType = null, CancellationToken cancellationToken = default)
    {
        if (content is null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        // Called only to validate; the returned name is not needed.
        Required(fileName, nameof(fileName));

        var filePart = new StreamContent(content);
        // An explicit contentType wins; otherwise the type comes from the file extension.
        filePart.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? GuessDocumentContentType(fileName));
        // The server receives the file under the form field "file" with the given file name.
        var form = new MultipartFormDataContent { { filePart, "file", fileName } };

        // The same generous ceiling as avatars applies.
        return SendJsonAsync<KnowledgeDocument>(new RalratecRequest(HttpMethod.Post, "knowledge/documents")
        {
            Content = form,
            Timeout = _options.UploadTimeout,
        }, cancellationToken);
    }

    public Task DeleteDocumentAsync(string documentId, CancellationToken cancellationToken = default) =>
        SendNoContentAsync(new RalratecRequest(HttpMethod.Delete, "knowledge/documents/" + Id(documentId)), cancellationToken);

    // ----- avatars ------------------------------------------------------

    private sealed record ItemList<T>(IReadOnlyList<T> Items);

    /// <summary>
    /// The avatar list arrives as an object with an Items array, and only the array is returned.
    /// </summary>
    public async Task<IReadOnlyList<Avatar>> ListAvatarsAsync(string? source = null, CancellationToken cancellationToken = default)
    {
        var page = await SendJsonAsync<ItemList<Avatar>>(
            new RalratecRequest(HttpMethod.Get, "avatars" + RalratecWhatsApp.Query(("source", source))), cancellationToken).ConfigureAwait(false);
        // A response without Items becomes an empty list instead of null.
        return page.Items ?? Array.Empty<Avatar>();
    }

    public Task<Avatar> GetAvatarAsync(string avatarId, CancellationToken cancellationToken = default) =>
        SendJsonAsync<Avatar>(new RalratecRequest(HttpMethod.Get, "avatars/" + Id(avatarId)), cancellationToken);

    /// <summary>
    /// Chooses between one multipart request and the parts sequence; only a seekable stream can
    /// take the parts route.
    /// </summary>
    public Task<Avatar> UploadAvatarAsync(
        Stream content, string fileName, string? name = null, string? contentType = null,
        CancellationToken cancellationToken = default)
    {
        if (content is null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        Required(fileName, nameof(fileName));

        // A stream that cannot report its length is sized by draining it, which
        // defeats what is being checked.
        if (content.CanSeek && content.Length - content.Position > SingleAvatarUploadMaxBytes)
        {
            // Example: a 100 MiB seekable stream at position 0 exceeds the 95 MiB limit and goes
            // in parts; a non-seekable stream of any size goes as a single request.
            return UploadAvatarInPartsAsync(content, fileName, name, cancellationToken);
        }

        // A 64 KiB copy buffer streams the file into the request instead of loading it into
        // memory.
        var filePart = new StreamContent(content, bufferSize: 64 * 1024); // don't buffer a large zip
        filePart.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? GuessModelContentType(fileName));
        var form = new MultipartFormDataContent();
        // The name field is added only when given, and ahead of the file part.
        if (!string.IsNullOrEmpty(name))
        {
            form.Add(new StringContent(name, Encoding.UTF8), "name");
        }

        form.Add(filePart, "file", fileName);

        return SendJsonAsync<Avatar>(new RalratecRequest(HttpMethod.Post, "avatars")
        {
            Content = form,
            Timeout = _options.UploadTimeout,
        }, cancellationToken);
    }

    /// <summary>
    /// Sends an avatar too large for one request as a series of parts sized by the
    /// server, then completes the upload and returns the resulting avatar.
    /// </summary>
    private async Task<Avatar> UploadAvatarInPartsAsync(
        Stream content, string fileName, string? name, CancellationToken ct)
    {
        // Measured from the current position, so bytes before it are neither counted nor sent.
        var size = content.Length - content.Position;

        // The server answers with the upload id, the part size and the number of parts to send.
        var upload = await SendJsonAsync<AvatarUpload>(
            new RalratecRequest(HttpMethod.Post, "avatars/uploads")
            {
                Content = Json(new CreateAvatarUploadRequest(fileName, size, string.IsNullOrEmpty(name) ? null : name)),
            }, ct).ConfigureAwait(false);

        // The upload id is escaped like any other id before being used as a path segment.
        var path = "avatars/uploads/" + Id(upload.UploadId);

        // Creation sits outside the try, so a failed create has nothing to delete; every failure
        // after it triggers the delete below.
        try
        {
            // One buffer is reused for all parts; each part's request is awaited before the buffer
            // is refilled.
            var buffer = new byte[upload.PartSize];
            // Parts are numbered from 1 in the URL. Example: 200 MiB with a 64 MiB part size and 4
            // parts gives lengths of 64, 64, 64 and 8 MiB.
            for (var part = 1; part <= upload.PartCount; part++)
            {
                // Only the last part is shorter than the declared size.
                var length = (int)Math.Min(upload.PartSize, size - ((long)(part - 1) * upload.PartSize));

                // A read may return less than asked, and sending that as a full
                // part would have it stitched to the next one on the far side.
                var filled = 0;
                // Loops until the part is full, because one ReadAsync may return fewer bytes than
                // asked.
                while (filled < length)
                {
                    var read = await content.ReadAsync(buffer, filled, length - filled, ct).ConfigureAwait(false);
                    if (read == 0)
                    {
                        // Raised when the stream holds fewer bytes than the size measured at the
                        // start.
                        throw new EndOfStreamException("The avatar stream ended before its declared length.");
                    }

                    filled += read;
                }

                // Wraps only the first length bytes, so the shorter last part does not send stale
                // bytes left from the previous part.
                var body = new ByteArrayContent(buffer, 0, length);
                body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // The part's response is deserialized to check it is readable, then discarded.
                await SendJsonAsync<AvatarUploadPart>(
                    new RalratecRequest(HttpMethod.Put, path + "/parts/" + part)
                    {
                        Content = body,
                        Timeout = _options.UploadTimeout,
                    }, ct).ConfigureAwait(false);
            }

            // The key is derived from the upload id, so a repeated complete request for the same
            // upload carries the same key.
            return await SendJsonAsync<Avatar>(
                new RalratecRequest(HttpMethod.Post, path + "/complete")
                {
                    IdempotencyKey = "avatar-upload-" + upload.UploadId,
                }, ct).ConfigureAwait(false);
        }
        catch
        {
            // A failed upload is discarded rather than left behind.
            // Best-effort: the error that matters is the one that stopped it.
            try
            {
                // CancellationToken.None lets the delete go out even when the caller's token was
                // what stopped the upload; any failure of the delete is swallowed.
                await SendNoContentAsync(new RalratecRequest(HttpMethod.Delete, path), CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            // The original exception is rethrown with its stack, not the delete's error.
            throw;
        }
    }

    /// <summary>
    /// Content type is checked before any request is built, so a wrong type never reaches the
    /// server.
    /// </summary>
    public Task<Avatar> SetAvatarPreviewAsync(
        string avatarId, Stream image, string contentType, CancellationToken cancellationToken = default)
    {
        if (image is null)
        {
            throw new ArgumentNullException(nameof(image));
        }

        if (!IsPreviewContentType(contentType))
        {
            throw new ArgumentException("The preview must be image/png or image/webp.", nameof(contentType));
        }

        var body = new StreamContent(image, bufferSize: 64 * 1024);
        // Sent lower-cased, so "IMAGE/PNG" passes the check and goes out as "image/png".
        body.Headers.ContentType = new MediaTypeHeaderValue(contentType.ToLowerInvariant());

        return SendJsonAsync<Avatar>(new RalratecRequest(HttpMethod.Put, "avatars/" + Id(avatarId) + "/preview")
        {
            Content = body,
            Timeout = _options.UploadTimeout,
        }, cancellationToken);
    }

    public Task DeleteAvatarAsync(string avatarId, CancellationToken cancellationToken = default) =>
        SendNoContentAsync(new RalratecRequest(HttpMethod.Delete, "avatars/" + Id(avatarId)), cancellationToken);

    /// <summary>A preview must be a PNG or WebP still.</summary>
    public static bool IsPreviewContentType(string? contentType) =>
        string.Equals(contentType, "image/png", StringComparison.OrdinalIgnoreCase)
        || string.Equals(contentType, "image/webp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The extension is compared lower-cased: "Guide.MD" gives text/markdown, and a name with no or
    /// an unknown extension gives application/octet-stream.
    /// </summary>
    internal static string GuessDocumentContentType(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".md" or ".markdown" => "text/markdown",
            ".txt" => "text/plain",
            _ => "application/octet-stream",
        };

    /// <summary>
    /// Only .zip and .glb endings are recognized, case-insensitively; any other name gives
    /// application/octet-stream.
    /// </summary>
    private static string GuessModelContentType(string fileName) =>
        fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            ? "application/zip"
            : fileName.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)
                ? "model/gltf-binary"
                : "application/octet-stream";

    // ----- usage --------------------------------------------------------

    public Task<UsageReport> GetUsageAsync(UsageQuery? query = null, CancellationToken cancellationToken = default) =>
        SendJsonAsync<UsageReport>(new RalratecRequest(HttpMethod.Get,
            "usage" + RalratecWhatsApp.Query(
                ("from", query?.From?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                ("to", query?.To?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                ("groupBy", query?.GroupBy))), cancellationToken);

    // ----- composition --------------------------------------------------

    public async Task<HttpResponseMessage> SendAsync(RalratecRequest request, CancellationToken cancellationToken = default)
    {
        // Thrown synchronously, before any async work starts.
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // BuildMessage takes the request's Content into the message, so disposing the message
        // disposes that content.
        var message = BuildMessage(request);
        // Per-attempt bounds read by the retry pipeline. The per-attempt timeout covers the time
        // to receive the response headers; the total timeout spans every attempt. The response body
        // is NOT bounded here.
        message.Options.Set(RalratecRetryHandler.AttemptTimeoutOption, AttemptTimeout(request));
        // The same total bound goes on every request regardless of its per-attempt timeout.
        message.Options.Set(RalratecRetryHandler.TotalTimeoutOption, _options.TotalTimeout);

        try
        {
            // Returns as soon as headers arrive; the caller owns the response and its body stream.
            return await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation not caused by the caller's token counts as a timeout; a message that
            // already starts with "Ralratec" passes through, and any other text is replaced with a
            // generic one.
            message.Dispose();
            throw new RalratecApiException(
                0,
                RalratecApiException.TimeoutCode,
                ex.Message.StartsWith("Ralratec", StringComparison.Ordinal) ? ex.Message : "Ralratec did not respond in time.",
                inner: ex);
        }
        catch (HttpRequestException ex)
        {
            // A transport failure with no response becomes status 0 with the network-error code.
            // Cancellation by the caller's own token is not caught and propagates unchanged.
            message.Dispose();
            throw new RalratecApiException(0, RalratecApiException.NetworkErrorCode, "Ralratec could not be reached: " + ex.Message, inner: ex);
        }
    }

    /// <summary>
    /// A per-request Timeout wins; otherwise an event-stream Accept, matched case-insensitively,
    /// selects StreamTimeout and everything else uses Timeout.
    /// </summary>
    private TimeSpan AttemptTimeout(RalratecRequest request) =>
        request.Timeout
        ?? (string.Equals(request.Accept, "text/event-stream", StringComparison.OrdinalIgnoreCase)
            ? _options.StreamTimeout
            : _options.Timeout);

    private HttpRequestMessage BuildMessage(RalratecRequest request)
    {
        // Stripping leading slashes keeps the path relative so it lands under ApiPrefix.
        var path = request.Path.TrimStart('/');
        var message = new HttpRequestMessage(request.Method, new Uri(_apiBase, path))
        {
            Content = request.Content,
        };

        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ApiKey);
        // A null signing secret is passed on as an empty string.
        message.Options.Set(RalratecSigningHandler.SecretOption, _options.SigningSecret ?? string.Empty);
        message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        // JSON is the default Accept; only a request that sets Accept changes it.
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(request.Accept ?? "application/json"));

        // A request's SubOrgId overrides the client's; an empty one on the request suppresses the
        // header even on a client pinned to a sub-org.
        var subOrg = request.SubOrgId ?? _subOrgId;
        if (!string.IsNullOrEmpty(subOrg))
        {
            message.Headers.TryAddWithoutValidation("X-Ralratec-Sub-Org", subOrg);
        }

        if (!string.IsNullOrEmpty(request.EndUserRef))
        {
            message.Headers.TryAddWithoutValidation("X-Ralratec-End-User", request.EndUserRef);
        }

        if (!string.IsNullOrEmpty(request.IdempotencyKey))
        {
            message.Headers.TryAddWithoutValidation("Idempotency-Key", request.IdempotencyKey);
        }

        // The header is added only when a correlation id is available for this request.
        var correlation = RalratecCorrelation.For(request);
        if (correlation is not null)
        {
            message.Headers.TryAddWithoutValidation("x-correlation-id", correlation);
        }

        return message;
    }

    // ----- helpers ------------------------------------------------------

    private async Task<T> SendJsonAsync<T>(RalratecRequest request, CancellationToken ct)
    {
        // Disposing the response also releases the connection after the body has been read.
        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await RalratecApiException.FromResponseAsync(response, ct).ConfigureAwait(false);
        }

        // The body is bounded by its own timeout, separate from the per-attempt response timeout.
        var bodyTimeout = request.Timeout ?? _options.Timeout;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (bodyTimeout != Timeout.InfiniteTimeSpan)
        {
            cts.CancelAfter(bodyTimeout);
        }

        try
        {
            using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            // A body of literal JSON null deserializes to null and is reported as EMPTY_RESPONSE
            // with the response's real status.
            var value = await JsonSerializer.DeserializeAsync<T>(stream, RalratecJson.Options, cts.Token).ConfigureAwait(false);
            if (value is null)
            {
                throw new RalratecApiException((int)response.StatusCode, "EMPTY_RESPONSE", "Ralratec returned an empty body.");
            }

            return value;
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Only cancellation not requested by the caller is a body timeout; the caller's own
            // cancellation propagates unchanged, and the exception above passes through neither
            // catch.
            throw new RalratecApiException(0, RalratecApiException.TimeoutCode, "Timed out reading the Ralratec response.", inner: ex);
        }
        catch (JsonException ex)
        {
            // Keeps the success status code so a caller can tell an unreadable 200 from a
            // transport failure.
            throw new RalratecApiException(
                (int)response.StatusCode,
                "INVALID_RESPONSE",
                "Ralratec returned a body this SDK could not read: " + ex.Message,
                inner: ex);
        }
    }

    /// <summary>
    /// Used where nothing is returned; on success the body is never read.
    /// </summary>
    private async Task SendNoContentAsync(RalratecRequest request, CancellationToken ct)
    {
        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await RalratecApiException.FromResponseAsync(response, ct).ConfigureAwait(false);
        }
    }

    private static HttpContent Json<T>(T value) => RalratecJson.Content(value);

    /// <summary>
    /// Rejects null or empty before escaping, reporting the parameter as "id"; "a b" is sent as
    /// "a%20b".
    /// </summary>
    private static string Id(string id) => Uri.EscapeDataString(Required(id, nameof(id)));

    /// <summary>
    /// Null and empty fail, but whitespace-only values pass; returning the value lets callers check
    /// and use it in one expression.
    /// </summary>
    private static string Required(string value, string name)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException(name + " is required.", name);
        }

        return value;
    }
}
