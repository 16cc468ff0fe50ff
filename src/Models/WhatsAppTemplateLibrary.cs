using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Ralratec.Sdk.Models;

/// <summary>
/// Filters for the internal template library.
/// </summary>
public sealed record WhatsAppTemplateLibraryQuery
{
    /// <summary>
    /// Optional sender phone number identifier.
    /// </summary>
    public string? NumberId { get; init; }

    /// <summary>
    /// Optional template language tag.
    /// </summary>
    public string? Language { get; init; }

    /// <summary>
    /// Optional WhatsApp Official category facet.
    /// </summary>
    public string? Category { get; init; }

    /// <summary>
    /// Optional industry facet.
    /// </summary>
    public string? Industry { get; init; }

    /// <summary>
    /// Optional topic facet.
    /// </summary>
    public string? Topic { get; init; }

    /// <summary>
    /// Optional use-case facet.
    /// </summary>
    public string? Usecase { get; init; }

    /// <summary>
    /// Optional full-text search phrase.
    /// </summary>
    public string? Search { get; init; }

    /// <summary>
    /// Optional source filter. Supported values: ralratec, whatsapp.
    /// </summary>
    public string? Source { get; init; }
}

/// <summary>
/// Internal template library listing with optional facet metadata.
/// </summary>
public sealed record WhatsAppTemplateLibrary(
    [property: JsonPropertyName("items")]
    IReadOnlyList<WhatsAppLibraryTemplate> Items,
    [property: JsonPropertyName("facets")]
    WhatsAppLibraryFacets Facets
)
{
    /// <summary>
    /// Total unfiltered count when supplied by Ralratec.
    /// </summary>
    [JsonPropertyName("total")]
    public int? Total { get; init; }

    /// <summary>
    /// Per-source availability diagnostics.
    /// </summary>
    [JsonPropertyName("_sources")]
    public WhatsAppLibrarySourceStatus? Sources { get; init; }
}

/// <summary>
/// Per-source availability for the internal template library.
/// </summary>
public sealed record WhatsAppLibrarySourceStatus(
    [property: JsonPropertyName("ralratec")]
    string Ralratec,
    [property: JsonPropertyName("whatsapp")]
    string WhatsApp
);

/// <summary>
/// Faceted counts for one or more library fields.
/// </summary>
public sealed record WhatsAppLibraryFacets(
    [property: JsonPropertyName("categories")]
    IReadOnlyList<WhatsAppLibraryFacet> Categories,
    [property: JsonPropertyName("industries")]
    IReadOnlyList<WhatsAppLibraryFacet> Industries,
    [property: JsonPropertyName("topics")]
    IReadOnlyList<WhatsAppLibraryFacet> Topics
);

/// <summary>
/// One faceted count value.
/// </summary>
public sealed record WhatsAppLibraryFacet(
    [property: JsonPropertyName("id")]
    string Id,
    [property: JsonPropertyName("label")]
    string Label,
    [property: JsonPropertyName("count")]
    int Count
)
{
    /// <summary>
    /// Usecase counts nested under this facet.
    /// </summary>
    [JsonPropertyName("usecases")]
    public IReadOnlyList<WhatsAppLibraryFacet>? Usecases { get; init; }
}
