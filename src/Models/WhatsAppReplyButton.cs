namespace Ralratec.Sdk.Models;

/// <summary>Quick-reply button offered on an outbound WhatsApp Business message.</summary>
public sealed record WhatsAppReplyButton(string Id, string Title);
