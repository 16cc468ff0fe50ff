/*
 * Immutable record describing one part of an upload: its number, size, a method and URL string,
 * and when it expires. The constructor sets every property and Deconstruct hands them back in the
 * same order, so a part can be unpacked as a tuple.
 */
namespace Ralratec.Sdk.Models;

public sealed record RalratecUploadPart
{
    public RalratecUploadPart(
        int PartNumber,
        long Size,
        string Method,
        string Url,
        DateTimeOffset ExpiresAt
    )
    {
        this.PartNumber = PartNumber;
        this.Size = Size;
        this.Method = Method;
        this.Url = Url;
        this.ExpiresAt = ExpiresAt;
    }

    public int PartNumber { get; init; }

    public long Size { get; init; }

    public string Method { get; init; }

    public string Url { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }

    public void Deconstruct(out int PartNumber, out long Size, out string Method, out string Url, out DateTimeOffset ExpiresAt)
    {
        PartNumber = this.PartNumber;
        Size = this.Size;
        Method = this.Method;
        Url = this.Url;
        ExpiresAt = this.ExpiresAt;
    }
}
