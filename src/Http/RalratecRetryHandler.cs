using System.Diagnostics;

namespace Ralratec.Sdk.Http;

/// <summary>
/// Bounds every attempt and all attempts together, and resends a request that is safe to resend
/// after a transport failure, an attempt timeout, a 429 or a 5xx.
/// </summary>
public sealed class RalratecRetryHandler : DelegatingHandler
{
    /// <summary>Time one attempt may take to receive the response headers.</summary>
    public static readonly HttpRequestOptionsKey<TimeSpan> AttemptTimeoutOption = new("Ralratec.AttemptTimeout");

    /// <summary>Time all attempts of the request may take together, waits included.</summary>
    public static readonly HttpRequestOptionsKey<TimeSpan> TotalTimeoutOption = new("Ralratec.TotalTimeout");

    /// <summary>Attempts per request, the first included.</summary>
    private const int MaxAttempts = 3;

    private static readonly TimeSpan FirstBackoff = TimeSpan.FromMilliseconds(250);

    private readonly RalratecOptions _options;

    /// <summary>Creates the handler; a request without its own timeouts takes these options'.</summary>
    public RalratecRetryHandler(RalratecOptions options) =>
        _options = options ?? throw new ArgumentNullException(nameof(options));

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var attemptTimeout = request.Options.TryGetValue(AttemptTimeoutOption, out var a) ? a : _options.Timeout;
        var totalTimeout = request.Options.TryGetValue(TotalTimeoutOption, out var t) ? t : _options.TotalTimeout;
        var resendable = IsResendable(request);

        using var total = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (totalTimeout != Timeout.InfiniteTimeSpan)
        {
            total.CancelAfter(totalTimeout);
        }

        var clock = Stopwatch.StartNew();
        for (var attempt = 1; ; attempt++)
        {
            var last = !resendable || attempt == MaxAttempts;
            TimeSpan wait;
            using (var bound = CancellationTokenSource.CreateLinkedTokenSource(total.Token))
            {
                if (attemptTimeout != Timeout.InfiniteTimeSpan)
                {
                    bound.CancelAfter(attemptTimeout);
                }

                try
                {
                    var response = await base.SendAsync(request, bound.Token).ConfigureAwait(false);
                    var status = (int)response.StatusCode;
                    if (last || (status != 429 && status < 500))
                    {
                        return response;
                    }

                    wait = RalratecApiException.ParseRetryAfter(response.Headers.RetryAfter) ?? Backoff(attempt);
                    if (!Fits(clock, wait, totalTimeout))
                    {
                        // Waiting would overrun the total, so this answer is the last one.
                        return response;
                    }

                    response.Dispose();
                }
                catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
                {
                    if (total.IsCancellationRequested)
                    {
                        throw TotalTimeoutExceeded(totalTimeout, ex);
                    }

                    if (last)
                    {
                        throw new OperationCanceledException(
                            "Ralratec did not answer within the attempt timeout of " + attemptTimeout + ".", ex);
                    }

                    wait = Backoff(attempt);
                }
                catch (HttpRequestException) when (!last)
                {
                    wait = Backoff(attempt);
                }
            }

            if (!Fits(clock, wait, totalTimeout))
            {
                throw TotalTimeoutExceeded(totalTimeout, null);
            }

            try
            {
                await Task.Delay(wait, total.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw TotalTimeoutExceeded(totalTimeout, ex);
            }
        }
    }

    /// <summary>
    /// Only a request whose repeat cannot do twice what it does once: the idempotent methods, or
    /// any request the server can match to an earlier one by its Idempotency-Key.
    /// </summary>
    private static bool IsResendable(HttpRequestMessage request) =>
        request.Method == HttpMethod.Get
        || request.Method == HttpMethod.Head
        || request.Method == HttpMethod.Put
        || request.Method == HttpMethod.Delete
        || request.Headers.Contains("Idempotency-Key");

    /// <summary>250 ms, then 500 ms: short, and growing with each failed attempt.</summary>
    private static TimeSpan Backoff(int attempt) => FirstBackoff * (1 << (attempt - 1));

    private static OperationCanceledException TotalTimeoutExceeded(TimeSpan totalTimeout, Exception? inner) =>
        new("Ralratec did not answer within the total timeout of " + totalTimeout + ".", inner);

    private static bool Fits(Stopwatch clock, TimeSpan wait, TimeSpan totalTimeout) =>
        totalTimeout == Timeout.InfiniteTimeSpan || clock.Elapsed + wait < totalTimeout;
}
