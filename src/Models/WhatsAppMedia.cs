namespace Ralratec.Sdk.Models;

/// <summary>Media file attached to an outbound media message.</summary>
public sealed record WhatsAppMedia(
    string MediaId,
    string Mime,
    string Filename,
    long Bytes);
