using System.Text;
using System.Text.Json;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk;

/// <summary>The video surface (<c>videos</c>): <c>client.Videos.CreateAsync(...)</c>.</summary>
public sealed class RalratecVideos
{
    private readonly IRalratecClient _client;

    internal RalratecVideos(IRalratecClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>
    /// Registers a video and returns it, still uploading, with the plan its bytes go up by.
    /// </summary>
    public Task<RalratecVideoUploadStarted> CreateAsync(
        RalratecVideoUpload upload,
        CancellationToken cancellationToken = default) =>
        TypedAsync<RalratecVideoUploadStarted>(
            new RalratecRequest(HttpMethod.Post, "videos")
            {
                Content = Json(upload ?? throw new ArgumentNullException(nameof(upload)))
            },
            cancellationToken);

    private static HttpContent Json<T>(T value) =>
        new StringContent(JsonSerializer.Serialize(value, RalratecJson.Options), Encoding.UTF8, "application/json");

    private async Task<T> TypedAsync<T>(RalratecRequest request, CancellationToken ct)
    {
        using var response = await _client.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw await RalratecApiException.FromResponseAsync(response, ct).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var value = await JsonSerializer.DeserializeAsync<T>(stream, RalratecJson.Options, ct).ConfigureAwait(false);
        return value ?? throw new JsonException("Ralratec returned an empty body.");
    }
}
