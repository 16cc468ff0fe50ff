using System.Text.Json;

namespace Ralratec.Sdk.Models;

/// <summary>A step belonging to a sequence (see <see cref="WhatsAppSequence"/>) — a welcome flow: greeting
/// message → choose a pill (branching) → capture name/email → assessment answers / video → end.
/// Build with the static factories; the wire format is the engine's <c>steps</c> array (camelCase keys).</summary>
public sealed class WhatsAppSequenceStep
{
    /// <summary>
    /// Null-valued entries are dropped here, so optional arguments left unset (correct, points,
    /// save, button, caption, closing text, else) are left out of the step JSON rather than written
    /// as null. Every value that stays is non-null.
    /// </summary>
    private WhatsAppSequenceStep(Dictionary<string, object?> body) =>
        Body = body.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!);

    /// <summary>
    /// Values are strings, numbers, string lists or arrays of anonymous objects. System.Text.Json
    /// writes object-typed values by their runtime type, so those anonymous members (id, label,
    /// var, op, value, goto) go out under their lowercase names.
    /// </summary>
    internal Dictionary<string, object> Body { get; }

    /// <summary>Send a message.</summary>
    public static WhatsAppSequenceStep Message(string id, string text) =>
        new(new() { ["id"] = id, ["type"] = "say", ["text"] = text });

    /// <summary>Ask the viewer to choose — a pill option (optionally multiple correct / scored).</summary>
    public static WhatsAppSequenceStep Choice(string id, string text, IReadOnlyList<WhatsAppSequenceOption> options,
        IReadOnlyList<string>? correct = null, double? points = null, string? saveAs = null, string? listButton = null) =>
        new(new()
        {
            ["id"] = id, ["type"] = "ask_choice", ["text"] = text,
            ["options"] = options.Select(o => o.Description is null
                ? (object)new { id = o.Id, label = o.Label }
                : new { id = o.Id, label = o.Label, description = o.Description }).ToArray(),
            ["correct"] = correct, ["points"] = points, ["save"] = saveAs, ["button"] = listButton,
        });

    /// <summary>Ask for free text (validated by <paramref name="kind"/>: text | name | email | phone | number), stored as <c>$saveAs</c>.</summary>
    public static WhatsAppSequenceStep Text(string id, string text, string saveAs, string kind = "text") =>
        new(new() { ["id"] = id, ["type"] = "ask_text", ["text"] = text, ["save"] = saveAs, ["kind"] = kind });

    /// <summary>Jump to a step based on a variable. Rules are evaluated in order.</summary>
    public static WhatsAppSequenceStep Branch(string id, IReadOnlyList<WhatsAppSequenceRule> rules, string? otherwise = null) =>
        new(new()
        {
            ["id"] = id, ["type"] = "branch",
            ["rules"] = rules.Select(r => new { var = r.Var, op = r.Op, value = r.Value, @goto = r.Goto }).ToArray(),
            ["else"] = otherwise,
        });

    /// <summary>Send a hosted video, with an optional caption.</summary>
    public static WhatsAppSequenceStep Video(string id, string videoId, string? caption = null) =>
        new(new() { ["id"] = id, ["type"] = "video", ["videoId"] = videoId, ["caption"] = caption });

    /// <summary>End the sequence; <paramref name="text"/> is an optional closing message.</summary>
    public static WhatsAppSequenceStep End(string id, string? text = null) =>
        new(new() { ["id"] = id, ["type"] = "end", ["text"] = text });
}

/// <summary>
/// A scripted, branching conversation built in the dashboard and run by the Ralratec engine: its design
/// (<see cref="Name"/>/<see cref="Description"/>/the authored <see cref="Definition"/> + version/counters).
/// The authored steps are exposed READ-ONLY as <see cref="Definition"/>.
/// </summary>
public sealed record WhatsAppSequence
{
    /// <summary>
    /// This hand-written constructor and the Deconstruct below take the same eight values in the
    /// same order, so the type can be built and taken apart like a positional record. Definition,
    /// Runs, Completed and AverageScore are init-only extras outside both, and they stay null
    /// unless set.
    /// </summary>
    public WhatsAppSequence(
        string Id, string Name, string? Description, int? PublishedVersion, JsonElement Draft, bool Archived,
        DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt) =>
        (this.Id, this.Name, this.Description, this.PublishedVersion, this.Draft, this.Archived, this.CreatedAt, this.UpdatedAt) =
            (Id, Name, Description, PublishedVersion, Draft, Archived, CreatedAt, UpdatedAt);

    public string Id { get; init; }
    public string Name { get; init; }
    public string? Description { get; init; }
    public int? PublishedVersion { get; init; }

    /// <summary>The sequence's authored draft, served RAW (schemaless; the shape is owned by the engine).</summary>
    public JsonElement Draft { get; init; }
    /// <summary>Whether the sequence is archived.</summary>
    public bool Archived { get; init; }
    /// <summary>When the sequence was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>When the sequence was last updated.</summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>The sequence's authored definition — the steps
    /// (<c>"say"</c> | <c>"ask_choice"</c> | <c>"ask_text"</c> | <c>"video"</c> | <c>"branch"</c> | <c>"wait"</c> | <c>"end"</c>)
    /// — served RAW (schemaless; shape owned by the engine). <c>null</c> if not returned.</summary>
    public JsonElement? Definition { get; init; }
    /// <summary>Total runs (sessions that reached this sequence). Null if not returned.</summary>
    public int? Runs { get; init; }
    /// <summary>Runs that finished. Null if not returned.</summary>
    public int? Completed { get; init; }
    /// <summary>Average quiz score as an integer percent, or <c>null</c> with no scored answers.</summary>
    public int? AverageScore { get; init; }

    /// <summary>
    /// Keep this parameter list in step with the constructor. Adding, removing or reordering a
    /// value changes every positional deconstruction of this type.
    /// </summary>
    public void Deconstruct(
        out string Id, out string Name, out string? Description, out int? PublishedVersion, out JsonElement Draft, out bool Archived,
        out DateTimeOffset CreatedAt, out DateTimeOffset UpdatedAt) =>
        (Id, Name, Description, PublishedVersion, Draft, Archived, CreatedAt, UpdatedAt) =
            (this.Id, this.Name, this.Description, this.PublishedVersion, this.Draft, this.Archived, this.CreatedAt, this.UpdatedAt);
}

/// <summary>One answer given inside a sequence — a quiz <c>ask_choice</c> (carrying
/// <see cref="Correct"/>/<see cref="Points"/>) or an <c>ask_text</c> capture (e.g. a name).</summary>
public sealed record WhatsAppSequenceAnswer(
    string StepId, string Question, string? OptionId, string? Value, bool? Correct, double? Points, DateTimeOffset At);
