using System;

namespace Ralratec.Sdk;

/// <summary>
/// Helpers to verify and parse incoming Ralratec webhook events.
///
/// Every signed delivery carries a signature header of the form
/// <c>t=&lt;timestamp&gt;,v1=&lt;hex&gt;</c>:
/// - <c>t</c>: Unix timestamp (ms) when Ralratec signed the request.
/// - <c>v1</c>: lowercase hex of
///   <c>HMAC-SHA256(secret, "{timestamp}.{rawBody}")</c>.
///
/// Both checks together close two attacks: forgery (only sender knows
/// secret) and request replay (attacker cannot forge a recent timestamp).
/// </summary>
public static class RalratecWebhooks
{
    /// <summary>
    /// Verifies a webhook's signature and (by default) that the
    /// timestamp is within 5 minutes of now.
    /// </summary>
    /// <param name="secret">
    /// HMAC secret, used as its UTF-8 bytes. Rejects empty/null input
    /// with an error since you almost certainly have a configuration bug.
    /// </param>
    /// <param name="signatureHeader">Raw signature header value.</param>
    /// <param name="rawBody">
    /// The exact bytes Ralratec sent. Don't re-serialise; whitespace
    /// changes produce a different signature.
    /// </param>
    /// <param name="tolerance">
    /// Reject timestamps older/newer than this. Default 5 minutes.
    /// </param>
    /// <param name="now">Override for tests. Defaults to <c>DateTimeOffset.UtcNow</c>.</param>
    public static bool Verify(
        string secret,
        string signatureHeader,
        string rawBody,
        TimeSpan? tolerance = null,
        DateTimeOffset? now = null)
    {
        // A missing secret is a configuration error, so it throws. A bad header is a rejected
        // delivery, so it returns false.
        if (string.IsNullOrEmpty(secret))
        {
            throw new ArgumentException("secret is required.", nameof(secret));
        }
        if (string.IsNullOrEmpty(signatureHeader))
        {
            return false;
        }

        string? signaturePart = null;
        string? timestampPart = null;
        // If a key repeats, the last one wins. Unknown keys are ignored.
        foreach (var kv in signatureHeader.Split(','))
        {
            if (kv.StartsWith("t=", StringComparison.Ordinal))
            {
                timestampPart = kv[2..];
            }
            else if (kv.StartsWith("v1=", StringComparison.Ordinal))
            {
                signaturePart = kv[3..];
            }
        }

        if (
            signaturePart == null
            || timestampPart == null
            || !long.TryParse(timestampPart, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var ts)
            // A timestamp past the last representable date is a bad header, not a crash.
            || ts > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
        )
        {
            return false;
        }

        var nowUtc = now ?? DateTimeOffset.UtcNow;
        // Duration() takes the absolute value, so future timestamps are limited too. With now at
        // 1,000,000 ms and t=1,400,000, age is 400 s, which is over the 300 s default.
        var age = (nowUtc - DateTimeOffset.FromUnixTimeMilliseconds(ts)).Duration();
        if (age > (tolerance ?? TimeSpan.FromMinutes(5)))
        {
            return false;
        }

        using var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(secret));
        var mac = Convert.ToHexString(
            hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{timestampPart}.{rawBody}"))).ToLowerInvariant();

        var expectedBytes = System.Text.Encoding.ASCII.GetBytes(mac);
        var actualBytes = System.Text.Encoding.ASCII.GetBytes(signaturePart);
        // FixedTimeEquals returns false when the lengths differ. Because the expected hex is
        // lowercased, an uppercase v1 value never matches.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    /// <summary>
    /// Verify and decode a webhook event in one call. Throws when the
    /// signature fails rather than returning a nullable.
    /// </summary>
    public static RalratecWebhookEvent Parse(
        string secret,
        string signatureHeader,
        string rawBody,
        TimeSpan? tolerance = null)
    {
        // The age check always runs against the current clock here.
        if (!Verify(secret, signatureHeader, rawBody, tolerance))
        {
            throw new InvalidOperationException("The webhook signature is not valid.");
        }
        // Data is cloned so it stays readable after this document is disposed.
        using var doc = System.Text.Json.JsonDocument.Parse(rawBody);
        var root = doc.RootElement;
        return new RalratecWebhookEvent(
            Id: root.GetProperty("id").GetString()!,
            Type: root.GetProperty("type").GetString()!,
            CreatedAt: root.GetProperty("created_at").GetDateTimeOffset(),
            Data: root.GetProperty("data").Clone()
        );
    }
}

/// <summary>
/// Decoded webhook event. The Data field stays as a
/// <c>JsonElement</c> so callers can pull the payload out using
/// GetProperty / GetString / GetInt32 etc., without an opinionated
/// DTO layer.
/// </summary>
public sealed record RalratecWebhookEvent(
    string Id,
    string Type,
    DateTimeOffset CreatedAt,
    System.Text.Json.JsonElement Data
);
