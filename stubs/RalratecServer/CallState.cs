// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RalratecServer;

/// <summary>The stand-in's phone calls, its do-not-call list and its journeys.</summary>
public sealed partial class Store
{
    private static readonly Regex E164 = new(@"^\+[1-9]\d{6,14}$");

    private Dictionary<string, Journey>? _journeys;

    public Dictionary<string, PhoneCall> Calls { get; } = new();

    /// <summary>The numbers on the do-not-call list, in E.164.</summary>
    public HashSet<string> OptOuts { get; } = new();

    /// <summary>
    /// Journeys are made in the platform, which the client cannot do, so the stand-in starts with
    /// the one its configuration names.
    /// </summary>
    public Dictionary<string, Journey> Journeys => _journeys ??= new[]
    {
        new Journey
        {
            Id = Config["Ralratec:Journey:Id"] ?? "jrn_local",
            Name = Config["Ralratec:Journey:Name"] ?? "Renewal reminders",
            AgentId = Config["Ralratec:Journey:AgentId"] ?? "agt_journey",
            AgentName = Config["Ralratec:Journey:AgentName"] ?? "Journey agent",
        },
    }.ToDictionary(j => j.Id);

    public static bool IsE164(string? number) => number is not null && E164.IsMatch(number);

    /// <summary>The call, moved on to the state it has reached by now.</summary>
    public PhoneCall CallOf(string id) => Wire.Of(Calls, id, "Call").Advance(this);

    public Journey JourneyOf(string id) => Wire.Of(Journeys, id, "Journey");

    /// <summary>Keeps the call and dials it when it is due.</summary>
    public PhoneCall Place(PhoneCall call)
    {
        Calls[call.Id] = call;
        return call.Advance(this);
    }
}

public sealed record CallAttempt(string CallId, DateTimeOffset At, DateTimeOffset? AnsweredAt, DateTimeOffset? EndedAt, int? SipCode, string? EndReason);

public sealed record CallOutcome(string Key, string Label);

public sealed record CallField(string Key, string Label, string Type, object? Value, string Evidence);

public sealed record CallResults(string Status, string? Reason, CallOutcome Outcome, List<CallField> Fields, string Summary, string Source, DateTimeOffset UpdatedAt);

/// <summary>
/// A call the stand-in was asked to place. Nothing dials: a due call counts as answered at once,
/// and it lasts until it is ended.
/// </summary>
public sealed class PhoneCall
{
    public required string Id { get; init; }
    public required string AgentId { get; init; }
    public required string To { get; init; }
    public JsonNode? EndUser { get; init; }
    public JsonNode? Context { get; init; }
    public JsonNode? Window { get; init; }
    public DateTimeOffset? ScheduledAt { get; init; }
    public int MaxAttempts { get; init; }
    public int? MaxDurationSeconds { get; init; }
    public string Status { get; private set; } = "scheduled";
    public string? Reason { get; private set; }
    public List<CallAttempt> Attempts { get; } = new();
    public List<Turn> Turns { get; } = new();
    public int? DurationSeconds { get; private set; }
    public CallResults? Results { get; private set; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; private set; }

    /// <summary>Dials a scheduled call whose time has come (or that has none).</summary>
    public PhoneCall Advance(Store store)
    {
        var now = DateTimeOffset.UtcNow;
        if (Status == "scheduled" && (ScheduledAt is null || ScheduledAt <= now))
        {
            Status = "in_progress";
            Attempts.Add(new CallAttempt(store.NewId("leg"), now, now, null, 200, null));
            var agent = store.Agents.GetValueOrDefault(AgentId);
            Turns.Add(new Turn("agent", agent?.Spec.Str("openingLine") ?? "Hello, this is " + (agent?.Name ?? AgentId) + ".", now));
        }

        return this;
    }

    /// <summary>Hangs up: the call lasted from its answer until now, at least a second and at most its limit.</summary>
    public void End()
    {
        var now = DateTimeOffset.UtcNow;
        var attempt = Attempts[^1];
        var seconds = Math.Min(MaxDurationSeconds ?? int.MaxValue, Math.Max(1, (int)Math.Ceiling((now - attempt.AnsweredAt!.Value).TotalSeconds)));
        Attempts[^1] = attempt with { EndedAt = now, EndReason = "ended_by_request" };
        (Status, DurationSeconds, FinishedAt) = ("completed", seconds, now);
        Turns.Add(new Turn("system", "The stand-in ended the call after " + seconds + " s.", now));
        var fields = new List<CallField> { new("durationSeconds", "Duration", "number", seconds, "Measured by the stand-in.") };
        fields.AddRange((Context as JsonObject ?? new JsonObject()).Select(c => new CallField(c.Key, c.Key, "text", c.Value?.ToString(), "From the call's context.")));
        Results = new CallResults("complete", null, new CallOutcome("reached", "Reached"), fields, "Spoke with " + To + " for " + seconds + " s.", "stand-in", now);
    }

    public void Cancel()
    {
        (Status, Reason, FinishedAt) = ("cancelled", "cancelled_by_request", DateTimeOffset.UtcNow);
    }

    public object View() => new
    {
        id = Id, status = Status, reason = Reason, agentId = AgentId, to = To, endUser = EndUser, context = Context,
        scheduledAt = ScheduledAt, window = Window, maxAttempts = MaxAttempts, attempts = Attempts,
        durationSeconds = DurationSeconds, hasRecording = DurationSeconds is not null, results = Results,
        // The stand-in's key is a test key, so every call it keeps is a test call.
        test = true, createdAt = CreatedAt, finishedAt = FinishedAt, replayed = false,
    };
}

/// <summary>A journey: an agent calling the people added to it.</summary>
public sealed class Journey
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string AgentId { get; init; }
    public required string AgentName { get; init; }
    public int MaxAttempts { get; init; } = 3;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public List<JourneyPerson> People { get; } = new();

    /// <summary>The journey; with its summary counted from its people's calls when asked.</summary>
    public object View(Store store, bool summary)
    {
        People.ForEach(p => p.Call.Advance(store));
        bool Reached(JourneyPerson p) => p.Call.Attempts.Any(a => a.AnsweredAt is not null);
        return new
        {
            id = Id, name = Name, description = "Calls the people added to it.", status = "active", agentId = AgentId,
            agentName = store.Agents.GetValueOrDefault(AgentId)?.Name ?? AgentName, timezone = "UTC",
            settings = new { callingStart = 9, callingEnd = 18, days = new[] { 1, 2, 3, 4, 5 }, maxAttempts = MaxAttempts },
            startsAt = (DateTimeOffset?)null, endsAt = (DateTimeOffset?)null, createdAt = CreatedAt,
            summary = !summary ? null : new
            {
                people = People.Count,
                called = People.Count(p => p.Call.Attempts.Count > 0),
                reached = People.Count(Reached),
                inProgress = People.Count(p => p.Call.Status == "in_progress"),
                notReached = People.Count(p => p.Call.Attempts.Count > 0 && !Reached(p)),
                // Someone who went on the do-not-call list after being added needs a person to look.
                needsReview = People.Count(p => store.OptOuts.Contains(p.Phone)),
                outcomes = People.Where(p => p.Call.Results is not null).GroupBy(p => p.Call.Results!.Outcome)
                    .Select(g => new { key = g.Key.Key, label = g.Key.Label, people = g.Count() }),
            },
        };
    }
}

/// <summary>A person in a journey; their status is that of the call placed for them.</summary>
public sealed class JourneyPerson
{
    public required string CustomerId { get; init; }
    public required string Name { get; init; }
    public required string Phone { get; init; }
    public string? Source { get; init; }
    public required PhoneCall Call { get; init; }
    public DateTimeOffset AddedAt { get; } = DateTimeOffset.UtcNow;

    public object View(Store store) => new
    {
        customerId = CustomerId, jobId = Call.Id, name = Name, phone = Phone, optedOut = store.OptOuts.Contains(Phone),
        status = Call.Status, outcome = Call.Results?.Outcome.Key, attempts = Call.Attempts.Count,
        nextCallAt = Call.Status == "scheduled" ? Call.ScheduledAt : null, note = (string?)null, addedAt = AddedAt, source = Source,
        lastCall = Call.Attempts.Count == 0 ? null : new { id = Call.Id, at = Call.Attempts[^1].At, reached = Call.Attempts[^1].AnsweredAt is not null },
        results = Call.Results,
        steps = new[] { new { action = "added", status = "done", detail = Source }, new { action = "call", status = Call.Status, detail = (string?)Call.Id } },
    };
}
