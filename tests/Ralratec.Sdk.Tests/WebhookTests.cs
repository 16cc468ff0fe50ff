/*
 * Checks the webhook signature scheme and event parsing. Sign writes a header t=<Unix
 * milliseconds>,v1=<lowercase hex HMAC-SHA256 of the timestamp, a dot and the body>. Deliver
 * serializes an event envelope, signs it at the current time and hands it to Parse. One test reads
 * typed events out of delivered envelopes; the others probe Verify with shifted clocks, a changed
 * body, another secret, and reordered or malformed headers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk.Tests;

/// <summary>Receiving webhooks, and the signature rules they rest on.</summary>
public sealed class WebhookTests
{
    private const string Secret = "whsec";

    /// <summary>
    /// For a time 1000 ms after the epoch, the signed text is "1000." followed by the body, and the
    /// header starts t=1000.
    /// </summary>
    private static string Sign(string body, DateTimeOffset at, string secret = Secret)
    {
        var t = at.ToUnixTimeMilliseconds().ToString();
        // The digest must be lowercase hex: the test that uppercases only the digest expects
        // Verify to fail.
        return "t=" + t + ",v1=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(t + "." + body)));
    }

    /// <summary>
    /// Signing at the current time keeps each envelope inside the verification window. The
    /// anonymous object's property names become the JSON keys exactly as written.
    /// </summary>
    private static RalratecWebhookEvent Deliver(string type, object data)
    {
        var body = JsonSerializer.Serialize(new { id = "evt_1", type, created_at = "2026-12-01T10:00:00Z", data });
        return RalratecWebhooks.Parse(Secret, Sign(body, DateTimeOffset.UtcNow), body);
    }

    [Fact]
    public void Receive_webhooks()
    {
        var received = WhatsAppMessageReceived.Read(Deliver("whatsapp.message.received", new
        {
            message_id = "wamid.1", conversation_id = "cv_1", number_id = "num_1", from = "+15550100002", end_user_ref = "u-1",
            type = "text", text = "Hi", has_media = false, reply = new { kind = "button", id = "yes", title = "Yes" },
        }));
        var call = WhatsAppCallEvent.Read(Deliver(WhatsAppCallEvent.EndedType, new
        {
            call_id = "call_1", number_id = "num_1", direction = "user_initiated", status = "ended", end_reason = "answered", duration_seconds = 42,
        }));
        var permission = WhatsAppCallPermissionUpdated.Read(Deliver(WhatsAppCallPermissionUpdated.EventType, new
        {
            conversation_id = "cv_1", status = "approved", permanent = true,
        }));
        var run = WhatsAppSequenceRun.Read(Deliver("whatsapp.sequence.completed", new
        {
            id = "run_1", sequenceId = "seq_1", version = 2, status = "completed", score = 80, passed = true,
        }));

        Assert.Equal(("wamid.1", "Hi", "yes"), (received.MessageId, received.Text, received.Reply!.Id));
        Assert.Equal(("call_1", "answered", 42), (call.CallId, call.EndReason, call.DurationSeconds));
        Assert.Equal(("approved", true), (permission.Status, permission.Permanent));
        Assert.Equal(("run_1", 2, 80, true), (run.Id, run.Version, run.Score, run.Passed));
        // A reader given an envelope of another event type throws ArgumentException instead of
        // reading its data.
        Assert.Throws<ArgumentException>(() => WhatsAppCallEvent.Read(Deliver("whatsapp.message.received", new { })));
        Assert.Throws<ArgumentException>(() => WhatsAppSequenceRun.Read(Deliver(WhatsAppCallEvent.EndedType, new { })));
        // A header that fails the check makes Parse throw InvalidOperationException rather than
        // return an event.
        Assert.Throws<InvalidOperationException>(() => RalratecWebhooks.Parse(Secret, "t=1,v1=00", "{}"));
    }

    [Fact]
    public void A_signature_holds_only_for_its_secret_body_and_time()
    {
        var now = DateTimeOffset.UtcNow;
        const string body = """{"id":"evt_2"}""";
        var signed = Sign(body, now);

        // Four minutes later passes, while six minutes later or earlier fails, so the default
        // tolerance lies between four and six minutes.
        Assert.True(RalratecWebhooks.Verify(Secret, signed, body, now: now.AddMinutes(4)));
        Assert.False(RalratecWebhooks.Verify(Secret, signed, body, now: now.AddMinutes(6)));
        Assert.False(RalratecWebhooks.Verify(Secret, signed, body, now: now.AddMinutes(-6)));
        // An explicit one-hour tolerance widens the window enough to accept thirty minutes.
        Assert.True(RalratecWebhooks.Verify(Secret, signed, body, TimeSpan.FromHours(1), now.AddMinutes(30)));
        // A single extra space changes the signed bytes, so the digest no longer matches.
        Assert.False(RalratecWebhooks.Verify(Secret, signed, body + " ", now: now));
        Assert.False(RalratecWebhooks.Verify("other", signed, body, now: now));
        Assert.False(RalratecWebhooks.Verify(Secret, signed.ToUpperInvariant().Replace("T=", "t=").Replace("V1=", "v1="), body, now: now));
    }

    [Fact]
    public void The_signature_header_is_read_key_by_key()
    {
        var now = DateTimeOffset.UtcNow;
        const string body = "{}";
        var signed = Sign(body, now);
        var (t, v1) = (signed.Split(',')[0], signed.Split(',')[1]);

        // Keys are found by name, so their order does not matter and an unknown v0 entry is
        // skipped.
        Assert.True(RalratecWebhooks.Verify(Secret, "v0=x," + v1 + "," + t, body, now: now));
        // When the header has several v1 entries, one matching digest is enough.
        Assert.True(RalratecWebhooks.Verify(Secret, "v1=00," + signed, body, now: now));
        Assert.False(RalratecWebhooks.Verify(Secret, t, body, now: now));
        // Negative and far-future timestamps both return false rather than throw.
        Assert.False(RalratecWebhooks.Verify(Secret, "t=-5," + v1, body, now: now));
        Assert.False(RalratecWebhooks.Verify(Secret, "t=999999999999999999," + v1, body, now: now));
        Assert.False(RalratecWebhooks.Verify(Secret, "", body, now: now));
        // An empty secret is a caller error, so Verify throws instead of returning false.
        Assert.Throws<ArgumentException>(() => RalratecWebhooks.Verify("", signed, body));
    }
}
