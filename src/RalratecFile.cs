/*
 * Bundles a file's raw bytes with its content type and file name.
 */
namespace Ralratec.Sdk;

public sealed record RalratecFile(
    byte[] Content,
    string ContentType,
    string FileName
);
