namespace Ralratec.Sdk.Models;

/// <summary>
/// Request body for starting a resumable avatar upload.
/// </summary>
public sealed record CreateAvatarUploadRequest(
    string FileName,
    long Size,
    string? Name = null);
