/*
 * Immutable record of an upload's status, part layout, received parts and expiry.
 */
namespace Ralratec.Sdk.Models;

public sealed record AvatarUpload(
    string UploadId,
    string Status,
    int PartSize,
    int PartCount,
    long SizeBytes,
    IReadOnlyList<int> Received,
    string? AvatarId,
    DateTimeOffset? ExpiresAt);
