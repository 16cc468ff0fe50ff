using System.Runtime.CompilerServices;

namespace Ralratec.Sdk;

/// <summary>
/// Client for the Ralratec Conversational API (<c>api/sdk/v1/</c>). The default instance binds to the parent
/// org the API key was issued for; use <see cref="WithSubOrg"/> / <see cref="ForParentOrg"/> for the rest.
/// </summary>
public interface IRalratecClient
{
    IRalratecClient WithSubOrg(string subOrgId);
    IRalratecClient ForParentOrg();

    Task<Models.WhoAmI> WhoAmIAsync(CancellationToken cancellationToken = default);

    Task<Models.SessionStarted> StartSessionAsync(Models.StartSessionRequest request, string? idempotencyKey = null, CancellationToken cancellationToken = default);
    Task<Models.SessionDetails> GetSessionAsync(string sessionId, string endUserRef, CancellationToken cancellationToken = default);
    Task<Models.SessionEndResult> EndSessionAsync(string sessionId, string endUserRef, CancellationToken cancellationToken = default);
    Task<Models.Scorecard> GetScorecardAsync(string sessionId, string endUserRef, CancellationToken cancellationToken = default);
    Task<Models.Placement> GetPlacementAsync(string key, CancellationToken cancellationToken = default);

    Task<Models.MessageResult> SendMessageAsync(string sessionId, string endUserRef, string text, CancellationToken cancellationToken = default);
    IAsyncEnumerable<Models.RalratecStreamEvent> StreamMessageAsync(string sessionId, string endUserRef, string text, CancellationToken cancellationToken = default);

    Task<Models.Page<Models.AgentSpec>> ListAgentsAsync(int? limit = null, string? cursor = null, string? status = null, string? query = null, CancellationToken cancellationToken = default);
    Task<Models.AgentSpec> CreateAgentAsync(Models.AgentSpecInput spec, CancellationToken cancellationToken = default);
    Task<Models.AgentSpec> GetAgentAsync(string agentId, CancellationToken cancellationToken = default);
    Task<Models.AgentSpec> UpdateAgentAsync(string agentId, Models.AgentSpecInput patch, CancellationToken cancellationToken = default);
    Task DeleteAgentAsync(string agentId, CancellationToken cancellationToken = default);
    Task<Models.PublishResult> PublishAgentAsync(string agentId, string? label = null, CancellationToken cancellationToken = default);
    Task<Models.SessionStarted> StartTestSessionAsync(string agentId, Models.TestSessionRequest request, CancellationToken cancellationToken = default);
    Task<Models.AgentSpec> SetAgentKnowledgeAsync(string agentId, IEnumerable<string> documentIds, CancellationToken cancellationToken = default);
    Task<Models.Page<Models.KnowledgeDocument>> ListDocumentsAsync(int? limit = null, string? cursor = null, CancellationToken cancellationToken = default);
    Task<Models.KnowledgeDocument> UploadDocumentAsync(Stream content, string fileName, string? contentType = null, CancellationToken cancellationToken = default);
    Task DeleteDocumentAsync(string documentId, CancellationToken cancellationToken = default);

    /// <summary>Platform cast catalog. <paramref name="source"/> filters the cast: <c>"heygen"</c>
    /// for HeyGen Interactive Avatars, or <c>"vasu"</c> for realtime lip-synced Vasu video avatars.</summary>
    Task<IReadOnlyList<Models.Avatar>> ListAvatarsAsync(string? source = null, CancellationToken cancellationToken = default);
    Task<Models.Avatar> GetAvatarAsync(string avatarId, CancellationToken cancellationToken = default);
    Task<Models.Avatar> UploadAvatarAsync(Stream content, string fileName, string? name = null, string? contentType = null, CancellationToken cancellationToken = default);
    Task<Models.Avatar> SetAvatarPreviewAsync(string avatarId, Stream image, string contentType, CancellationToken cancellationToken = default);
    Task DeleteAvatarAsync(string avatarId, CancellationToken cancellationToken = default);

    Task<Models.UsageReport> GetUsageAsync(Models.UsageQuery? query = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send an arbitrary <see cref="RalratecRequest"/> through the client's pipeline — auth, base URL,
    /// timeout, retry, and exception mapping — and return the raw <see cref="HttpResponseMessage"/>;
    /// the caller owns the response and must dispose it. Use it for response shapes the endpoint
    /// helpers don't model (binary bodies such as exports, or responses from a newer API version).
    /// Resource requests take a path relative to the API prefix, <c>api/sdk/v1/</c>.
    /// </summary>
    Task<HttpResponseMessage> SendAsync(RalratecRequest request, CancellationToken cancellationToken = default);

    /// <summary>Messaging platforms — WhatsApp — via the Twilio-style Messaging REST surface.
    /// <c>client.WhatsApp.SendTextAsync(...)</c>.</summary>
    RalratecWhatsApp WhatsApp => new(this);

    /// <summary>Video generation. <c>client.Videos.CreateAsync(...)</c>.</summary>
    RalratecVideos Videos => new(this);

    /// <summary>Outbound voice calls. <c>client.Calls.CreateAsync(...)</c> dials with the appearance
    /// (name + number) the Placement resolves; end it with <see cref="RalratecCalls.EndAsync"/>.</summary>
    RalratecCalls Calls => new(this);
}

/// <summary>
/// Handles only the event and data fields. Lines starting with a colon, id:, retry: or any other
/// field match no branch and are ignored.
/// </summary>
internal static class SseReader
{
    /// <summary>
    /// Streams <see cref="Models.RalratecStreamEvent"/>s from a <c>text/event-stream</c> body, closing
    /// <paramref name="stream"/> when the enumeration completes or is disposed. JSON bodies (the heygen
    /// <c>bargedIn</c> event and the ralratec <c>transcript</c>/<c>summary</c> events) stay raw so the caller
    /// decides how to deserialize them.
    /// </summary>
    public static async IAsyncEnumerable<Models.RalratecStreamEvent> ReadAsync(Stream stream, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Disposing the reader also disposes the stream, which is how the stream gets closed when
        // enumeration ends or the enumerator is disposed.
        using var reader = new StreamReader(stream);
        // ReadLineAsync here takes no token, so cancellation disposes the stream to break a
        // pending read. The registration is undone when the enumeration ends.
        await using var _ = ct.Register(static s => ((Stream)s!).Dispose(), stream);

        string? eventName = null;
        var data = new System.Text.StringBuilder();
        // Checked only between lines. A read already in flight is ended by the disposal registered
        // above.
        while (!ct.IsCancellationRequested)
        {
            string? line;
            // A read failure while not cancelled surfaces as RalratecStreamTransportException.
            // Once cancellation is requested, the exception from the disposed stream propagates
            // unwrapped.
            try { line = await reader.ReadLineAsync().ConfigureAwait(false); }
            catch (Exception error) when (!ct.IsCancellationRequested) { throw new RalratecStreamTransportException(error); }
            // End of body stops enumeration. Data buffered without a closing blank line is not
            // yielded.
            if (line is null) yield break;
            if (line.StartsWith("event:", StringComparison.Ordinal)) eventName = line[6..].Trim();
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                var value = line[5..];
                // Only one leading space is removed, so "data:  x" keeps " x".
                if (value.Length != 0 && value[0] == ' ') value = value[1..];
                // Consecutive data lines form one payload joined by newlines: "data: a" then
                // "data: b" yields "a\nb".
                if (data.Length != 0) data.Append('\n');
                data.Append(value);
            }
            else if (line.Length == 0)
            {
                // The done event ends the stream at its blank line, and its data is never yielded.
                if (eventName == Models.RalratecStreamEvent.Done) yield break;
                // A blank line with no buffered data dispatches nothing, so comment-only blocks
                // produce no event.
                if (data.Length != 0)
                {
                    // Events without an event: line are named "message".
                    yield return new Models.RalratecStreamEvent(eventName ?? "message", data.ToString());
                    data.Clear();
                }
                // A name applies to one event only and is reset even when nothing was dispatched.
                eventName = null;
            }
        }
    }
}
