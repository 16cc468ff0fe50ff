using System.Text.Json;

namespace Ralratec.Sdk;

/// <summary>A non-2xx response from the Ralratec API, thrown by <see cref="RalratecClient"/>.</summary>
/// <remarks>Build a <c>RalratecApiException</c> via <see cref="FromResponseAsync"/>.</remarks>
public class RalratecApiException : Exception
{
    /// <summary><see cref="Code"/> when the call timed out before a response came back.</summary>
    public const string TimeoutCode = "TIMEOUT";

    /// <summary><see cref="Code"/> when the transport failed before a response came back.</summary>
    public const string NetworkErrorCode = "NETWORK_ERROR";

    /// <summary>HTTP status code. <b>0 = no response received</b> — the transport failed (DNS
    /// failure, connection refused/reset, TLS error) or the call timed out before a response
    /// came back. With <see cref="Code"/> <see cref="NetworkErrorCode"/> (transport failure) or
    /// <see cref="TimeoutCode"/> (call timeout) — both transient, check <see cref="IsTransient"/>. A
    /// call the caller cancelled is not reported with this type.</summary>
    public int Status { get; }

    /// <summary>Stable error code from the response body (e.g. "RATE_LIMITED"), or
    /// "HTTP_{status}" when the body had none, or <see cref="TimeoutCode"/> / <see cref="NetworkErrorCode"/> when
    /// no response came back (<see cref="Status"/> is 0). A 429 or 5xx is always transient: back
    /// off and retry, honoring <see cref="RetryAfter"/>.</summary>
    public string Code { get; }

    /// <summary>Delay to wait before retrying: the longer of the <c>Retry-After</c> header and the
    /// response body's <c>retryAfter</c> field (seconds as a float, sub-second precision kept).
    /// Null when neither is present or the body value is not a valid 0..1-year value.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>The raw response body as received — the structured error JSON the client parsed
    /// <see cref="Code"/> / <see cref="RetryAfter"/> from (for <c>VALIDATION_ERROR</c> / <c>INVALID_DOC_QUERY</c>
    /// / <c>INVALID_WH_QUERY</c>, the per-field <c>issues</c> a caller can log). Null when the
    /// response had no body.</summary>
    public string? ResponseBody { get; }

    /// <summary>Server correlation id (<c>x-correlation-id</c>). Quote it in a Ralratec
    /// support request: it joins the request log, traces, and the audit log. Null
    /// when the response carried no header.</summary>
    public string? CorrelationId { get; init; }

    /// <summary>True for errors worth retrying: 429 / 5xx, and <see cref="Status"/> 0, the SDK's
    /// transient timeout/network errors.</summary>
    public bool IsTransient => Status == 0 || Status == 429 || Status >= 500;

    /// <summary>
    /// CorrelationId is init-only and not a constructor parameter, so FromResponseAsync sets it in
    /// an object initializer.
    /// </summary>
    public RalratecApiException(int status, string code, string message, TimeSpan? retryAfter = null, string? responseBody = null, Exception? inner = null)
        : base(message, inner) { Status = status; Code = code; RetryAfter = retryAfter; ResponseBody = responseBody; }

    /// <summary>
    /// Read a named top-level field from the response body the client parsed this error out of —
    /// string / number / boolean / null / array / nested-object elements alike (e.g.
    /// <c>issues</c> on a <c>VALIDATION_ERROR</c>). For any other response shape (body
    /// that is not valid JSON or not an object, or no such field)
    /// it is <c>null</c>.
    /// </summary>
    /// <remarks>
    /// The returned element is an independent copy that outlives the response.
    /// </remarks>
    public JsonElement? GetExtra(string name)
    {
        // A null or empty body returns null without parsing. A whitespace-only body reaches Parse,
        // throws JsonException and also returns null.
        if (string.IsNullOrEmpty(ResponseBody)) return null;
        try
        {
            // The document is disposed on return, so the element is cloned to stay readable
            // afterwards.
            using var doc = JsonDocument.Parse(ResponseBody);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(name, out var value)
                    ? value.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    public static async Task<RalratecApiException> FromResponseAsync(HttpResponseMessage response, CancellationToken ct = default)
    {
        string? body = null;
        // A failed body read leaves body null, and the error is still built from the status and
        // headers. A read failure after cancellation is requested propagates instead.
        try { body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch (Exception) when (!ct.IsCancellationRequested) { }

        int status = (int)response.StatusCode;
        // Default when the body gives no string code, e.g. 503 gives "HTTP_503".
        string code = "HTTP_" + status;
        // Falls back to a generic message when the response has no reason phrase.
        string message = string.IsNullOrEmpty(response.ReasonPhrase) ? $"Ralratec returned HTTP {status}." : response.ReasonPhrase;

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Only a string-valued code or error replaces the default; a number or object
                    // leaves it unchanged.
                    if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString()!;
                    if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) message = e.GetString()!;
                }
            }
            catch (JsonException) { /* non-JSON body, keep the HTTP-code defaults */ }
        }

        // The header wins when both are present and it says wait longer; a tight header
        // (a plain 0) never overrides a longer body window.
        var headerDelay = ParseRetryAfter(response.Headers.RetryAfter);
        // The body is parsed a second time here, independently of the code and error parse above.
        var bodyDelay = BodyRetryAfter(body);
        // Example: a 2 s header and a 5.5 s body give 5.5 s. When only one is present, it is used
        // as is. On a tie the body value is taken, which is the same duration.
        var retryAfter = headerDelay.HasValue && bodyDelay.HasValue
            ? (headerDelay.Value > bodyDelay.Value ? headerDelay : bodyDelay)
            : headerDelay ?? bodyDelay;
        // Only the first x-correlation-id value is kept.
        return new RalratecApiException(status, code, message, retryAfter, body) { CorrelationId = response.Headers.TryGetValues("x-correlation-id", out var v) ? v.FirstOrDefault() : null };
    }

    // Body <retryAfter> is seconds as a float — sub-second precision is kept. A bool is
    // not a number; negative values and values of a year or more are ignored.
    internal static TimeSpan? BodyRetryAfter(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // 3.1536e7 is 365 × 86,400 seconds, one year, so exactly one year or more returns
            // null. TryGetDouble rejects numbers outside double range.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("retryAfter", out var el)
                && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var seconds)
                && seconds >= 0 && seconds < 3.1536e7)
                return TimeSpan.FromSeconds(seconds);
        }
        catch (JsonException) { }
        return null;
    }

    // DELTA is seconds to wait; DATE is converted to a delta ("wait until that time") —
    // the caller is told how long to wait, not the instant. Clamp at zero so a slightly
    // past instant reads as "go now".
    internal static TimeSpan? ParseRetryAfter(System.Net.Http.Headers.RetryConditionHeaderValue? header)
    {
        if (header is null) return null;
        if (header.Delta is { } delta) return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        // The wait is measured against the clock when the header is parsed, so a date 30 s ahead
        // gives 30 s however long the caller takes to read RetryAfter.
        if (header.Date is { } date) { var wait = date - DateTimeOffset.UtcNow; return wait < TimeSpan.Zero ? TimeSpan.Zero : wait; }
        return null;
    }
}
