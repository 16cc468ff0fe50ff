/*
 * Exposes typed operations for calls, opt-outs and journeys on top of a shared IRalratecClient.
 * Each public method checks its arguments, builds a RalratecRequest from a relative path, an
 * optional query string and an optional JSON body, then hands it to TypedAsync, which sends it
 * through RalratecJson.ReadAsync on _client and reads the typed result. The recording download
 * instead sends directly, throws RalratecApiException on a non-success status, and streams the
 * body into the caller's stream. Ids placed in paths go through Esc, so a blank id throws before
 * anything is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk;

public sealed class RalratecCalls
{
    /// <summary>
    /// The only state, shared by every request this instance makes; the constructor rejects null so
    /// later calls never have to check it.
    /// </summary>
    private readonly IRalratecClient _client;

    internal RalratecCalls(IRalratecClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    public Task<RalratecCall> CreateAsync(
        RalratecCallRequest call,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        // These checks run before any request is built, so a missing AgentId, To or Consent fails
        // locally with ArgumentException rather than as an API error.
        if (call is null) throw new ArgumentNullException(nameof(call));
        if (string.IsNullOrWhiteSpace(call.AgentId))
            throw new ArgumentException("AgentId is required.", nameof(call));
        if (string.IsNullOrWhiteSpace(call.To))
            throw new ArgumentException("To is required.", nameof(call));
        if (call.Consent is null)
            throw new ArgumentException("Consent is required.", nameof(call));

        // A key is generated only when the argument is null, as a 32-hex-digit GUID with no
        // hyphens, and it is new on every invocation; a caller who retries by calling again must
        // pass the same key explicitly to reuse it. An empty string is not null and is sent as
        // given.
        return TypedAsync<RalratecCall>(
            new RalratecRequest(HttpMethod.Post, "calls")
            {
                Content = Json(call),
                IdempotencyKey = idempotencyKey ?? Guid.NewGuid().ToString("N")
            },
            cancellationToken);
    }

    public Task<RalratecCallsPage> ListAsync(
        string? status = null,
        string? endUserRef = null,
        string? agentId = null,
        string? to = null,
        int? limit = null,
        string? cursor = null,
        CancellationToken cancellationToken = default)
    {
        // Only non-null filters are added, in this fixed order, so an empty string still appears
        // as "status=". Example: status "queued" with limit 20 gives
        // "calls?status=queued&limit=20".
        var query = new List<string>();
        if (status is not null) query.Add("status=" + Uri.EscapeDataString(status));
        if (endUserRef is not null) query.Add("endUserRef=" + Uri.EscapeDataString(endUserRef));
        if (agentId is not null) query.Add("agentId=" + Uri.EscapeDataString(agentId));
        if (to is not null) query.Add("to=" + Uri.EscapeDataString(to));
        // Invariant culture keeps the number's formatting independent of the current thread
        // culture.
        if (limit is not null) query.Add("limit=" + limit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (cursor is not null) query.Add("cursor=" + Uri.EscapeDataString(cursor));
        return TypedAsync<RalratecCallsPage>(
            new RalratecRequest(
                HttpMethod.Get,
                "calls" + (query.Count > 0 ? "?" + string.Join("&", query) : "")),
            cancellationToken);
    }

    /// <summary>
    /// Esc throws for a null or blank id and percent-escapes the rest, so "a/b" becomes "a%2Fb" and
    /// stays one path segment.
    /// </summary>
    public Task<RalratecCall> GetAsync(string callId, CancellationToken cancellationToken = default) =>
        TypedAsync<RalratecCall>(new RalratecRequest(HttpMethod.Get, "calls/" + Esc(callId, nameof(callId))), cancellationToken);

    public Task<RalratecCallTranscript> GetTranscriptAsync(string callId, CancellationToken cancellationToken = default) =>
        TypedAsync<RalratecCallTranscript>(
            new RalratecRequest(HttpMethod.Get, "calls/" + Esc(callId, nameof(callId)) + "/transcript"),
            cancellationToken);

    public async Task CopyRecordingToAsync(
        string callId,
        Stream destination,
        CancellationToken cancellationToken = default)
    {
        // This check runs before the call id is validated, so a null destination is reported
        // first.
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        using var response = await _client.SendAsync(
            new RalratecRequest(HttpMethod.Get, "calls/" + Esc(callId, nameof(callId)) + "/recording"),
            cancellationToken).ConfigureAwait(false);
        // The stream is read only after a success status; on failure the response goes to the
        // exception factory instead.
        if (!response.IsSuccessStatusCode)
            throw await RalratecApiException.FromResponseAsync(response, cancellationToken).ConfigureAwait(false);
        // The body stream is disposed before the response because of reverse declaration order;
        // destination is neither disposed nor rewound, and bytes are written at its current
        // position.
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await body.CopyToAsync(destination, 81920, cancellationToken).ConfigureAwait(false);
    }

    public Task<RalratecCall> CancelAsync(string callId, CancellationToken cancellationToken = default) =>
        TypedAsync<RalratecCall>(new RalratecRequest(HttpMethod.Post, "calls/" + Esc(callId, nameof(callId)) + "/cancel"), cancellationToken);

    public Task<RalratecCall> EndAsync(string callId, CancellationToken cancellationToken = default) =>
        TypedAsync<RalratecCall>(new RalratecRequest(HttpMethod.Post, "calls/" + Esc(callId, nameof(callId)) + "/end"), cancellationToken);

    public async Task OptOutAsync(string to, CancellationToken cancellationToken = default)
    {
        // The reply is parsed as a JsonElement and discarded, so the task only signals success or
        // throws.
        await TypedAsync<JsonElement>(
            new RalratecRequest(HttpMethod.Post, "calls/opt-outs")
            {
                Content = Json(new { to = Req(to, nameof(to)) })
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveOptOutAsync(string to, string source, CancellationToken cancellationToken = default)
    {
        // The number is escaped into the path, while the required source travels in the body of
        // the DELETE.
        await TypedAsync<JsonElement>(
            new RalratecRequest(HttpMethod.Delete, "calls/opt-outs/" + Esc(to, nameof(to)))
            {
                Content = Json(new { source = Req(source, nameof(source)) })
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The server's list arrives wrapped in an object, and ItemList unwraps it to return only its
    /// Items.
    /// </summary>
    public async Task<IReadOnlyList<RalratecJourney>> ListJourneysAsync(CancellationToken cancellationToken = default) =>
        (await TypedAsync<ItemList<RalratecJourney>>(new RalratecRequest(HttpMethod.Get, "journeys"), cancellationToken).ConfigureAwait(false)).Items;

    public Task<RalratecJourney> GetJourneyAsync(string journeyId, CancellationToken cancellationToken = default) =>
        TypedAsync<RalratecJourney>(new RalratecRequest(HttpMethod.Get, "journeys/" + Esc(journeyId, nameof(journeyId))), cancellationToken);

    public Task<RalratecJourneyAddResult> AddToJourneyAsync(
        string journeyId,
        IReadOnlyList<RalratecJourneyPersonInput> people,
        DateTimeOffset? scheduledAt = null,
        CancellationToken cancellationToken = default)
    {
        // A null list, an empty list or more than 1,000 entries is rejected; the entries
        // themselves are not checked here.
        if (people is null || people.Count is < 1 or > 1000)
            throw new ArgumentException("Give 1 to 1,000 people.", nameof(people));
        // When scheduledAt is null, the property is left out of the body entirely instead of being
        // sent as null.
        object body = scheduledAt is { } at
            ? new { people, scheduledAt = RalratecWireTime.ToWire(at) }
            : new { people };
        return TypedAsync<RalratecJourneyAddResult>(
            new RalratecRequest(HttpMethod.Post, "journeys/" + Esc(journeyId, nameof(journeyId)) + "/people")
            {
                Content = Json(body)
            },
            cancellationToken);
    }

    public Task<RalratecJourneyPeoplePage> ListJourneyPeopleAsync(
        string journeyId,
        string? status = null,
        string? outcome = null,
        string? search = null,
        int? page = null,
        int? limit = null,
        CancellationToken cancellationToken = default)
    {
        // Built the same way as the call listing; page and limit are formatted with invariant
        // culture.
        var query = new List<string>();
        if (status is not null) query.Add("status=" + Uri.EscapeDataString(status));
        if (outcome is not null) query.Add("outcome=" + Uri.EscapeDataString(outcome));
        if (search is not null) query.Add("search=" + Uri.EscapeDataString(search));
        if (page is not null) query.Add("page=" + page.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (limit is not null) query.Add("limit=" + limit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return TypedAsync<RalratecJourneyPeoplePage>(
            new RalratecRequest(
                HttpMethod.Get,
                "journeys/" + Esc(journeyId, nameof(journeyId)) + "/people" + (query.Count > 0 ? "?" + string.Join("&", query) : "")),
            cancellationToken);
    }

    private static HttpContent Json<T>(T value) => RalratecJson.Content(value);

    private Task<T> TypedAsync<T>(RalratecRequest request, CancellationToken ct) =>
        RalratecJson.ReadAsync<T>(_client, request, ct);

    /// <summary>
    /// Returns the value unchanged, without trimming, when it contains any non-whitespace
    /// character.
    /// </summary>
    private static string Req(string? value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException(name + " is required.", name) : value;

    private static string Esc(string? value, string name) => Uri.EscapeDataString(Req(value, name));

    private sealed record ItemList<T>(IReadOnlyList<T> Items);
}
