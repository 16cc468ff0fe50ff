// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
using System.Globalization;

namespace RalratecServer;

/// <summary>The usage report and the session and learner reports, as JSON, CSV and PDF.</summary>
public static class ReportRoutes
{
    public static void MapReportRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("usage", (Store store, string? from, string? to, string? groupBy) => Usage(store, from, to, groupBy ?? "day"));

        api.MapGet("sessions/{id}/report", (Store store, string id, string? format, HttpRequest request) =>
            Report(store.SessionOf(id, request), format));

        api.MapGet("reports/sessions/{id}", (Store store, string id, string? format) =>
            Report(store.Sessions.TryGetValue(id, out var s) && !s.Test ? s : throw ApiError.NotFound("Session " + id), format));

        api.MapGet("reports/sessions", (Store store, HttpRequest request, string? format, int? limit, string? cursor) =>
        {
            var sessions = Filter(store, request);
            if (format == "csv")
            {
                return Wire.Csv("sessions.csv",
                    new[] { "sessionId", "agentId", "agentName", "endUserRef", "mode", "status", "startedAt", "durationSeconds", "overall" },
                    sessions.Select(s => new object?[] { s.Id, s.Agent.Id, s.Agent.Name, s.EndUserRef, s.Mode, s.Status, s.StartedAt.ToString("O"), Math.Round(s.DurationSeconds), Overall(s) }));
            }

            return Wire.PageResult(sessions.Select(Row), limit, cursor);
        });

        api.MapGet("reports/learners", (Store store, HttpRequest request, string? format, int? limit, int? offset) =>
        {
            var learners = Filter(store, request).GroupBy(s => s.EndUserRef).Select(g => new
            {
                @ref = g.Key,
                displayName = g.Select(s => s.DisplayName).FirstOrDefault(n => n is not null),
                sessions = g.Count(),
                minutes = Math.Round(g.Sum(s => s.DurationSeconds) / 60, 2),
                lastSessionAt = g.Max(s => s.StartedAt),
            }).ToList();
            if (format == "csv")
            {
                return Wire.Csv("learners.csv", new[] { "ref", "displayName", "sessions", "minutes", "lastSessionAt" },
                    learners.Select(l => new object?[] { l.@ref, l.displayName, l.sessions, l.minutes, l.lastSessionAt.ToString("O") }));
            }

            var from = Math.Max(0, offset ?? 0);
            var size = Math.Clamp(limit ?? 50, 1, 1000);
            return Results.Ok(new { items = learners.Skip(from).Take(size), nextOffset = from + size < learners.Count ? from + size : (int?)null });
        });

        api.MapGet("reports/learners/{learner}", (Store store, string learner, HttpRequest request, string? format) =>
        {
            var sessions = Filter(store, request).Where(s => s.EndUserRef == learner).ToList();
            if (sessions.Count == 0)
            {
                throw ApiError.NotFound("Learner " + learner);
            }

            return format == "pdf"
                ? Wire.Pdf("learner-" + learner + ".pdf", new[] { "Learner " + learner, "" }.Concat(sessions.SelectMany(Lines)))
                : Results.Ok(new { learner = new { @ref = learner, sessions = sessions.Count }, sessions = sessions.Select(s => Body(s)) });
        });
    }

    /// <summary>Stored sessions inside the query's from, to, mode, tests and q, oldest first.</summary>
    private static IEnumerable<Session> Filter(Store store, HttpRequest request)
    {
        var q = request.Query;
        var from = Wire.When(q["from"]);
        var to = Wire.Until(q["to"]);
        string? mode = q["mode"], search = q["q"], tests = q["tests"];
        return store.Sessions.Values
            .Where(s => (from is null || s.StartedAt >= from) && (to is null || s.StartedAt <= to))
            .Where(s => mode is null || s.Mode == mode)
            .Where(s => tests switch { "only" => s.Test, "include" => true, _ => !s.Test })
            .Where(s => search is null || s.EndUserRef.Contains(search, StringComparison.OrdinalIgnoreCase)
                || s.Agent.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.StartedAt);
    }

    private static object Row(Session s) => new
    {
        sessionId = s.Id, agent = new { id = s.Agent.Id, name = s.Agent.Name }, endUserRef = s.EndUserRef, mode = s.Mode,
        status = s.Status, startedAt = s.StartedAt, durationSeconds = s.DurationSeconds, overall = Overall(s),
    };

    private static double? Overall(Session s) => SessionRoutes.Score(s).Overall;

    private static object Body(Session s) => new
    {
        session = s.View(),
        transcript = s.Transcript.Select(t => new { role = t.Role, text = t.Text, at = t.At }),
        scorecard = SessionRoutes.Score(s),
    };

    private static IResult Report(Session session, string? format) =>
        format == "pdf" ? Wire.Pdf("session-" + session.Id + ".pdf", Lines(session)) : Results.Ok(Body(session));

    private static IEnumerable<string> Lines(Session s) =>
        new[] { "Session " + s.Id + " with " + s.Agent.Name, "Learner " + s.EndUserRef + ", " + s.Mode + ", " + s.Status }
            .Concat(s.Transcript.Select(t => t.Role + ": " + t.Text)).Append("");

    /// <summary>
    /// Sessions and minutes per mode between from and to, cut into a row per day, agent, mode or
    /// sub-organization, priced at the stand-in's per-minute rates, with the phone calls that ended
    /// in the window (in the rows only when cut by day or agent).
    /// </summary>
    private static object Usage(Store store, string? from, string? to, string groupBy)
    {
        var start = DateOnly.TryParse(from, CultureInfo.InvariantCulture, out var f) ? f : DateOnly.MinValue;
        var end = DateOnly.TryParse(to, CultureInfo.InvariantCulture, out var t) ? t : DateOnly.MaxValue;
        static string Day(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        bool Inside(DateTimeOffset at) => DateOnly.FromDateTime(at.UtcDateTime) is var day && day >= start && day <= end;
        var sessions = store.Sessions.Values.Where(s => Inside(s.StartedAt)).ToList();
        var calls = store.Calls.Values.Where(c => c.DurationSeconds is not null && Inside(c.FinishedAt!.Value)).ToList();
        static Dictionary<string, double> ByMode(IEnumerable<Session> list) =>
            list.GroupBy(s => s.Mode).ToDictionary(g => g.Key, g => Math.Round(g.Sum(s => s.DurationSeconds) / 60, 4));
        static object? PhoneCalls(List<PhoneCall> list) => list.Count == 0 ? null : new
        {
            calls = list.LongCount(), minutes = Math.Round(list.Sum(c => c.DurationSeconds!.Value) / 60.0, 4), withResults = list.LongCount(c => c.Results is not null),
        };

        var bySession = sessions.ToLookup(s => groupBy switch
        {
            "agent" => s.Agent.Id,
            "mode" => s.Mode,
            "subOrg" => s.SubOrg ?? store.OrganizationId,
            _ => Day(s.StartedAt),
        });
        var byCall = calls.ToLookup(c => groupBy switch { "agent" => c.AgentId, "mode" or "subOrg" => null, _ => Day(c.FinishedAt!.Value) });
        var rows = (from key in bySession.Select(g => g.Key).Union(byCall.Select(g => g.Key).OfType<string>()).Order()
                    let g = bySession[key].ToList()
                    select new
                    {
                        key,
                        mode = g.Select(s => s.Mode).Distinct().Count() == 1 ? g[0].Mode : "mixed",
                        sessions = g.LongCount(),
                        minutes = Math.Round(g.Sum(s => s.DurationSeconds) / 60, 4),
                        name = groupBy == "agent" ? g.FirstOrDefault()?.Agent.Name ?? store.Agents.GetValueOrDefault(key)?.Name : null,
                        subOrg = groupBy == "subOrg" ? key != store.OrganizationId : (bool?)null,
                        byMode = ByMode(g),
                        phoneCalls = PhoneCalls(byCall[key].ToList()),
                    }).ToList();
        var byMode = ByMode(sessions);
        var priced = byMode.ToDictionary(m => m.Key, m =>
        {
            var rate = decimal.TryParse(store.Config["Ralratec:Rates:" + m.Key], NumberStyles.Number, CultureInfo.InvariantCulture, out var r) ? r : 0.05m;
            return new { minutes = m.Value, rate, amount = Math.Round((decimal)m.Value * rate, 4) };
        });
        return new
        {
            from = from ?? "", to = to ?? "", groupBy, rows,
            totals = new { sessions = sessions.LongCount(), minutes = Math.Round(sessions.Sum(s => s.DurationSeconds) / 60, 4), byMode, phoneCalls = PhoneCalls(calls) },
            estimate = new { currency = "USD", byMode = priced, total = priced.Values.Sum(p => p.amount) },
        };
    }
}
