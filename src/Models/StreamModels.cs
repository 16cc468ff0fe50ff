using System.Text.Json;

namespace Ralratec.Sdk.Models;

/// <summary>A single server-sent event envelope from the streaming API.</summary>
public sealed record RalratecStreamEvent(string Event, string Data)
{
    /// <summary>
    /// Known values of Event. Match on these before calling GetData, because GetData reads Data as
    /// whatever T the caller picks, with no check against Event.
    /// </summary>
    public const string Progress = "progress";
    public const string Delta = "delta";
    public const string Done = "done";
    public const string Error = "error";

    /// <summary>Deserializes the raw JSON <see cref="Data"/> payload into the documented model.</summary>
    public T? GetData<T>() => JsonSerializer.Deserialize<T>(Data, RalratecJson.Options);
}

/// <summary><c>progress</c> — coarse phase of the current turn.</summary>
public sealed record StreamProgress(string Phase);

/// <summary><c>delta</c> — an incremental chunk of the agent reply while it is generating.</summary>
public sealed record StreamDelta(string Text);
