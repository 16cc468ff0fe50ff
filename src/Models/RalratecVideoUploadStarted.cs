/*
 * Immutable record pairing a video with its upload plan. The constructor sets both, and
 * Deconstruct returns them in that order.
 */
namespace Ralratec.Sdk.Models;

public sealed record RalratecVideoUploadStarted
{
    public RalratecVideoUploadStarted(
        RalratecVideo Video,
        RalratecUploadPlan Upload
    )
    {
        this.Video = Video;
        this.Upload = Upload;
    }

    public RalratecVideo Video { get; init; }

    public RalratecUploadPlan Upload { get; init; }

    public void Deconstruct(out RalratecVideo Video, out RalratecUploadPlan Upload)
    {
        Video = this.Video;
        Upload = this.Upload;
    }
}
