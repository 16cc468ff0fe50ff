namespace Ralratec.Sdk.Tests;

/// <summary>Job 1: set up a client and check its wiring, against the stand-in.</summary>
[Collection(StandInCollection.Name)]
public sealed class ClientJobTests(StandInServer server)
{
    [Fact]
    public async Task A_client_reports_who_it_acts_for()
    {
        IRalratecClient client = server.Client();

        var parent = await client.WhoAmIAsync();
        var sub = await client.WithSubOrg("sub-7").WhoAmIAsync();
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
        badKey.ApiKey = "wrong";
        var badSecret = server.Options();
        badSecret.SigningSecret = "other";

        var key = await Assert.ThrowsAsync<RalratecApiException>(() => RalratecClient.Create(badKey).WhoAmIAsync());
        var signature = await Assert.ThrowsAsync<RalratecApiException>(() => RalratecClient.Create(badSecret).WhoAmIAsync());

        Assert.Equal((401, "UNAUTHORIZED"), (key.Status, key.Code));
        Assert.Equal((401, "INVALID_SIGNATURE"), (signature.Status, signature.Code));
        Assert.False(string.IsNullOrEmpty(key.CorrelationId));
    }
}
