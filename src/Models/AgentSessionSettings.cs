namespace Ralratec.Sdk.Models;

/// <summary>
/// Per-session configuration.
/// </summary>
public sealed record AgentSessionSettings(
    int? MaxMinutes = null);
