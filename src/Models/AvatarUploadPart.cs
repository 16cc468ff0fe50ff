namespace Ralratec.Sdk.Models;

/// <summary>
/// Acknowledgement of a single uploaded part.
/// </summary>
public sealed record AvatarUploadPart(
    int PartNumber,
    long Size,
    int Received,
    int PartCount);
