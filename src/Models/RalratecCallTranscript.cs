namespace Ralratec.Sdk.Models;

/// <summary>
/// Transcript payload for a call the agent made.
/// </summary>
public sealed record RalratecCallTranscript(
    string CallRequestId,
    string CallId,
    IReadOnlyList<RalratecCallTurn> Turns);
