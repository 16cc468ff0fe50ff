using System.Diagnostics;

namespace Ralratec.Sdk;

/// <summary>Picks the correlation id a request carries, so the server's logs join the caller's trace.</summary>
internal static class RalratecCorrelation
{
    /// <summary>The current trace id, or null when no activity is running.</summary>
    internal static string? For(RalratecRequest request) => Activity.Current?.RootId;
}
