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
        RalratecJson.ReadAsync<RalratecVideoUploadStarted>(
            _client,
            new RalratecRequest(HttpMethod.Post, "videos")
            {
                Content = RalratecJson.Content(upload ?? throw new ArgumentNullException(nameof(upload)))
            },
            cancellationToken);
}
