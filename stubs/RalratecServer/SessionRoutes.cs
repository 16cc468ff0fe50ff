// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalratecServer;

/// <summary>Sessions with an agent: start, talk (plain or streamed), end and score.</summary>
public static class SessionRoutes
{
    public static void MapSessionRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("whoami", (Store store, HttpRequest request) => new
        {
            organizationId = request.Headers["X-Ralratec-Sub-Org"].FirstOrDefault() ?? store.OrganizationId,
            keyOrganizationId = store.OrganizationId,
            environment = "test",
            scopes = new[] { "agents", "sessions", "knowledge", "avatars", "reports", "calls", "videos", "whatsapp" },
            serverTime = DateTimeOffset.UtcNow,
        });

        api.MapPost("sessions", async (Store store, HttpRequest request) =>
        {
            var body = await request.BodyAsync();
            var agentId = body.Str("agentId");
            var placement = body.Str("placement");
            if (string.IsNullOrEmpty(agentId) == string.IsNullOrEmpty(placement))
            {
                throw ApiError.Invalid("agentId", "Give agentId or placement, one of them.");
            }

            var agent = agentId is { Length: > 0 }
                ? store.AgentOf(agentId)
                : store.Agents.Values.FirstOrDefault(a => a.Spec.Strings("placements").Contains(placement))
                    ?? throw ApiError.NotFound("Placement " + placement);
            return Start(store, request, agent, body, test: false);
        });

        api.MapPost("agents/{id}/test-session", async (Store store, string id, HttpRequest request) =>
            Start(store, request, store.AgentOf(id), await request.BodyAsync(), test: true));

        api.MapGet("sessions/{id}", (Store store, string id, HttpRequest request) => store.SessionOf(id, request).View());

        api.MapPost("sessions/{id}/end", (Store store, string id, HttpRequest request) =>
        {
            var session = store.SessionOf(id, request);
            if (session.EndedAt is null)
            {
                session.EndedAt = DateTimeOffset.UtcNow;
                session.Status = "ended";
            }

            return new { sessionId = session.Id, status = session.Status, durationSeconds = session.DurationSeconds };
        });

        api.MapPost("sessions/{id}/messages", async (Store store, string id, HttpRequest request) =>
        {
            var (session, reply) = Talk(store, id, request, await request.BodyAsync());
            return new { reply = new { messageId = reply.Id, text = reply.Text }, sessionEnded = session.EndedAt is not null };
        });

        api.MapPost("sessions/{id}/messages/stream", async (Store store, string id, HttpContext ctx) =>
        {
            var (session, reply) = Talk(store, id, ctx.Request, await ctx.Request.BodyAsync());
            ctx.Response.ContentType = "text/event-stream";
            async Task Send(string name, object data)
            {
                await ctx.Response.WriteAsync("event: " + name + "\ndata: " + JsonSerializer.Serialize(data, JsonSerializerOptions.Web) + "\n\n");
                await ctx.Response.Body.FlushAsync();
            }

            await Send("progress", new { phase = "thinking" });
            var words = reply.Text.Split(' ');
            for (var i = 0; i < words.Length; i++)
            {
                await Send("delta", new { text = (i == 0 ? "" : " ") + words[i] });
            }

            await Send("done", new { messageId = reply.Id, text = reply.Text, sessionEnded = session.EndedAt is not null });
        });

        api.MapGet("sessions/{id}/scorecard", (Store store, string id, HttpRequest request) => Score(store.SessionOf(id, request)));
    }

    private static object Start(Store store, HttpRequest request, Agent agent, JsonObject body, bool test)
    {
        var mode = body.Str("mode") is { Length: > 0 } m ? m : agent.DefaultMode;
        var issues = new Issues();
        if (!agent.Modes.Contains(mode))
        {
            issues.Add("mode", "Agent " + agent.Id + " runs in " + string.Join(", ", agent.Modes) + ", not " + mode + ".");
        }

        var endUser = body["endUser"];
        var endUserRef = test && endUser is null ? "test-" + agent.Id : issues.Require(endUser.Str("ref"), "endUser.ref");
        issues.ThrowIfAny();
        var session = new Session
        {
            Id = store.NewId("ses"),
            Agent = agent,
            Mode = mode,
            EndUserRef = endUserRef,
            DisplayName = endUser.Str("displayName"),
            SubOrg = request.Headers["X-Ralratec-Sub-Org"].FirstOrDefault(),
            Context = body["context"].Copy(),
            Test = test,
        };
        var greeting = agent.Spec.Str("openingLine");
        if (greeting is not null)
        {
            session.Transcript.Add(new Turn("agent", greeting, session.StartedAt));
        }

        store.Sessions[session.Id] = session;
        var maxMinutes = agent.Spec["session"].Long("maxMinutes");
        return new
        {
            sessionId = session.Id,
            mode,
            status = session.Status,
            agent = new { id = agent.Id, name = agent.Name },
            startedAt = session.StartedAt,
            maxSessionSeconds = maxMinutes * 60,
            participantIdentity = endUserRef,
            greeting,
        };
    }

    /// <summary>
    /// Adds the user's turn and the agent's answer. The stand-in has no model: the answer is the
    /// agent's persona repeating back what it heard.
    /// </summary>
    private static (Session Session, (string Id, string Text) Reply) Talk(Store store, string id, HttpRequest request, JsonObject body)
    {
        var session = store.SessionOf(id, request);
        var text = body.Str("text");
        if (string.IsNullOrWhiteSpace(text))
        {
            throw ApiError.Invalid("text", "text is required.");
        }

        if (session.EndedAt is not null)
        {
            throw ApiError.Conflict("Session " + id + " has ended.");
        }

        var now = DateTimeOffset.UtcNow;
        var speaker = session.Agent.Spec["persona"].Str("name") ?? session.Agent.Name;
        var reply = speaker + " heard you say: " + text;
        session.Transcript.Add(new Turn("user", text, now));
        session.Transcript.Add(new Turn("agent", reply, now));
        if (session.Agent.Spec["session"].Long("maxMinutes") is { } max && now - session.StartedAt >= TimeSpan.FromMinutes(max))
        {
            session.EndedAt = now;
            session.Status = "ended";
        }

        return (session, (store.NewId("msg"), reply));
    }

    /// <summary>
    /// One criterion per rubric entry, met when a user turn names it (by name or key); the overall
    /// is the weighted share met, out of 100.
    /// </summary>
    public static ScoreCard Score(Session session)
    {
        if (session.EndedAt is null)
        {
            return new ScoreCard("pending", null, null, Array.Empty<object>(), null, null, null, null, null);
        }

        var said = session.Transcript.Where(t => t.Role == "user").Select(t => t.Text).ToList();
        var scoring = session.Agent.Spec["scoring"];
        var rubric = scoring?["rubric"] as JsonArray ?? new JsonArray();
        var criteria = rubric.Select(c =>
        {
            var names = new[] { c.Str("name"), c.Str("key") }.Where(n => !string.IsNullOrEmpty(n)).ToList();
            var evidence = said.FirstOrDefault(t => names.Any(n => t.Contains(n!, StringComparison.OrdinalIgnoreCase)));
            var weight = (int)(c.Long("weight") ?? 1);
            return new
            {
                key = c.Str("key") ?? c.Str("name"),
                name = c.Str("name"),
                score = evidence is null ? 0.0 : 1.0,
                max = 1.0,
                weight,
                evidence,
                suggestion = evidence is null ? "Bring up " + c.Str("name") + "." : null,
                covered = evidence is not null,
            };
        }).ToList();
        var total = criteria.Sum(c => c.weight);
        var met = criteria.Where(c => c.covered).Sum(c => c.weight);
        var overall = total == 0 ? 0 : Math.Round(100.0 * met / total, 1);
        var passMark = scoring?["passMark"] is JsonValue p && p.TryGetValue<double>(out var mark) ? mark : 60;
        var silent = said.Count == 0;
        return new ScoreCard(
            "complete",
            silent ? null : overall,
            silent ? null : overall >= passMark,
            silent ? Array.Empty<object>() : criteria,
            silent ? "The user said nothing to score." : null,
            DateTimeOffset.UtcNow,
            silent ? "low_coverage" : null,
            new { coveredWeight = met, totalWeight = total, percent = overall, required = passMark },
            silent ? null : string.Join("\n", session.Transcript.Select(t => t.Role + ": " + t.Text)));
    }
}

/// <summary>A scorecard as the client reads it.</summary>
public sealed record ScoreCard(
    string Status, double? Overall, bool? Passed, IReadOnlyList<object> Criteria, string? Reason,
    DateTimeOffset? ScoredAt, string? ReasonCode, object? Coverage, string? Transcript);
