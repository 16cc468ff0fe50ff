/*
 * Tests the client's request pipeline without a network. Each test gives RalratecClient.Create an
 * Answering handler that scripts the replies and keeps every request it receives in Seen, so the
 * tests can count attempts and read headers. The tests cover option validation, the headers each
 * request carries including the HMAC signature, and which requests are resent after a 503, a 429
 * or a transport failure. They also cover how the per-attempt timeout, the total timeout and the
 * caller's cancellation end a request, and how an error body maps onto RalratecApiException.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Ralratec.Sdk.Tests;

/// <summary>The client's pipeline against a handler that answers as the server would.</summary>
public sealed class PipelineTests
{
    /// <summary>
    /// Leaving the secret null gives options that produce unsigned requests, as
    /// Unsigned_without_a_secret checks.
    /// </summary>
    private static RalratecOptions Options(string? secret = null) =>
        new() { ApiKey = "key", BaseUrl = "http://ralratec.test/", SigningSecret = secret };

    private const string WhoAmIBody =
        """{"organizationId":"org","keyOrganizationId":"org","environment":"test","scopes":[],"serverTime":"2026-01-01T00:00:00Z"}""";

    [Fact]
    public void Options_report_every_problem_in_one_message()
    {
        // Three of these settings are invalid. The message must name ApiKey, BaseUrl and Timeout
        // but not TotalTimeout, so an infinite total timeout is accepted while a zero per-attempt
        // timeout is not.
        var options = new RalratecOptions { ApiKey = "", BaseUrl = "ftp://x", Timeout = TimeSpan.Zero, TotalTimeout = Timeout.InfiniteTimeSpan };

        var error = Assert.Throws<ArgumentException>(() => RalratecClient.Create(options));

        Assert.Contains("ApiKey", error.Message);
        Assert.Contains("BaseUrl", error.Message);
        Assert.Contains("Timeout must", error.Message);
        Assert.DoesNotContain("TotalTimeout", error.Message);
        // The defaults from Options() produce no validation problems at all.
        Assert.Empty(Options().Validate());
    }

    [Fact]
    public async Task Requests_carry_key_signature_sub_org_and_correlation()
    {
        var server = new Answering((_, _) => Task.FromResult(Answering.Json(200, WhoAmIBody)));
        var client = RalratecClient.Create(Options("s3cret"), server);
        // A started W3C activity. The correlation header of the first request must equal its trace
        // id in hex.
        using var activity = new Activity("test").SetIdFormat(ActivityIdFormat.W3C).Start();

        await client.WithSubOrg("sub-1").WhoAmIAsync();
        await client.WithSubOrg("sub-1").ForParentOrg().WhoAmIAsync();

        var first = server.Seen[0];
        Assert.Equal("Bearer key", first.Headers.Authorization!.ToString());
        Assert.Equal("sub-1", first.Headers.GetValues("X-Ralratec-Sub-Org").Single());
        Assert.Equal(activity.TraceId.ToHexString(), first.Headers.GetValues("x-correlation-id").Single());
        Assert.False(server.Seen[1].Headers.Contains("X-Ralratec-Sub-Org"));

        var signature = first.Headers.GetValues("X-Ralratec-Signature").Single();
        // The header has the form "t=<t>,v1=<hex>". Taking [2..] of the first comma-separated
        // piece strips the "t=" prefix.
        var t = signature.Split(',')[0][2..];
        // The signature is recomputed as lowercase hex HMAC-SHA256, keyed by the secret, over
        // "<t>.<method>.<path>". The signed path includes the "/api/sdk/v1" prefix even though the
        // call was only WhoAmIAsync.
        var expected = Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes("s3cret"), Encoding.UTF8.GetBytes(t + ".GET./api/sdk/v1/whoami")));
        Assert.Equal("t=" + t + ",v1=" + expected, signature);
    }

    [Fact]
    public async Task Unsigned_without_a_secret()
    {
        var server = new Answering((_, _) => Task.FromResult(Answering.Json(200, WhoAmIBody)));

        await RalratecClient.Create(Options(), server).WhoAmIAsync();

        Assert.False(server.Seen[0].Headers.Contains("X-Ralratec-Signature"));
    }

    [Fact]
    public async Task Safe_requests_are_resent_after_a_503_and_others_are_not()
    {
        var server = new Answering((_, n) => Task.FromResult(n % 2 == 1 ? Answering.Json(503) : Answering.Json(200, "{}")));
        IRalratecClient client = RalratecClient.Create(Options("s"), server);

        using (var get = await client.SendAsync(new RalratecRequest(HttpMethod.Get, "ping")))
        {
            Assert.Equal(HttpStatusCode.OK, get.StatusCode);
        }

        using (var keyed = await client.SendAsync(new RalratecRequest(HttpMethod.Post, "ping") { IdempotencyKey = "k" }))
        {
            Assert.Equal(HttpStatusCode.OK, keyed.StatusCode);
        }

        using (var bare = await client.SendAsync(new RalratecRequest(HttpMethod.Post, "ping")))
        {
            Assert.Equal(HttpStatusCode.ServiceUnavailable, bare.StatusCode);
        }

        Assert.Equal(5, server.Seen.Count);
        // Index 3 is the resent keyed POST, so the idempotency key is carried on the retry too.
        Assert.Equal("k", server.Seen[3].Headers.GetValues("Idempotency-Key").Single());
    }

    [Fact]
    public async Task Retry_after_is_waited_and_the_last_answer_reaches_the_caller()
    {
        var server = new Answering((_, _) =>
        {
            var busy = Answering.Json(429, """{"code":"RATE_LIMITED","error":"slow down"}""");
            // Every reply asks for a one second wait.
            busy.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(1));
            return Task.FromResult(busy);
        });
        var clock = Stopwatch.StartNew();

        var error = await Assert.ThrowsAsync<RalratecApiException>(() => RalratecClient.Create(Options(), server).WhoAmIAsync());

        // Three attempts with two waits of at least one second each should take at least 2 s. The
        // check uses 1.9 s rather than exactly 2 s.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(1.9), clock.Elapsed.ToString());
        Assert.Equal(3, server.Seen.Count);
        // After the last attempt, the final 429 reaches the caller as an exception carrying its
        // status and code, not as a response.
        Assert.Equal(429, error.Status);
        Assert.Equal("RATE_LIMITED", error.Code);
    }

    [Fact]
    public async Task A_transport_failure_is_resent_and_the_last_one_is_a_network_error()
    {
        var server = new Answering((_, _) => throw new HttpRequestException("refused"));

        var error = await Assert.ThrowsAsync<RalratecApiException>(() => RalratecClient.Create(Options(), server).WhoAmIAsync());

        Assert.Equal(3, server.Seen.Count);
        Assert.Equal(RalratecApiException.NetworkErrorCode, error.Code);
        Assert.True(error.IsTransient);
    }

    [Fact]
    public async Task The_total_timeout_ends_the_retries_as_timeout()
    {
        // Each attempt would hang for 10 s unless the pipeline's token cancels it. With a 300 ms
        // per-attempt limit and a 500 ms total, the total cuts the retries short. The result is
        // TimeoutCode with status 0, well under 3 s.
        var server = new Answering(async (_, _, ct) => { await Task.Delay(TimeSpan.FromSeconds(10), ct); return Answering.Json(200); });
        var options = Options();
        options.Timeout = TimeSpan.FromMilliseconds(300);
        options.TotalTimeout = TimeSpan.FromMilliseconds(500);
        var clock = Stopwatch.StartNew();

        var error = await Assert.ThrowsAsync<RalratecApiException>(() => RalratecClient.Create(options, server).WhoAmIAsync());

        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3), clock.Elapsed.ToString());
        Assert.Equal(RalratecApiException.TimeoutCode, error.Code);
        Assert.Equal(0, error.Status);
        Assert.StartsWith("Ralratec did not answer within the total timeout", error.Message);
    }

    [Fact]
    public async Task The_callers_cancellation_is_not_retried_or_mapped()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        // The handler waits on the caller's token, not the pipeline's. When it fires after 200 ms,
        // an OperationCanceledException reaches the caller after a single attempt, with no retry
        // and no mapping.
        var server = new Answering(async (_, _) => { await Task.Delay(TimeSpan.FromSeconds(10), cancel.Token); return Answering.Json(200); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RalratecClient.Create(Options(), server).WhoAmIAsync(cancel.Token));

        Assert.Single(server.Seen);
    }

    [Fact]
    public async Task An_error_body_maps_to_status_code_retry_after_and_correlation()
    {
        var server = new Answering((_, _) =>
        {
            // In the body, "error" becomes Message and "retryAfter" in seconds becomes RetryAfter.
            // Fields the exception does not model, such as "issues", stay readable through
            // GetExtra.
            var conflict = Answering.Json(409, """{"code":"CONFLICT","error":"Session ended.","retryAfter":2.5,"issues":[{"field":"x"}]}""");
            conflict.Headers.Add("x-correlation-id", "corr-1");
            return Task.FromResult(conflict);
        });

        var error = await Assert.ThrowsAsync<RalratecApiException>(() =>
            RalratecClient.Create(Options(), server).GetAgentAsync("a1"));

        Assert.Equal(409, error.Status);
        Assert.Equal("CONFLICT", error.Code);
        Assert.Equal("Session ended.", error.Message);
        Assert.Equal(TimeSpan.FromSeconds(2.5), error.RetryAfter);
        Assert.Equal("corr-1", error.CorrelationId);
        Assert.Equal("x", error.GetExtra("issues")!.Value[0].GetProperty("field").GetString());
        // A 409 conflict is not transient, unlike the network failure above.
        Assert.False(error.IsTransient);
        // GetExtra returns null for a field the body did not contain.
        Assert.Null(error.GetExtra("missing"));
    }
}
