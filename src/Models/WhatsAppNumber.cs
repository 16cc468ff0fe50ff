namespace Ralratec.Sdk.Models;

/// <summary>A WhatsApp business number connected to the account.</summary>
public sealed record WhatsAppNumber(string Id, string Phone, string? Name, string Status);
