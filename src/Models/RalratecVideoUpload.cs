/*
 * Immutable record describing a video to upload. The constructor requires title, filename, MIME
 * type and byte size.
 */
namespace Ralratec.Sdk.Models;

public sealed record RalratecVideoUpload
{
    public RalratecVideoUpload(
        string Title,
        string Filename,
        string MimeType,
        long Bytes
    )
    {
        this.Title = Title;
        this.Filename = Filename;
        this.MimeType = MimeType;
        this.Bytes = Bytes;
    }

    public string Title { get; init; }

    public string Filename { get; init; }

    public string MimeType { get; init; }

    public long Bytes { get; init; }

    /// <summary>
    /// This and SharedWithSubOrgs stay null unless set with an object initializer.
    /// </summary>
    public string? Description { get; init; }

    public bool? SharedWithSubOrgs { get; init; }

    /// <summary>
    /// Unpacks only the four constructor values and leaves out the two optional ones.
    /// </summary>
    public void Deconstruct(out string Title, out string Filename, out string MimeType, out long Bytes)
    {
        Title = this.Title;
        Filename = this.Filename;
        MimeType = this.MimeType;
        Bytes = this.Bytes;
    }
}
