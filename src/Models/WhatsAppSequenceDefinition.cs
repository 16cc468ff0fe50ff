/*
 * Assembles the request body for a sequence definition: the definition's ToBody nests the start's
 * ToBody, each step's prebuilt Body, an anonymous grading object and expireHours into one
 * dictionary, dropping null-valued keys at each level so unset options are omitted rather than
 * sent as null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Ralratec.Sdk.Models;

public sealed record WhatsAppSequenceDefinition
{
    public WhatsAppSequenceStart Start { get; init; }
    public IReadOnlyList<WhatsAppSequenceStep> Steps { get; init; } = Array.Empty<WhatsAppSequenceStep>();
    public WhatsAppSequenceGrading Grading { get; init; }
    public int? ExpireHours { get; init; }

    internal object ToBody() => new Dictionary<string, object>
    {
        ["start"]       = Start?.ToBody() ?? new Dictionary<string, object> { ["template"] = null },
        ["steps"]       = Steps.Select(s => s.Body).ToArray(),
        ["grading"]     = Grading is null ? null : new { enabled = Grading.Enabled, passMark = Grading.PassMark, review = Grading.Review, resultText = Grading.ResultText },
        ["expireHours"] = ExpireHours,
    }.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value);
}

public sealed record WhatsAppSequenceStart(string TemplateName, string Language)
{
    public string TemplateName { get; init; } = TemplateName;
    public string Language { get; init; } = Language;
    public IReadOnlyList<string> Values { get; init; }
    public IReadOnlyDictionary<string, string> NamedValues { get; init; }
    public string HeaderMedia { get; init; }
    public string HeaderVideo { get; init; }
    public string StartButton { get; init; } = "Start";
    public string LaterButton { get; init; }
    public string LaterText { get; init; }

    internal object ToBody() => new Dictionary<string, object>
    {
        ["template"] = new Dictionary<string, object>
        {
            ["name"] = TemplateName,
            ["language"] = Language,
            ["values"] = NamedValues ?? (object)Values ?? Array.Empty<string>(),
            ["headerMedia"] = HeaderMedia,
            ["headerVideo"] = HeaderVideo,
        }.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value),
        ["startButton"] = StartButton,
        ["laterButton"] = LaterButton,
        ["laterText"]   = LaterText,
    }.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value);
}

/// <summary>
/// Defaults give grading enabled with review, passing at 60.
/// </summary>
public sealed record WhatsAppSequenceGrading(
    bool Enabled = true,
    int PassMark = 60,
    bool Review = true,
    string ResultText = null);

public sealed record WhatsAppSequenceOption(string Id, string Label, string Description = null);
/// <summary>
/// Branch serializes these as var, op, value and goto.
/// </summary>
public sealed record WhatsAppSequenceRule(string Var, string Op, object Value, string Goto);
