namespace Ralratec.Sdk.Models;

/// <summary>List-picker row (used inside a <see cref="WhatsAppListSection" />).</summary>
public sealed record WhatsAppListRow(string Id, string Title, string? Description = null);
