using Microsoft.AspNetCore.Builder;

namespace Ralratec.Sdk.Tests;

/// <summary>The stand-in server of stubs/, started in this process on a free loopback port.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    /// <summary>The signing secret the shared stand-in checks every request against.</summary>
    public const string Secret = "stand-in-signing-secret";

    private readonly string[] _settings;
    private WebApplication? _app;

    public StandInServer()
        : this(Array.Empty<string>())
    {
    }

    private StandInServer(string[] settings) => _settings = settings;

    public string BaseUrl { get; private set; } = "";

    /// <summary>A stand-in of its own, with settings such as <c>--Ralratec:WhatsApp:BalanceMicro=0</c>.</summary>
    public static async Task<StandInServer> StartAsync(params string[] settings)
    {
        var server = new StandInServer(settings);
        await server.InitializeAsync();
        return server;
    }

    public RalratecOptions Options() => new()
    {
        ApiKey = RalratecServer.StandIn.DefaultApiKey,
        SigningSecret = Secret,
        BaseUrl = BaseUrl,
    };

    public IRalratecClient Client() => RalratecClient.Create(Options());

    public async Task InitializeAsync()
    {
        _app = RalratecServer.StandIn.Build(
            new[] { "--urls", "http://127.0.0.1:0", "--Ralratec:SigningSecret=" + Secret }.Concat(_settings).ToArray());
        await _app.StartAsync();
        BaseUrl = _app.Urls.First() + "/";
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }
}

/// <summary>Test classes in this collection share one stand-in; each makes the records it needs.</summary>
[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandInServer>
{
    public const string Name = "stand-in";
}
