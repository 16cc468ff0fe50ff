/*
 * Checks how the client is wired and how it fails, against the shared StandInServer. It covers
 * which organisation a request acts for, building the client by hand from options and the public
 * handlers, refusals for a wrong key or signing secret, raw requests through SendAsync, errors
 * surfacing as RalratecApiException, and registering a video upload. Each test builds its own
 * client from the fixture. WithSubOrg and ForParentOrg return derived clients whose scope shows up
 * in the WhoAmIAsync answer.
 */
using System.Text.Json;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk.Tests;

/// <summary>The client against the stand-in: wiring, raw requests, failures and videos.</summary>
[Collection(StandInCollection.Name)]
public sealed class ClientTests(StandInServer server)
{
    [Fact]
    public async Task A_client_reports_who_it_acts_for()
    {
        IRalratecClient client = server.Client();

        var parent = await client.WhoAmIAsync();
        var sub = await client.WithSubOrg("sub-7").WhoAmIAsync();
        // ForParentOrg on a sub-org client returns to the key's own organisation.
        var back = await client.WithSubOrg("sub-7").ForParentOrg().WhoAmIAsync();

        Assert.Equal(parent.KeyOrganizationId, parent.OrganizationId);
        Assert.Equal("sub-7", sub.OrganizationId);
        Assert.Equal(parent.KeyOrganizationId, sub.KeyOrganizationId);
        Assert.Equal(parent.OrganizationId, back.OrganizationId);
    }

    [Fact]
    public async Task The_options_constructor_composes_with_the_public_handlers()
    {
        var options = server.Options();
        // The retry handler is outermost and the signing handler sits inside it. Each resent
        // attempt therefore passes through signing again before reaching the socket handler.
        var http = new HttpClient(new Http.RalratecRetryHandler(options)
        {
            InnerHandler = new Http.RalratecSigningHandler(null) { InnerHandler = new SocketsHttpHandler() },
        });

        var me = await new RalratecClient(http, Microsoft.Extensions.Options.Options.Create(options)).WhoAmIAsync();

        Assert.Equal("org_local", me.KeyOrganizationId);
    }

    [Fact]
    public async Task A_wrong_key_or_signature_is_refused_with_the_correlation_id()
    {
        var badKey = server.Options();
        // Each copy of the options changes exactly one thing, so the two refusals can be told
        // apart: UNAUTHORIZED for the key and INVALID_SIGNATURE for the secret.
        badKey.ApiKey = "wrong";
        var badSecret = server.Options();
        badSecret.SigningSecret = "other";

        var key = await Assert.ThrowsAsync<RalratecApiException>(() => RalratecClient.Create(badKey).WhoAmIAsync());
        var signature = await Assert.ThrowsAsync<RalratecApiException>(() => RalratecClient.Create(badSecret).WhoAmIAsync());

        Assert.Equal((401, "UNAUTHORIZED"), (key.Status, key.Code));
        Assert.Equal((401, "INVALID_SIGNATURE"), (signature.Status, signature.Code));
        Assert.False(string.IsNullOrEmpty(key.CorrelationId));
    }

    [Fact]
    public async Task Send_a_raw_request()
    {
        // SubOrgId on a single raw request is expected to scope just that request, as shown by the
        // organisationId in the returned body.
        using var response = await server.Client().SendAsync(new RalratecRequest(HttpMethod.Get, "/whoami") { SubOrgId = "sub-raw" });

        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("sub-raw", body.RootElement.GetProperty("organizationId").GetString());
        Assert.True(response.Headers.Contains("x-correlation-id"));
        // A null request is rejected with ArgumentNullException rather than being sent.
        await Assert.ThrowsAsync<ArgumentNullException>(() => server.Client().SendAsync(null!));
    }

    [Fact]
    public async Task Failures_arrive_as_api_exceptions()
    {
        IRalratecClient client = server.Client();

        var missing = await Assert.ThrowsAsync<RalratecApiException>(() => client.GetAgentAsync("agt_missing"));
        var invalid = await Assert.ThrowsAsync<RalratecApiException>(() => client.CreateAgentAsync(new AgentSpecInput()));
        var options = server.Options();
        // Nothing answers at this base URL. The failure is expected to arrive with status 0, the
        // network error code, and IsTransient set.
        options.BaseUrl = "http://127.0.0.1:1/";
        var unreachable = await Assert.ThrowsAsync<RalratecApiException>(() => RalratecClient.Create(options).WhoAmIAsync());

        Assert.Equal((404, "NOT_FOUND", false), (missing.Status, missing.Code, missing.IsTransient));
        Assert.False(string.IsNullOrEmpty(missing.CorrelationId));
        Assert.Equal((400, "VALIDATION_ERROR"), (invalid.Status, invalid.Code));
        Assert.Equal("name", invalid.GetExtra("issues")!.Value[0].GetProperty("field").GetString());
        Assert.Equal((0, RalratecApiException.NetworkErrorCode, true), (unreachable.Status, unreachable.Code, unreachable.IsTransient));
    }

    [Fact]
    public async Task Register_a_video()
    {
        IRalratecClient client = server.Client();

        // A 20 MiB upload is expected in multipart mode with 3 parts.
        var started = await client.Videos.CreateAsync(new RalratecVideoUpload("Demo", "demo.mp4", "video/mp4", 20L * 1024 * 1024) { Description = "A demo" });
        // A zero-byte upload is refused, and its issue names the field "bytes".
        var empty = await Assert.ThrowsAsync<RalratecApiException>(() => client.Videos.CreateAsync(new RalratecVideoUpload("Demo", "demo.mp4", "video/mp4", 0)));

        Assert.Equal(("Demo", "A demo", "UPLOADING", 20L * 1024 * 1024), (started.Video.Title, started.Video.Description, started.Video.Status, started.Video.SourceBytes));
        Assert.Equal(("multipart", 3), (started.Upload.Mode, started.Upload.Parts));
        // Parts must equal the source size divided by PartSize, rounded up. With 20 MiB and 3
        // parts, PartSize must be at least 20/3 MiB and under 10 MiB.
        Assert.Equal(started.Upload.Parts, (int)Math.Ceiling(started.Video.SourceBytes / (double)started.Upload.PartSize));
        Assert.Equal("bytes", empty.GetExtra("issues")!.Value[0].GetProperty("field").GetString());
        await Assert.ThrowsAsync<ArgumentNullException>(() => client.Videos.CreateAsync(null!));
    }
}
