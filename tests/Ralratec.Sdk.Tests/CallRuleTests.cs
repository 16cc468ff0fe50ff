using System.Text.Json;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk.Tests;

/// <summary>The rules outbound calls rest on: argument checks, the requests the calls send, and reading results.</summary>
public sealed class CallRuleTests
{
    private const string AddResult = """{"added":1,"skipped":0,"results":[]}""";

    private static readonly RalratecJourneyPersonInput Person = new("+15550000000", "Ada");

    private static RalratecCalls Calls(Answering recorder) =>
        ((IRalratecClient)RalratecClient.Create(new RalratecOptions { ApiKey = "key", BaseUrl = "http://ralratec.test/" }, recorder)).Calls;

    [Fact]
    public void CreateAsync_checks_its_arguments_at_the_call_site()
    {
        var recorder = new Answering(200);
        var calls = Calls(recorder);
        var consent = new RalratecCallConsent("basis", DateTimeOffset.UtcNow, "source");

        Assert.Throws<ArgumentNullException>(() => { _ = calls.CreateAsync(null!); });
        foreach (var (call, message) in new[]
        {
            (new RalratecCallRequest(" ", "+15550000000", consent), "AgentId is required."),
            (new RalratecCallRequest("agt", "", consent), "To is required."),
            (new RalratecCallRequest("agt", "+15550000000", null!), "Consent is required."),
        })
        {
            var error = Assert.Throws<ArgumentException>(() => { _ = calls.CreateAsync(call); });
            Assert.Equal("call", error.ParamName);
            Assert.StartsWith(message, error.Message);
        }

        Assert.Empty(recorder.Seen);
    }

    [Fact]
    public async Task OptOutAsync_reports_a_blank_number_as_a_faulted_task()
    {
        var recorder = new Answering(200);

        var task = Calls(recorder).OptOutAsync(" ");

        Assert.True(task.IsFaulted);
        Assert.Equal("to", (await Assert.ThrowsAsync<ArgumentException>(() => task)).ParamName);
        Assert.Empty(recorder.Seen);
    }

    [Fact]
    public async Task AddToJourneyAsync_takes_1_to_1000_people_before_it_checks_the_journey_id()
    {
        var recorder = new Answering(200, AddResult);
        var calls = Calls(recorder);

        foreach (var people in new[] { null!, Array.Empty<RalratecJourneyPersonInput>(), Enumerable.Repeat(Person, 1001).ToArray() })
        {
            Assert.Equal("people", Assert.Throws<ArgumentException>(() => { _ = calls.AddToJourneyAsync("", people); }).ParamName);
        }

        await calls.AddToJourneyAsync("jrn", Enumerable.Repeat(Person, 1000).ToArray());

        using var sent = JsonDocument.Parse(Assert.Single(recorder.Bodies)!);
        Assert.Equal(1000, sent.RootElement.GetProperty("people").GetArrayLength());
    }

    [Fact]
    public async Task AddToJourneyAsync_sends_scheduledAt_in_UTC_only_when_given()
    {
        var recorder = new Answering(200, AddResult);
        var calls = Calls(recorder);

        await calls.AddToJourneyAsync("jrn", new[] { Person });
        await calls.AddToJourneyAsync("jrn", new[] { Person }, new DateTimeOffset(2030, 1, 2, 5, 4, 5, TimeSpan.FromHours(2)));

        using var without = JsonDocument.Parse(recorder.Bodies[0]!);
        using var with = JsonDocument.Parse(recorder.Bodies[1]!);
        Assert.False(without.RootElement.TryGetProperty("scheduledAt", out _));
        Assert.Equal(("+15550000000", "Ada"), (without.RootElement.GetProperty("people")[0].GetProperty("phone").GetString(),
            without.RootElement.GetProperty("people")[0].GetProperty("name").GetString()));
        Assert.Equal("2030-01-02T03:04:05.000Z", with.RootElement.GetProperty("scheduledAt").GetString());
    }

    [Fact]
    public async Task ListAsync_leaves_out_only_null_filters()
    {
        var recorder = new Answering(200, """{"items":[],"nextCursor":null}""");
        var calls = Calls(recorder);

        await calls.ListAsync();
        await calls.ListAsync(status: "", endUserRef: "u 1", agentId: "agt", to: "+15550000000", limit: 5, cursor: "c/2");

        Assert.Equal("/api/sdk/v1/calls", recorder.Seen[0].RequestUri!.PathAndQuery);
        Assert.Equal("/api/sdk/v1/calls?status=&endUserRef=u%201&agentId=agt&to=%2B15550000000&limit=5&cursor=c%2F2",
            recorder.Seen[1].RequestUri!.PathAndQuery);
    }

    [Fact]
    public async Task CopyRecordingToAsync_writes_nothing_when_the_server_refuses()
    {
        var calls = Calls(new Answering(404, """{"code":"NOT_FOUND","error":"No recording."}"""));
        var destination = new MemoryStream();
        destination.Write([7, 7]);

        var error = await Assert.ThrowsAsync<RalratecApiException>(() => calls.CopyRecordingToAsync("call_1", destination));

        Assert.Equal((404, "NOT_FOUND"), (error.Status, error.Code));
        Assert.Equal(new byte[] { 7, 7 }, destination.ToArray());
        Assert.Equal(2, destination.Position);
    }

    [Fact]
    public void Field_returns_the_first_field_whose_key_matches_exactly()
    {
        var results = new RalratecCallResults("complete", null, null, new RalratecCallResultField[]
        {
            new("plan", "Plan", "text", null, "first"), new("plan", "Plan", "text", null, "second"),
        }, null, null);

        Assert.Equal("first", results.Field("plan")!.Evidence);
        Assert.Null(results.Field("Plan"));
        Assert.Throws<ArgumentNullException>(() => (results with { Fields = null! }).Field("plan"));
    }

    [Fact]
    public void ValueText_gives_strings_unquoted_and_other_values_as_raw_json()
    {
        static string? Text(string? json) =>
            new RalratecCallResultField("k", "K", "text", json is null ? null : JsonDocument.Parse(json).RootElement.Clone(), "").ValueText;

        Assert.Equal(
            new[] { null, null, "gold", "42", "true", """{"a":[1]}""" },
            new[] { null, "null", "\"gold\"", "42", "true", """{"a":[1]}""" }.Select(Text));
    }
}
