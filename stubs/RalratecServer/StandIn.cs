// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace RalratecServer;

/// <summary>Builds the stand-in: its settings, the checks every request passes, and its routes.</summary>
public static class StandIn
{
    /// <summary>The key a client uses unless <c>Ralratec:ApiKey</c> says otherwise.</summary>
    public const string DefaultApiKey = "rk_test_local";

    /// <summary>
    /// Builds the app from command-line style arguments (<c>--urls</c>, <c>--Ralratec:ApiKey=…</c>).
    /// It listens on http://127.0.0.1:5080 unless told otherwise, and only ever on loopback.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var host = new Uri(url).Host;
            if (host != "localhost" && !(IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
            {
                throw new ArgumentException("The stand-in listens on loopback only, not on " + url + ".");
            }
        }

        builder.WebHost.UseUrls(urls);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
        builder.Services.AddSingleton(new Store(builder.Configuration));

        var app = builder.Build();
        var settings = app.Configuration.GetSection("Ralratec");
        var apiKey = settings["ApiKey"] is { Length: > 0 } key ? key : DefaultApiKey;
        var secret = settings["SigningSecret"];
        var store = app.Services.GetRequiredService<Store>();

        app.Use(async (ctx, next) =>
        {
            var correlation = ctx.Request.Headers["x-correlation-id"].FirstOrDefault() ?? Guid.NewGuid().ToString("N");
            ctx.Response.Headers["x-correlation-id"] = correlation;
            try
            {
                if (ctx.Request.Headers.Authorization.FirstOrDefault() != "Bearer " + apiKey)
                {
                    throw new ApiError(401, "UNAUTHORIZED", "The API key is missing or not valid.");
                }

                if (!string.IsNullOrEmpty(secret) && !SignatureHolds(ctx, secret))
                {
                    throw new ApiError(401, "INVALID_SIGNATURE", "The request signature is missing, stale or wrong.");
                }

                // One request at a time: the store is plain collections, and a client's concurrent
                // bulk sends must see each other's effects in order.
                await store.Gate.WaitAsync(ctx.RequestAborted);
                try
                {
                    await Idempotent(ctx, next, store);
                }
                finally
                {
                    store.Gate.Release();
                }
            }
            catch (Exception ex) when (!ctx.Response.HasStarted && ex is ApiError or JsonException or BadHttpRequestException)
            {
                var error = ex as ApiError ?? new ApiError(400, "VALIDATION_ERROR", "The request body could not be read: " + ex.Message);
                await error.WriteAsync(ctx);
            }
        });

        var api = app.MapGroup("/api/sdk/v1");
        api.MapAgentRoutes();
        api.MapSessionRoutes();
        api.MapMediaRoutes();
        api.MapReportRoutes();
        api.MapCallRoutes();
        api.MapWhatsAppRoutes();
        return app;
    }

    /// <summary>
    /// The signing handler's rule: <c>t=&lt;unix ms&gt;,v1=hex(HMAC-SHA256(secret, "{t}.{METHOD}.{raw target}"))</c>,
    /// with t no further than 5 minutes from now.
    /// </summary>
    private static bool SignatureHolds(HttpContext ctx, string secret)
    {
        var header = ctx.Request.Headers["X-Ralratec-Signature"].FirstOrDefault() ?? "";
        var parts = header.Split(',').Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        if (!parts.TryGetValue("t", out var t) || !parts.TryGetValue("v1", out var v1) || !long.TryParse(t, out var ms)
            || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms) > 5 * 60 * 1000)
        {
            return false;
        }

        var target = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(t + "." + ctx.Request.Method + "." + target));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Convert.ToHexStringLower(mac)), Encoding.ASCII.GetBytes(v1));
    }

    /// <summary>
    /// A POST with an Idempotency-Key already answered with success gets that answer again, with
    /// <c>replayed</c> set where the answer has one, and the route does not run twice.
    /// </summary>
    private static async Task Idempotent(HttpContext ctx, RequestDelegate next, Store store)
    {
        var key = ctx.Request.Headers["Idempotency-Key"].FirstOrDefault();
        if (!HttpMethods.IsPost(ctx.Request.Method) || string.IsNullOrEmpty(key))
        {
            await next(ctx);
            return;
        }

        var slot = ctx.Request.Path + "#" + key;
        if (store.Replays.TryGetValue(slot, out var seen))
        {
            var node = seen.Body.Length > 0 ? System.Text.Json.Nodes.JsonNode.Parse(seen.Body) : null;
            if (node is System.Text.Json.Nodes.JsonObject obj && obj.ContainsKey("replayed"))
            {
                obj["replayed"] = true;
            }

            ctx.Response.StatusCode = seen.Status;
            ctx.Response.ContentType = seen.ContentType;
            await ctx.Response.Body.WriteAsync(node is null ? seen.Body : Encoding.UTF8.GetBytes(node.ToJsonString()));
            return;
        }

        var original = ctx.Response.Body;
        using var buffer = new MemoryStream();
        ctx.Response.Body = buffer;
        try
        {
            await next(ctx);
        }
        finally
        {
            ctx.Response.Body = original;
        }

        if (ctx.Response.StatusCode is >= 200 and < 300)
        {
            store.Replays[slot] = (ctx.Response.StatusCode, ctx.Response.ContentType, buffer.ToArray());
        }

        buffer.Position = 0;
        await buffer.CopyToAsync(original);
    }
}
