namespace Ralratec.Sdk.Models;

/// <summary>
/// Topic address for the session's viseme stream.
/// </summary>
public sealed record SessionVisemes(
    string Topic,
    string Quality);
