/*
 * Covers sessions, streamed replies and placements against the shared StandInServer, plus the
 * local rules for start requests, practice context, placement keys and the event-stream reader.
 * CoachAsync builds an agent with scoring and a placement. Each test passes its own placement key,
 * so tests on the same server do not clash. The last tests need no server: they call Validate,
 * PracticeContext.Create and SseReader.ReadAsync directly.
 */
using System.Text;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk.Tests;

/// <summary>Sessions, streamed replies and placements, and the rules they rest on.</summary>
[Collection(StandInCollection.Name)]
public sealed class SessionTests(StandInServer server)
{
    private readonly IRalratecClient _client = server.Client();

    private Task<AgentSpec> CoachAsync(string placement) => _client.CreateAgentAsync(new AgentSpecInput
    {
        Name = "Coach",
        OpeningLine = "Hi there",
        Experience = new AgentExperience(new[] { "chat", "voice" }, "chat"),
        Placements = new[] { placement },
        Scoring = new AgentScoring(true, 50, new[] { new ScoringCriterion("budget", 3, "Asks it."), new ScoringCriterion("timeline", 1, "Asks it.") }),
    });

    [Fact]
    public async Task Talk_to_an_agent_in_a_session()
    {
        var agent = await CoachAsync("coach-talk");
        var context = PracticeContext.Create(session: 2, values: new Dictionary<string, object?> { ["topic"] = "pricing" });
        var request = new StartSessionRequest(agent.Id, "voice", new EndUser("u-2"), Context: context);

        // The same key is used on the next line, so the second start is expected to return the
        // same session id.
        var started = await _client.StartSessionAsync(request, "start-session");
        var replayed = await _client.StartSessionAsync(request, "start-session");
        // Starting by placement resolves the placement's agent, and with "chat" asked for, the
        // session runs in chat.
        var byPlacement = await _client.StartSessionAsync(StartSessionRequest.ForPlacement("coach-talk", "chat", new EndUser("u-3")));
        var reply = await _client.SendMessageAsync(started.SessionId, "u-2", "Our budget is fixed");
        var details = await _client.GetSessionAsync(started.SessionId, "u-2");
        // Asked before the session ends, the scorecard is expected to be pending.
        var pending = await _client.GetScorecardAsync(started.SessionId, "u-2");
        var ended = await _client.EndSessionAsync(started.SessionId, "u-2");
        var card = await _client.GetScorecardAsync(started.SessionId, "u-2");

        Assert.Equal(started.SessionId, replayed.SessionId);
        Assert.Equal(("voice", "Hi there"), (started.Mode, started.Greeting));
        Assert.Equal((agent.Id, "chat"), (byPlacement.Agent.Id, byPlacement.Mode));
        Assert.Equal("Coach heard you say: Our budget is fixed", reply.Reply.Text);
        // The transcript holds the greeting, then the user's message, then the reply.
        Assert.Equal(new[] { "agent", "user", "agent" }, details.Transcript.Select(t => t.Role));
        Assert.Equal(2, details.Context!.Value.GetProperty("session").GetInt32());
        Assert.True(pending.IsPending);
        Assert.Equal("ended", ended.Status);
        Assert.Equal((75.0, true), (card.Overall, card.Passed));
        Assert.Equal(new[] { true, false }, card.Criteria!.Select(c => c.Covered == true));

        await Assert.ThrowsAsync<ArgumentException>(() => _client.GetSessionAsync(started.SessionId, ""));
        // An end user who does not own the session gets 404.
        var stranger = await Assert.ThrowsAsync<RalratecApiException>(() => _client.GetSessionAsync(started.SessionId, "u-3"));
        // Sending to an ended session gives 409.
        var late = await Assert.ThrowsAsync<RalratecApiException>(() => _client.SendMessageAsync(started.SessionId, "u-2", "more"));
        // The with copy changes only the mode. "video" is not among the agent's modes, so the
        // start fails validation.
        var mode = await Assert.ThrowsAsync<RalratecApiException>(() => _client.StartSessionAsync(request with { Mode = "video" }));
        Assert.Equal((404, 409, "VALIDATION_ERROR"), (stranger.Status, late.Status, mode.Code));
    }

    [Fact]
    public async Task A_session_ended_in_silence_scores_low_coverage()
    {
        var agent = await CoachAsync("coach-silent");
        var started = await _client.StartSessionAsync(new StartSessionRequest(agent.Id, "chat", new EndUser("quiet")));
        await _client.EndSessionAsync(started.SessionId, "quiet");

        var card = await _client.GetScorecardAsync(started.SessionId, "quiet");

        // With no user turns, the card reports low coverage and leaves Passed null rather than
        // false.
        Assert.True(card.IsLowCoverage);
        Assert.Null(card.Passed);
    }

    [Fact]
    public async Task Stream_an_agents_reply()
    {
        var agent = await CoachAsync("coach-stream");
        var started = await _client.StartSessionAsync(new StartSessionRequest(agent.Id, "chat", new EndUser("s-1")));

        var events = new List<RalratecStreamEvent>();
        await foreach (var evt in _client.StreamMessageAsync(started.SessionId, "s-1", "hello there"))
        {
            events.Add(evt);
        }

        Assert.Equal("thinking", events[0].GetData<StreamProgress>()!.Phase);
        Assert.Equal("Coach heard you say: hello there",
            string.Concat(events.Where(e => e.Event == RalratecStreamEvent.Delta).Select(e => e.GetData<StreamDelta>()!.Text)));
        // The done event ends the stream instead of being yielded to the caller.
        Assert.DoesNotContain(events, e => e.Event == RalratecStreamEvent.Done);
        // A streamed message is stored like a sent one, giving three turns: greeting, user and
        // reply.
        Assert.Equal(3, (await _client.GetSessionAsync(started.SessionId, "s-1")).Transcript.Count);
        // The empty user is rejected only once enumeration starts, so the loop has to run for the
        // exception to appear.
        await Assert.ThrowsAsync<ArgumentException>(async () =>
        {
            await foreach (var _ in _client.StreamMessageAsync(started.SessionId, "", "x"))
            {
            }
        });
    }

    [Fact]
    public async Task Look_up_a_placement()
    {
        var agent = await CoachAsync("coach-web");

        var placement = await _client.GetPlacementAsync("coach-web");

        Assert.Equal((agent.Id, "Coach"), (placement.Agent.Id, placement.Agent.Name));
        Assert.Equal(new[] { "chat", "voice" }, placement.Modes);
        Assert.Equal("chat", placement.DefaultMode);
        Assert.True(placement.Scoring!.Enabled);
        Assert.True(Placement.IsValidKey("coach-web"));
        // Uppercase, a leading hyphen, a single character and null are all rejected as keys.
        Assert.False(Placement.IsValidKey("Coach-web") || Placement.IsValidKey("-web") || Placement.IsValidKey("w") || Placement.IsValidKey(null!));
        // A badly shaped key fails with 400, while a well-formed key that matches no placement
        // fails with 404.
        var shape = await Assert.ThrowsAsync<RalratecApiException>(() => _client.GetPlacementAsync("Coach-web"));
        var unknown = await Assert.ThrowsAsync<RalratecApiException>(() => _client.GetPlacementAsync("nobody-here"));
        Assert.Equal((400, 404), (shape.Status, unknown.Status));
    }

    [Fact]
    public void A_start_request_names_an_agent_or_a_placement_and_not_both()
    {
        new StartSessionRequest("agt", "chat").Validate();
        StartSessionRequest.ForPlacement("web", "chat").Validate();

        Assert.Contains("not both", Assert.Throws<ArgumentException>(() => new StartSessionRequest("agt", "chat", Placement: "web").Validate()).Message);
        // Empty strings count as missing, so neither an agent nor a placement is named.
        Assert.Contains("needs", Assert.Throws<ArgumentException>(() => new StartSessionRequest("", "chat", Placement: "").Validate()).Message);
        // Assert.Throws with a discarded task shows the request is validated synchronously, before
        // any task is returned.
        Assert.Throws<ArgumentException>(() => { _ = _client.StartSessionAsync(new StartSessionRequest(null, "chat")); });
    }

    [Fact]
    public void A_practice_context_lets_explicit_arguments_win()
    {
        // The explicit session 3 wins over values["session"] = 9. "Session" differs only by case
        // and is kept as a separate key. A null value is kept as a JSON null.
        var context = PracticeContext.Create(session: 3, resume: true,
            values: new Dictionary<string, object?> { ["session"] = 9, ["Session"] = "kept", ["goal"] = null });

        Assert.Equal(3, context.GetProperty("session").GetInt32());
        Assert.True(context.GetProperty("resume").GetBoolean());
        Assert.Equal("kept", context.GetProperty("Session").GetString());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, context.GetProperty("goal").ValueKind);
        // With no arguments, Create returns an empty object.
        Assert.False(PracticeContext.Create().EnumerateObject().Any());
        // A session number of 0 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => PracticeContext.Create(session: 0));
    }

    [Fact]
    public async Task The_event_stream_reader_frames_events_as_the_stream_sends_them()
    {
        // Trace: the comment and id lines are ignored. "data: a" and "data:  b" join as "a\n b",
        // losing only the one space after the colon. The extra blank line yields nothing. "event:
        // ignored" has no data, so it yields nothing. "data: plain" with no event line gets the
        // type "message". The done event stops reading, so the final delta is never returned.
        const string body = ": comment\nid: 7\nevent: delta\ndata: a\ndata:  b\n\n\nevent: ignored\n\ndata: plain\n\nevent: done\ndata: {}\n\nevent: delta\ndata: after\n\n";

        var events = new List<RalratecStreamEvent>();
        await foreach (var evt in SseReader.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes(body))))
        {
            events.Add(evt);
        }

        Assert.Equal(new[] { new RalratecStreamEvent("delta", "a\n b"), new RalratecStreamEvent("message", "plain") }, events);

        var unfinished = new List<RalratecStreamEvent>();
        // The last "data: cut" is not followed by a blank line, so it never completes an event and
        // is dropped.
        await foreach (var evt in SseReader.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes("data: x\n\ndata: cut"))))
        {
            unfinished.Add(evt);
        }

        Assert.Equal("x", Assert.Single(unfinished).Data);
        // A read failure surfaces as a transient RalratecStreamTransportException that wraps the
        // original IOException.
        var broken = await Assert.ThrowsAsync<RalratecStreamTransportException>(async () =>
        {
            await foreach (var _ in SseReader.ReadAsync(new BrokenStream()))
            {
            }
        });
        Assert.True(broken.IsTransient);
        Assert.IsType<IOException>(broken.InnerException);
    }

    /// <summary>
    /// All three read overloads throw, so the reader fails whichever one it calls.
    /// </summary>
    private sealed class BrokenStream : MemoryStream
    {
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            throw new IOException("reset");

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            throw new IOException("reset");

        public override int Read(byte[] buffer, int offset, int count) => throw new IOException("reset");
    }
}
