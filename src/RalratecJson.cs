using System.Net.Http.Headers;
using System.Text.Json;

namespace Ralratec.Sdk;

/// <summary>
/// The JSON settings every request body and response of the client goes through, and the two
/// steps the surface classes share: writing a body and reading a typed reply.
/// </summary>
internal static class RalratecJson
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reads. Nulls are written; the callers
    /// that want them gone drop them before serializing.
    /// </summary>
    internal static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Every body goes through <see cref="Options"/> and is sent as UTF-8 application/json.
    /// </summary>
    internal static HttpContent Content<T>(T value)
    {
        var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value, Options));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return content;
    }

    /// <summary>
    /// Sends <paramref name="request"/> through the client's pipeline. A non-success status throws
    /// RalratecApiException built from the response. A body that deserializes to null, such as the
    /// JSON literal null, throws JsonException rather than returning a null T. The response is
    /// disposed once the value is read.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(IRalratecClient client, RalratecRequest request, CancellationToken ct)
    {
        using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw await RalratecApiException.FromResponseAsync(response, ct).ConfigureAwait(false);
        }

        // Deserialized straight from the stream, so the body is never held as one string. A JSON
        // null throws only for reference types; for a struct such as JsonElement it comes back as
        // a Null element.
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var value = await JsonSerializer.DeserializeAsync<T>(stream, Options, ct).ConfigureAwait(false);
        return value ?? throw new JsonException("Ralratec returned an empty body.");
    }
}
