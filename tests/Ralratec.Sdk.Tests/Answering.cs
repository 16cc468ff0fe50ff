using System.Net;
using System.Text;

namespace Ralratec.Sdk.Tests;

/// <summary>A transport that answers as a server would and keeps every request with its body.</summary>
internal sealed class Answering(Func<HttpRequestMessage, int, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    public Answering(Func<HttpRequestMessage, int, Task<HttpResponseMessage>> answer)
        : this((request, n, _) => answer(request, n))
    {
    }

    /// <summary>Answers every request with one status and JSON body.</summary>
    public Answering(int status, string body = "{}")
        : this((_, _) => Task.FromResult(Json(status, body)))
    {
    }

    public List<HttpRequestMessage> Seen { get; } = new();

    /// <summary>The body of each request in <see cref="Seen"/>, read as it was sent.</summary>
    public List<string?> Bodies { get; } = new();

    public static HttpResponseMessage Json(int status, string body = "{}") =>
        new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Seen.Add(request);
        Bodies.Add(request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken));
        return await answer(request, Seen.Count, cancellationToken);
    }
}
