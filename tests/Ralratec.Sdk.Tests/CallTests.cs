/*
 * Exercises the calls part of the client against the shared StandInServer: placing, replaying,
 * scheduling, fetching, ending and cancelling outbound calls, then the do-not-call list, then
 * adding people to call journeys. Each test creates its own agent and takes numbers from Phone, so
 * queries filtered by number only see that test's calls even though the collection shares one
 * server. Each test makes all its calls first and asserts afterwards, so the assertions depend on
 * the order of those calls.
 */
using System.Text;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk.Tests;

/// <summary>Outbound phone calls, the do-not-call list and call journeys, against the stand-in.</summary>
[Collection(StandInCollection.Name)]
public sealed class CallTests(StandInServer server)
{
    /// <summary>
    /// One consent value used by every call request in this class. Its timestamp is taken once,
    /// when the type is initialised.
    /// </summary>
    private static readonly RalratecCallConsent Consent = new("existing_customer", DateTimeOffset.UtcNow, "crm");

    /// <summary>
    /// Static so the counter is shared by every test instance. Phone bumps it with Interlocked, so
    /// tests running at once still get distinct numbers.
    /// </summary>
    private static int _lastNumber;

    private readonly IRalratecClient _client = server.Client();

    /// <summary>A number no other test dials, so each test works on its own records.</summary>
    private static string Phone() => "+1555" + (2000000 + Interlocked.Increment(ref _lastNumber));

    [Fact]
    public async Task Place_and_follow_outbound_phone_calls()
    {
        var agent = await _client.CreateAgentAsync(new AgentSpecInput { Name = "Clinic caller", OpeningLine = "Hi, this is the clinic." });
        var to = Phone();
        var key = Guid.NewGuid().ToString("N");

        var now = await _client.Calls.CreateAsync(
            new RalratecCallRequest(agent.Id, to, Consent) { EndUser = new("pat-1"), Context = new Dictionary<string, string> { ["plan"] = "gold" } }, key);
        // This request leaves out EndUser and Context, yet the test expects the first call's Id
        // back with Replayed set. The key decides the result, not the body.
        var again = await _client.Calls.CreateAsync(new RalratecCallRequest(agent.Id, to, Consent), key);
        // No key, so this is a new call. With ScheduledAt a day ahead it is expected to be
        // "scheduled", and its MaxAttempts of 5 differs from the 3 that the first call gets
        // without asking.
        var later = await _client.Calls.CreateAsync(
            new RalratecCallRequest(agent.Id, to, Consent) { ScheduledAt = DateTimeOffset.UtcNow.AddDays(1), MaxAttempts = 5 });
        var scheduled = await _client.Calls.ListAsync(status: "scheduled", to: to, limit: 10);
        var fetched = await _client.Calls.GetAsync(now.Id);
        var transcript = await _client.Calls.GetTranscriptAsync(now.Id);
        var ended = await _client.Calls.EndAsync(now.Id);
        var recording = new MemoryStream();
        await _client.Calls.CopyRecordingToAsync(now.Id, recording);
        var cancelled = await _client.Calls.CancelAsync(later.Id);

        Assert.Equal(("in_progress", 3, false), (now.Status, now.MaxAttempts, now.Replayed));
        Assert.NotNull(Assert.Single(now.Attempts!).AnsweredAt);
        Assert.Equal((now.Id, true), (again.Id, again.Replayed));
        Assert.Equal(("scheduled", 5), (later.Status, later.MaxAttempts));
        Assert.Equal(later.Id, Assert.Single(scheduled.Items).Id);
        Assert.Equal(("pat-1", "gold"), (fetched.EndUser!.Ref, fetched.Context!["plan"]));
        Assert.Equal((now.Id, "agent", "Hi, this is the clinic."), (transcript.CallRequestId, transcript.Turns[0].Role, transcript.Turns[0].Text));
        Assert.Equal(("completed", true, "gold"), (ended.Status, ended.HasRecording, ended.Results!.Field("plan")!.ValueText));
        // The length the test expects is 44 plus 16000 per second of call. For example, a 3 second
        // call gives 44 + 48000 = 48044 bytes.
        Assert.Equal(44 + 16000 * ended.DurationSeconds!.Value, recording.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(recording.ToArray(), 0, 4));
        Assert.Equal("cancelled", cancelled.Status);
        // Assert.Throws with a discarded task means the empty id must be rejected synchronously,
        // before any task is returned.
        Assert.Throws<ArgumentException>(() => { _ = _client.Calls.GetAsync(""); });
    }

    [Fact]
    public async Task Keep_the_do_not_call_list()
    {
        // This checks the do-not-call list round trip. Opting a number out makes a create fail
        // with 409 OPTED_OUT. Removing the opt-out lets the same call through. Removing it a
        // second time is 404, because the number is no longer listed.
        var agent = await _client.CreateAgentAsync(new AgentSpecInput { Name = "Reminder caller" });
        var to = Phone();

        await _client.Calls.OptOutAsync(to);
        var refused = await Assert.ThrowsAsync<RalratecApiException>(() => _client.Calls.CreateAsync(new(agent.Id, to, Consent)));
        await _client.Calls.RemoveOptOutAsync(to, "customer asked to be called");
        var placed = await _client.Calls.CreateAsync(new(agent.Id, to, Consent));
        var absent = await Assert.ThrowsAsync<RalratecApiException>(() => _client.Calls.RemoveOptOutAsync(to, "again"));

        Assert.Equal((409, "OPTED_OUT"), (refused.Status, refused.Code));
        Assert.Equal((to, "in_progress"), (placed.To, placed.Status));
        Assert.Equal((404, "NOT_FOUND"), (absent.Status, absent.Code));
    }

    [Fact]
    public async Task Fill_call_journeys()
    {
        var journey = Assert.Single(await _client.Calls.ListJourneysAsync());
        var before = (await _client.Calls.GetJourneyAsync(journey.Id)).Summary!;
        var (good, later, optedOut) = (Phone(), Phone(), Phone());
        await _client.Calls.OptOutAsync(optedOut);

        // The four inputs each hit a different outcome, in order: a valid new person, an invalid
        // number, the same number again in the same batch, and an opted-out number. The expected
        // result is 1 added and 3 skipped.
        var added = await _client.Calls.AddToJourneyAsync(journey.Id, new RalratecJourneyPersonInput[]
        {
            new(good, "Ada Lovelace") { ConsentSource = "web form" }, new("12345", "Bad number"), new(good, "Ada again"), new(optedOut, null),
        });
        var waiting = await _client.Calls.AddToJourneyAsync(journey.Id, new[] { new RalratecJourneyPersonInput(later, "Later") }, DateTimeOffset.UtcNow.AddDays(2));
        var after = (await _client.Calls.GetJourneyAsync(journey.Id)).Summary!;
        // A lowercase search for "lovelace" is expected to find "Ada Lovelace", so the search
        // ignores case.
        var found = await _client.Calls.ListJourneyPeopleAsync(journey.Id, search: "lovelace", page: 1, limit: 5);
        var scheduled = await _client.Calls.ListJourneyPeopleAsync(journey.Id, status: "scheduled", search: later);
        var missing = await Assert.ThrowsAsync<RalratecApiException>(() => _client.Calls.GetJourneyAsync("jrn_missing"));

        Assert.Equal(("jrn_local", "Renewal reminders"), (journey.Id, journey.Name));
        Assert.Equal((1, 3), (added.Added, added.Skipped));
        // Each result's Reason is preferred over its Status. The added row has no reason, so its
        // status "added" is shown instead.
        Assert.Equal(new[] { "added", "invalid", "duplicate", "opted_out" }, added.Results.Select(r => r.Reason ?? r.Status));
        // The duplicate row refers to the same customer as the first row rather than creating a
        // new one.
        Assert.Equal(added.Results[0].CustomerId, added.Results[2].CustomerId);
        Assert.Equal((before.People + 2, before.Called + 1, before.InProgress + 1), (after.People, after.Called, after.InProgress));
        var person = Assert.Single(found.Items);
        Assert.Equal((added.Results[0].CustomerId, "in_progress", 1, "web form"), (person.CustomerId, person.Status, person.Attempts, person.Source));
        Assert.Equal((1, 1), (found.Total, found.Page));
        Assert.Equal(waiting.Results[0].CustomerId, Assert.Single(scheduled.Items).CustomerId);
        Assert.Equal((404, "NOT_FOUND"), (missing.Status, missing.Code));
    }
}
