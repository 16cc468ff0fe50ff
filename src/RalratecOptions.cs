namespace Ralratec.Sdk;

/// <summary>
/// Settings of a <see cref="RalratecClient"/>: where the API is, how the client authenticates and
/// how long each kind of call may take.
/// </summary>
public sealed class RalratecOptions
{
    /// <summary>The API key, sent as a bearer token on every request.</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>Secret that signs every request (<c>X-Ralratec-Signature</c>); null sends none.</summary>
    public string? SigningSecret { get; set; }

    /// <summary>
    /// Absolute http or https URL of the Ralratec API. There is no default, so a client never
    /// talks to a host its caller did not name.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Sub-organization every request acts for; null acts for the key's own organization.</summary>
    public string? SubOrgId { get; set; }

    /// <summary>Time one attempt of an ordinary call may take to answer.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Time one attempt of a streaming call may take to start answering.</summary>
    public TimeSpan StreamTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>Time one attempt of an upload may take.</summary>
    public TimeSpan UploadTimeout { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Time all attempts of one call may take together, retry waits included. The default leaves
    /// room for one whole upload attempt.
    /// </summary>
    public TimeSpan TotalTimeout { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>Yields one message for each problem with these settings; none when they are usable.</summary>
    public IEnumerable<string> Validate()
    {
        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            yield return "ApiKey is required.";
        }

        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            yield return "BaseUrl must be an absolute http or https URL.";
        }

        foreach (var (name, value) in new[]
        {
            (nameof(Timeout), Timeout),
            (nameof(StreamTimeout), StreamTimeout),
            (nameof(UploadTimeout), UploadTimeout),
            (nameof(TotalTimeout), TotalTimeout),
        })
        {
            if (value <= TimeSpan.Zero && value != System.Threading.Timeout.InfiniteTimeSpan)
            {
                yield return name + " must be positive or Timeout.InfiniteTimeSpan.";
            }
        }
    }
}
