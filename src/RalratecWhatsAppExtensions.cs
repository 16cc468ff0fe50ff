using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk;

/// <summary>Pagination and bulk sending for the WhatsApp surface.</summary>
public partial class RalratecWhatsApp
{
    /// <summary>
    /// Starts several conversations, a few at a time, waiting while the rate limit says so. The
    /// results arrive as the items finish, not necessarily in input order.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Some rejections are not errors but instructions: a 429 that carries a retry delay is
    /// waited out (the delay plus up to 20% jitter) and retried, as long as the total wait stays
    /// within <see cref="WhatsAppBulkOptions.MaxWait" />. The bulk stop codes stop the whole run —
    /// sending the remaining items would only produce the same rejection. Every other
    /// failure belongs to its item alone.
    /// </para>
    /// <para>
    /// Provider limit rejections and transient 5xx responses are deliberately not retried
    /// automatically here; the item fails and its idempotency key makes an explicit resend or
    /// scheduled retry safe.
    /// </para>
    /// <para>
    /// Disposing the enumerator early stops new items, waits for the in-flight ones and never
    /// leaks a task.
    /// </para>
    /// </remarks>
    /// <param name="numberId">The WhatsApp number that sends.</param>
    /// <param name="items">What to send, in order.</param>
    /// <param name="options">Concurrency and key prefix; defaults when not given.</param>
    /// <param name="cancellationToken">Token used to cancel the run.</param>
    /// <example>
    /// <code>
    /// await foreach (WhatsAppBulkOutcome outcome in client.WhatsApp.SendTemplatesAsync("number", items))
    /// {
    ///     Console.WriteLine(outcome.Item.Id + ": " + outcome.Result?.Id);
    /// }
    /// </code>
    /// </example>
    /// <exception cref="ArgumentException"><paramref name="numberId"/> is empty.</exception>
    public async IAsyncEnumerable<WhatsAppBulkOutcome> SendTemplatesAsync(
        string numberId,
        IAsyncEnumerable<WhatsAppBulkTemplate> items,
        WhatsAppBulkOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // These checks run on the first MoveNextAsync, not at call time, because this method is an
        // async iterator.
        Required(numberId, nameof(numberId));
        if (items is null)
        {
            throw new ArgumentNullException(nameof(items));
        }

        WhatsAppBulkOptions o = options ?? new WhatsAppBulkOptions();
        int concurrency = Math.Max(1, o.Concurrency);
        // Capacity equals concurrency. When the consumer reads slowly, workers wait in WriteAsync,
        // so at most that many outcomes sit unread.
        var outcomes = Channel.CreateBounded<WhatsAppBulkOutcome>(concurrency);
        // stop ends intake on a stop code or an early exit. Sends receive the caller's token
        // instead, so items already in flight still finish.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cancelled only when the consumer leaves, releasing workers that are blocked writing to a
        // full channel.
        using var abandoned = new CancellationTokenSource();
        var gate = new BulkGate();
        Task pump = Task.Run(async () =>
        {
            try
            {
                await Parallel.ForEachAsync(
                    items,
                    new ParallelOptions { MaxDegreeOfParallelism = concurrency, CancellationToken = stop.Token },
                    async (item, _) =>
                    {
                        WhatsAppBulkOutcome outcome = await SendOneAsync(numberId, item, o, gate, cancellationToken)
                            .ConfigureAwait(false);
                        if (outcome.Stopped)
                        {
                            stop.Cancel();
                        }

                        await outcomes.Writer.WriteAsync(outcome, abandoned.Token).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                outcomes.Writer.TryComplete();
            }
            catch (OperationCanceledException)
            {
                // Intake stopped by a stop code, by disposal or by the caller completes the
                // channel normally. Caller cancellation is rethrown after the loop.
                outcomes.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                outcomes.Writer.TryComplete(ex);
            }
        }, CancellationToken.None);

        try
        {
            await foreach (WhatsAppBulkOutcome outcome in outcomes.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                yield return outcome;
            }
        }
        finally
        {
            // Order matters: release blocked writers, stop intake, then await the pump, so no
            // worker outlives the enumerator.
            abandoned.Cancel();
            stop.Cancel();
            await pump.ConfigureAwait(false);
        }

        // Makes a run cancelled by the caller end with OperationCanceledException instead of
        // looking complete.
        cancellationToken.ThrowIfCancellationRequested();
    }

    private static async IAsyncEnumerable<T> PagesAsync<T>(
        Func<string?, Task<Page<T>>> page,
        [EnumeratorCancellation] CancellationToken ct)
    {
        string? cursor = null;
        do
        {
            // Checked before each request. Only a null or empty cursor ends the loop; a page with
            // no items but a cursor still fetches the next one.
            ct.ThrowIfCancellationRequested();
            Page<T> current = await page(cursor).ConfigureAwait(false);
            foreach (T item in current.Items)
            {
                yield return item;
            }

            cursor = current.NextCursor;
        }
        while (!string.IsNullOrEmpty(cursor));
    }
}
