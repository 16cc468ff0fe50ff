/*
 * Immutable record for a rendition's byte count and optional dimensions. Width and Height are
 * nullable, so either can be absent, and Deconstruct returns all three in constructor order.
 */
namespace Ralratec.Sdk.Models;

public sealed record RalratecVideoRendition
{
    public RalratecVideoRendition(
        long Bytes,
        int? Width,
        int? Height
    )
    {
        this.Bytes = Bytes;
        this.Width = Width;
        this.Height = Height;
    }

    public long Bytes { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    public void Deconstruct(out long Bytes, out int? Width, out int? Height)
    {
        Bytes = this.Bytes;
        Width = this.Width;
        Height = this.Height;
    }
}
