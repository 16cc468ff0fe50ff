/*
 * Immutable record giving an upload's mode, part size and part count. The constructor stores them
 * unchecked, and Deconstruct returns them in the same order.
 */
namespace Ralratec.Sdk.Models;

public sealed record RalratecUploadPlan
{
    public RalratecUploadPlan(
        string Mode,
        long PartSize,
        int Parts
    )
    {
        this.Mode = Mode;
        this.PartSize = PartSize;
        this.Parts = Parts;
    }

    public string Mode { get; init; }

    public long PartSize { get; init; }

    public int Parts { get; init; }

    public void Deconstruct(out string Mode, out long PartSize, out int Parts)
    {
        Mode = this.Mode;
        PartSize = this.PartSize;
        Parts = this.Parts;
    }
}
