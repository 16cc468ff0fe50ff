// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
using System.Text.Json.Nodes;

namespace RalratecServer;

/// <summary>Outbound phone calls, the do-not-call list and call journeys.</summary>
public static class CallRoutes
{
    private const int DefaultMaxAttempts = 3;

    public static void MapCallRoutes(this RouteGroupBuilder api)
    {
        api.MapPost("calls", async (Store store, HttpRequest request) =>
        {
            var body = await request.BodyAsync();
            var issues = new Issues();
            var agentId = issues.Require(body.Str("agentId"), "agentId");
            if (agentId.Length > 0 && !store.Agents.ContainsKey(agentId))
            {
                issues.Add("agentId", "Agent " + agentId + " does not exist.");
            }

            var to = body.Str("to");
            if (!Store.IsE164(to))
            {
                issues.Add("to", "to must be a number in E.164, such as +15555550100.");
            }

            issues.Require(body["consent"].Str("basis"), "consent.basis");
            issues.Require(body["consent"].Str("source"), "consent.source");
            issues.ThrowIfAny();
            if (store.OptOuts.Contains(to!))
            {
                throw new ApiError(409, "OPTED_OUT", to + " is on the do-not-call list.");
            }

            var call = store.Place(new PhoneCall
            {
                Id = store.NewId("call"), AgentId = agentId, To = to!, EndUser = body["endUser"].Copy(), Context = body["context"].Copy(),
                Window = body["window"].Copy(), ScheduledAt = Wire.When(body.Str("scheduledAt")),
                MaxAttempts = (int)(body.Long("maxAttempts") ?? DefaultMaxAttempts), MaxDurationSeconds = (int?)body.Long("maxDurationSeconds"),
            });
            return Results.Created("calls/" + call.Id, call.View());
        });

        api.MapGet("calls", (Store store, string? status, string? endUserRef, string? agentId, string? to, int? limit, string? cursor) =>
            Wire.PageResult(store.Calls.Values.Select(c => c.Advance(store))
                .Where(c => (status is null || c.Status == status) && (agentId is null || c.AgentId == agentId) && (to is null || c.To == to))
                .Where(c => endUserRef is null || c.EndUser.Str("ref") == endUserRef)
                .Select(c => c.View()), limit, cursor));

        api.MapGet("calls/{id}", (Store store, string id) => store.CallOf(id).View());

        api.MapPost("calls/{id}/end", (Store store, string id) =>
        {
            var call = store.CallOf(id);
            if (call.Status != "in_progress")
            {
                throw ApiError.Conflict("Call " + id + " is " + call.Status + "; only a call in progress can be ended.");
            }

            call.End();
            return call.View();
        });

        api.MapPost("calls/{id}/cancel", (Store store, string id) =>
        {
            var call = store.CallOf(id);
            if (call.Status is not ("scheduled" or "queued"))
            {
                throw ApiError.Conflict("Call " + id + " is " + call.Status + "; only a scheduled or queued call can be cancelled.");
            }

            call.Cancel();
            return call.View();
        });

        api.MapGet("calls/{id}/transcript", (Store store, string id) =>
        {
            var call = store.CallOf(id);
            return call.Attempts.Count == 0
                ? throw ApiError.NotFound("A transcript of call " + id)
                : Results.Ok(new { callRequestId = call.Id, callId = call.Attempts[^1].CallId, turns = call.Turns });
        });

        api.MapGet("calls/{id}/recording", (Store store, string id) =>
            store.CallOf(id).DurationSeconds is { } seconds
                ? Results.File(SilentWav(seconds), "audio/wav", id + ".wav")
                : throw ApiError.NotFound("A recording of call " + id));

        api.MapPost("calls/opt-outs", async (Store store, HttpRequest request) =>
        {
            var to = (await request.BodyAsync()).Str("to");
            if (!Store.IsE164(to))
            {
                throw ApiError.Invalid("to", "to must be a number in E.164, such as +15555550100.");
            }

            store.OptOuts.Add(to!);
            return new { to, optedOut = true };
        });

        api.MapDelete("calls/opt-outs/{to}", async (Store store, string to, HttpRequest request) =>
        {
            var source = (await request.BodyAsync()).Str("source");
            if (string.IsNullOrWhiteSpace(source))
            {
                throw ApiError.Invalid("source", "source is required.");
            }

            return store.OptOuts.Remove(to) ? Results.Ok(new { to, optedOut = false, source }) : throw ApiError.NotFound(to + " on the do-not-call list");
        });

        api.MapGet("journeys", (Store store) => new { items = store.Journeys.Values.Select(j => j.View(store, summary: false)) });

        api.MapGet("journeys/{id}", (Store store, string id) => store.JourneyOf(id).View(store, summary: true));

        api.MapPost("journeys/{id}/people", async (Store store, string id, HttpRequest request) =>
        {
            var journey = store.JourneyOf(id);
            var body = await request.BodyAsync();
            if (body["people"] is not JsonArray { Count: >= 1 and <= 1000 } people)
            {
                throw ApiError.Invalid("people", "Give 1 to 1,000 people.");
            }

            var scheduledAt = Wire.When(body.Str("scheduledAt"));
            var rows = people.Select((person, i) =>
            {
                var phone = person.Str("phone");
                var existing = journey.People.FirstOrDefault(p => p.Phone == phone);
                string? reason = !Store.IsE164(phone) ? "invalid" : existing is not null ? "duplicate" : store.OptOuts.Contains(phone!) ? "opted_out" : null;
                if (reason is not null)
                {
                    return new { row = i + 1, status = "skipped", reason = (string?)reason, customerId = existing?.CustomerId };
                }

                var customerId = store.NewId("cus");
                var name = person.Str("name") ?? phone!;
                var call = store.Place(new PhoneCall
                {
                    Id = store.NewId("call"), AgentId = journey.AgentId, To = phone!, Context = person?["context"].Copy(),
                    EndUser = new JsonObject { ["ref"] = customerId, ["displayName"] = name }, ScheduledAt = scheduledAt, MaxAttempts = journey.MaxAttempts,
                });
                journey.People.Add(new JourneyPerson { CustomerId = customerId, Name = name, Phone = phone!, Source = person.Str("consentSource"), Call = call });
                return new { row = i + 1, status = "added", reason, customerId = (string?)customerId };
            }).ToList();
            return new { added = rows.Count(r => r.status == "added"), skipped = rows.Count(r => r.status == "skipped"), results = rows };
        });

        api.MapGet("journeys/{id}/people", (Store store, string id, string? status, string? outcome, string? search, int? page, int? limit) =>
        {
            var journey = store.JourneyOf(id);
            journey.People.ForEach(p => p.Call.Advance(store));
            var found = journey.People
                .Where(p => (status is null || p.Call.Status == status) && (outcome is null || p.Call.Results?.Outcome.Key == outcome))
                .Where(p => search is null || p.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || p.Phone.Contains(search))
                .ToList();
            var (number, size) = (Math.Max(1, page ?? 1), Math.Clamp(limit ?? 50, 1, 1000));
            return new { items = found.Skip((number - 1) * size).Take(size).Select(p => p.View(store)), total = found.Count, page = number };
        });
    }

    /// <summary>A RIFF/WAVE file of PCM silence: 8 kHz, mono, 16-bit, <paramref name="seconds"/> long.</summary>
    private static byte[] SilentWav(int seconds)
    {
        const int Rate = 8000, BlockAlign = 2;
        var data = Rate * BlockAlign * seconds;
        var wav = new byte[44 + data];
        using var w = new BinaryWriter(new MemoryStream(wav));
        w.Write("RIFF"u8);
        w.Write(36 + data);
        w.Write("WAVEfmt "u8);
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(Rate);
        w.Write(Rate * BlockAlign);
        w.Write((short)BlockAlign);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(data);
        return wav;
    }
}
