namespace Ralratec.Sdk.Models;

/// <summary>Filter + pagination for listing conversations.</summary>
public sealed record WhatsAppConversationQuery
{
    /// <summary>Filter by number id.</summary>
    public string? NumberId { get; init; }

    /// <summary>Filter by mode.</summary>
    public string? Mode { get; init; }

    /// <summary>Filter by end-user reference.</summary>
    public string? EndUserRef { get; init; }

    /// <summary>Page size.</summary>
    public int? Limit { get; init; }

    /// <summary>Opaque cursor from a previous page.</summary>
    public string? Cursor { get; init; }
}
