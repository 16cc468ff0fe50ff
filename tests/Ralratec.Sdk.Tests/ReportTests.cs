/*
 * Checks the usage report and the session and learner reports on a server of its own, started in
 * InitializeAsync and disposed in DisposeAsync, so its counts are not mixed with the collection
 * tests. Setup creates one chat-and-voice agent and three finished sessions (amy chat, bob voice,
 * amy chat), each with one learner message. It keeps their ids in order in _sessions, and the
 * assertions depend on exactly these. The last test swaps in an Answering handler to check how the
 * ListAll paging loops build their queries.
 */
using System.Text;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk.Tests;

/// <summary>The usage report and the session and learner reports, on a stand-in of their own.</summary>
public sealed class ReportTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync. xUnit runs that before each test, on a new instance per test, so
    /// every test starts with a fresh server and fresh sessions.
    /// </summary>
    private StandInServer _server = null!;
    private IRalratecClient _client = null!;
    private AgentSpec _agent = null!;
    private readonly List<string> _sessions = new();

    public async Task InitializeAsync()
    {
        _server = await StandInServer.StartAsync();
        _client = _server.Client();
        _agent = await _client.CreateAgentAsync(new AgentSpecInput
        {
            Name = "Tutor",
            Experience = new AgentExperience(new[] { "chat", "voice" }),
        });
        foreach (var (learner, mode) in new[] { ("amy", "chat"), ("bob", "voice"), ("amy", "chat") })
        {
            var started = await _client.StartSessionAsync(new StartSessionRequest(_agent.Id, mode, new EndUser(learner)));
            await _client.SendMessageAsync(started.SessionId, learner, "Question from " + learner);
            // Each session is ended before the next starts, so every session in _sessions is a
            // finished session in the reports.
            await _client.EndSessionAsync(started.SessionId, learner);
            _sessions.Add(started.SessionId);
        }
    }

    public Task DisposeAsync() => _server.DisposeAsync();

    [Fact]
    public async Task Read_the_usage_report()
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // A single phone call made and ended today, so the daily usage shows exactly one call.
        var call = await _client.Calls.CreateAsync(new RalratecCallRequest(_agent.Id, "+15553000001", new RalratecCallConsent("existing_customer", DateTimeOffset.UtcNow, "crm")));
        var ended = await _client.Calls.EndAsync(call.Id);

        var byDay = await _client.GetUsageAsync(new UsageQuery(today, today));
        var byMode = await _client.GetUsageAsync(new UsageQuery(today, today, "mode"));
        var lastYear = await _client.GetUsageAsync(new UsageQuery(today.AddYears(-1), today.AddYears(-1)));

        Assert.Equal(new[] { ("chat", 2L), ("voice", 1L) }, byMode.Rows.Select(r => (r.Key, r.Sessions)));
        Assert.Equal(3, byMode.Totals.Sessions);
        Assert.Equal(byMode.Rows[0].Minutes, byMode.Totals.MinutesFor("chat"));
        Assert.Equal(0, byMode.Totals.MinutesFor("video"));
        Assert.Equal(byMode.Totals.MinutesFor("voice"), byMode.Estimate!.For("voice")!.Minutes);
        Assert.Null(byMode.Estimate.For("video"));
        Assert.Equal(0, lastYear.Totals.Sessions);
        // The expected minutes are the call's duration divided by 60, rounded to 4 places. For
        // example, 7 seconds gives 0.1167.
        var oneCall = new UsagePhoneCalls(1, Math.Round(ended.DurationSeconds!.Value / 60.0, 4), 1);
        Assert.Equal((oneCall, oneCall), (byDay.Totals.PhoneCalls, Assert.Single(byDay.Rows).PhoneCalls));
        // When grouped by mode, the call appears only in the totals and not in the chat row.
        Assert.Equal((oneCall, null), (byMode.Totals.PhoneCalls, byMode.Rows[0].PhoneCalls));
        // A period with no calls reports PhoneCalls as null rather than as zeros.
        Assert.Null(lastYear.Totals.PhoneCalls);
    }

    [Fact]
    public async Task Read_and_export_reports()
    {
        var first = _sessions[0];

        using var own = await _client.GetSessionReportAsync(first, "amy");
        var ownPdf = await _client.DownloadSessionReportPdfAsync(first, "amy");
        using var report = await _client.GetReportSessionAsync(first);
        var reportPdf = await _client.DownloadReportSessionPdfAsync(first);
        using var page = await _client.ListReportSessionsAsync(new ReportQuery { Limit = 2 });
        var sessions = await _client.ListAllReportSessionsAsync(pageSize: 1).ToListAsync();
        // Filtered to chat, the CSV is expected to have three non-empty CRLF-separated lines.
        var sessionsCsv = await _client.ExportReportSessionsCsvAsync(new ReportQuery { Mode = "chat" });
        using var learners = await _client.ListReportLearnersAsync(new ReportQuery { Limit = 1 });
        var allLearners = await _client.ListAllReportLearnersAsync(pageSize: 1).ToListAsync();
        var learnersCsv = await _client.ExportReportLearnersCsvAsync();
        using var amy = await _client.GetLearnerReportAsync("amy");
        var amyPdf = await _client.DownloadLearnerReportPdfAsync("amy");
        var startedNow = await _client.StartSessionAsync(new StartSessionRequest(_agent.Id, "chat", new EndUser("cal")));
        using var upToNow = await _client.ListReportSessionsAsync(new ReportQuery { To = DateTimeOffset.UtcNow });

        Assert.Equal(first, own.RootElement.GetProperty("session").GetProperty("sessionId").GetString());
        Assert.Equal("complete", report.RootElement.GetProperty("scorecard").GetProperty("status").GetString());
        Assert.All(new[] { ownPdf, reportPdf, amyPdf }, f => Assert.Equal(("application/pdf", "%PDF"), (f.ContentType, Encoding.ASCII.GetString(f.Content, 0, 4))));
        Assert.Equal("session-" + first + ".pdf", ownPdf.FileName);
        Assert.Contains("Question from amy", Encoding.ASCII.GetString(ownPdf.Content));
        Assert.Equal(2, page.RootElement.GetProperty("items").GetArrayLength());
        Assert.Equal(_sessions, sessions.Select(s => s.GetProperty("sessionId").GetString()));
        Assert.Equal(3, Encoding.UTF8.GetString(sessionsCsv.Content).Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.StartsWith("text/csv", sessionsCsv.ContentType);
        // With a limit of 1, the first learner page points to offset 1 for the next page.
        Assert.Equal(1, learners.RootElement.GetProperty("nextOffset").GetInt32());
        Assert.Equal(new[] { ("amy", 2), ("bob", 1) }, allLearners.Select(l => (l.GetProperty("ref").GetString(), l.GetProperty("sessions").GetInt32())));
        Assert.Contains("amy,,2,", Encoding.UTF8.GetString(learnersCsv.Content));
        Assert.Equal(2, amy.RootElement.GetProperty("sessions").GetArrayLength());
        Assert.Equal(startedNow.SessionId, upToNow.RootElement.GetProperty("items")[3].GetProperty("sessionId").GetString());
        // bob does not own amy's session, so asking for it as bob gives 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<RalratecApiException>(() => _client.GetSessionReportAsync(first, "bob"))).Status);
        await Assert.ThrowsAsync<ArgumentException>(() => _client.GetReportSessionAsync(""));
    }

    [Fact]
    public async Task The_report_paging_loops_follow_the_server_and_keep_the_callers_filters()
    {
        var asked = new List<string>();
        // The four pages are consumed in order. The sessions loop takes two cursor pages, stopping
        // at the empty nextCursor. The learners loop takes two offset pages, stopping at the null
        // nextOffset.
        var pages = new Queue<string>(new[]
        {
            """{"items":[{"n":1}],"nextCursor":"c2"}""", """{"items":[{"n":2}],"nextCursor":""}""",
            """{"items":[{"n":3}],"nextOffset":5}""", """{"items":[{"n":4}],"nextOffset":null}""",
        });
        var options = _server.Options();
        var client = RalratecClient.Create(options, new Answering((request, _) =>
        {
            asked.Add(request.RequestUri!.Query);
            return Task.FromResult(Answering.Json(200, pages.Dequeue()));
        }));
        var query = new ReportQuery { Mode = "chat", Limit = 99, Offset = 7, Cursor = "x" };

        var sessions = await client.ListAllReportSessionsAsync(query, pageSize: 10).ToListAsync();
        var learners = await client.ListAllReportLearnersAsync(query, pageSize: 10).ToListAsync();

        Assert.Equal(new[] { 1, 2, 3, 4 }, sessions.Concat(learners).Select(e => e.GetProperty("n").GetInt32()));
        Assert.Equal(new[]
        {
            "?mode=chat&limit=10", "?mode=chat&limit=10&cursor=c2", "?mode=chat&limit=10&offset=0", "?mode=chat&limit=10&offset=5",
        }, asked);
        // The caller's query object is left unchanged by the loops.
        Assert.Equal(7, query.Offset);
    }
}
