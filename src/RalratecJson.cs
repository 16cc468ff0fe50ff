using System.Text.Json;

namespace Ralratec.Sdk;

/// <summary>The JSON settings every request body and response of the client goes through.</summary>
internal static class RalratecJson
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reads. Nulls are written; the callers
    /// that want them gone drop them before serializing.
    /// </summary>
    internal static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}
