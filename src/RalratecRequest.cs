namespace Ralratec.Sdk;

/// <summary>
/// One call to the Ralratec API, as <see cref="IRalratecClient.SendAsync"/> sends it: a method and
/// a path relative to <c>api/sdk/v1/</c>, plus the headers the client turns its settings into.
/// </summary>
public sealed class RalratecRequest
{
    /// <summary>Creates a request with no body.</summary>
    public RalratecRequest(HttpMethod method, string path)
    {
        Method = method ?? throw new ArgumentNullException(nameof(method));
        Path = path ?? throw new ArgumentNullException(nameof(path));
    }

    /// <summary>The HTTP method.</summary>
    public HttpMethod Method { get; }

    /// <summary>The path and query, relative to the API prefix.</summary>
    public string Path { get; }

    /// <summary>The body, or null for none.</summary>
    public HttpContent? Content { get; set; }

    /// <summary>Sent as <c>Idempotency-Key</c>; it also makes a POST safe to resend.</summary>
    public string? IdempotencyKey { get; set; }

    /// <summary>Sent as <c>X-Ralratec-End-User</c>.</summary>
    public string? EndUserRef { get; set; }

    /// <summary>The media type asked for; JSON when null.</summary>
    public string? Accept { get; set; }

    /// <summary>Sub-organization for this request only; an empty string sends none.</summary>
    public string? SubOrgId { get; set; }

    /// <summary>Time one attempt may take, instead of the client's default.</summary>
    public TimeSpan? Timeout { get; set; }
}
