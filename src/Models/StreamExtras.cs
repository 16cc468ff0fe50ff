namespace Ralratec.Sdk.Models;

/// <summary>
/// Terminal event of a stream that failed (<c>event: error</c>).
/// </summary>
/// <param name="Error">Description of what went wrong.</param>
/// <param name="Code">Machine-readable category of the error, if any.</param>
public sealed record StreamError(
    string Error,
    string? Code);

/// <summary>
/// Terminal event of a stream that completed (<c>event: done</c>).
/// </summary>
/// <param name="MessageId">Id of the message the stream belongs to.</param>
/// <param name="Text">The complete text delivered by the stream.</param>
/// <param name="SessionEnded">Whether the session ended with this event.</param>
public sealed record StreamDone(
    string MessageId,
    string Text,
    bool SessionEnded);
