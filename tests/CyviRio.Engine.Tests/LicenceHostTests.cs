/*
 * Exercises the licence flow through the engine host: the trial clock, the overlay gate when the
 * trial ends, and activation and online checks against TestLicenceServer. That server is a
 * loopback HTTP listener that answers whatever each test sets in Reply. TestCertificates signs
 * certificates with a test key pair, and its public key is handed to TestHost, so a successful
 * reply carries a certificate the host accepts. Both helpers are disposed after each test, and the
 * server records the path of the last request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using CyviRio.Engine.Licensing;
using Xunit;

namespace CyviRio.Engine.Tests;

public sealed class LicenceHostTests : IDisposable
{
    private readonly TestCertificates _keys = new();
    private readonly TestLicenceServer _server = new();

    public void Dispose()
    {
        _server.Dispose();
        _keys.Dispose();
    }

    private static readonly string Key = LicenceKey.Prefix + "-0000-0000-0000-0000";

    private static async Task<string> Status(TestHost test) => (string)(await test.Run("getLicence"))!["status"]!;

    [Fact]
    public async Task TrialRunsThenBlocksAndClockBackBlocks()
    {
        using var test = new TestHost();
        var licence = (await test.Run("getLicence"))!;
        // A new trial reports 48 hours left, in ms, and is not blocked.
        Assert.Equal(("trial", 48 * 3600_000L, false), ((string)licence["status"]!, (long)licence["remainingMs"]!, (bool)licence["blocked"]!));

        test.Licence.UtcNow += TimeSpan.FromHours(10);
        Assert.Equal("trial", await Status(test));
        // Setting the clock back 4 h after 10 h of use is caught as clockBack, which blocks.
        test.Licence.UtcNow -= TimeSpan.FromHours(4);
        licence = (await test.Run("getLicence"))!;
        Assert.Equal(("clockBack", true), ((string)licence["status"]!, (bool)licence["blocked"]!));

        // Moving 50 h ahead goes past the 48 h trial.
        test.Licence.UtcNow += TimeSpan.FromHours(50);
        Assert.Equal("ended", await Status(test));
        // Sans clé livrée, l'activation n'est pas prête : rien ne passe l'essai.
        var outcome = (await test.Run("activateLicence", new JsonObject { ["key"] = "0000-0000-0000-0000" }))!["outcome"]!;
        Assert.Equal("notReady", (string)outcome["kind"]!);
    }

    [Fact]
    public async Task AnEndWithTheGameInFrontAsksForTheOverlayThenBlocksOutsideIt()
    {
        using var test = new TestHost();
        int requests = 0;
        // With the game's exe in front when the trial ends, the host asks once for the overlay
        // instead of blocking.
        test.Host.LicenceOverlayRequested += () => requests++;
        test.Host.OnForegroundExe("RocketLeague.exe");
        test.Licence.UtcNow += TimeSpan.FromHours(49);

        var licence = (await test.Run("getLicence"))!;
        Assert.Equal(("ended", false, 1), ((string)licence["status"]!, (bool)licence["blocked"]!, requests));
        Assert.True((bool)test.Last("licence")!["showOverlay"]!);

        // Once another program is in front, the last pushed licence state turns to blocked.
        test.Host.OnForegroundExe("explorer.exe");
        Assert.True((bool)test.Last("licence")!["blocked"]!);
    }

    [Theory]
    [InlineData(200, "ok", "activated", "licensed")]
    [InlineData(409, """{"status":"active_elsewhere","machineName":"OTHER"}""", "activeElsewhere", "trial")]
    [InlineData(409, """{"status":"too_soon","transferAllowedAt":"2030-01-02T00:00:00"}""", "tooSoon", "trial")]
    [InlineData(404, """{"error":"unknown_key"}""", "unknownKey", "trial")]
    [InlineData(403, """{"error":"revoked"}""", "revoked", "trial")]
    [InlineData(500, "{}", "serviceError", "trial")]
    public async Task ActivationAnswersEachServiceReply(int status, string body, string kind, string after)
    {
        // A body of ok stands for success: the server issues a certificate bound to the machineA
        // value sent in the request. Every other row returns its status and body as given.
        _server.Reply = (route, request) => body == "ok"
            ? (200, new JsonObject { ["certificate"] = _keys.Issue((string)request["machineA"]!, "") }.ToJsonString())
            : (status, body);
        using var service = new HttpLicenceService(_server.BaseUrl);
        using var test = new TestHost(_keys.PublicKey, service);

        var data = (await test.Run("activateLicence", new JsonObject { ["key"] = Key }))!;
        Assert.Equal((kind, after), ((string)data["outcome"]!["kind"]!, (string)data["status"]!));
        // Activation always posts to the activer route, whatever the outcome.
        Assert.Equal("/api/activer", _server.LastPath);
    }

    [Fact]
    public async Task NoServerIsOffline()
    {
        using var service = new HttpLicenceService(_server.BaseUrl);
        // The server is stopped before the request, so nothing answers and the outcome is offline.
        _server.Dispose();
        using var test = new TestHost(_keys.PublicKey, service);
        var data = (await test.Run("activateLicence", new JsonObject { ["key"] = Key, ["transfer"] = true }))!;
        Assert.Equal("offline", (string)data["outcome"]!["kind"]!);
    }

    [Theory]
    [InlineData("ok", "licensed", "")]
    [InlineData("moved", "ended", "moved")]
    [InlineData("revoked", "ended", "revoked")]
    public async Task OnlineCheckKeepsMovesOrRevokes(string verdict, string status, string reason)
    {
        // Activation gets a certificate bound to machineB, and every other route answers with the
        // verdict under test.
        _server.Reply = (route, request) => route == "activer"
            ? (200, new JsonObject { ["certificate"] = _keys.Issue("", (string)request["machineB"]!) }.ToJsonString())
            : (200, new JsonObject { ["status"] = verdict }.ToJsonString());
        using var service = new HttpLicenceService(_server.BaseUrl);
        using var test = new TestHost(_keys.PublicKey, service);
        await test.Run("activateLicence", new JsonObject { ["key"] = Key });

        // The online check calls the statut route. An ok verdict keeps the licence, while moved
        // and revoked end it and report that reason.
        await test.Host.CheckLicenceAsync();
        var licence = (await test.Run("getLicence"))!;
        Assert.Equal((status, reason), ((string)licence["status"]!, (string)licence["reason"]!));
        Assert.Equal("/api/statut", _server.LastPath);
    }
}

/// <summary>Un service d'activation sur le loopback, qui répond ce que le test lui dicte.</summary>
internal sealed class TestLicenceServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestLicenceServer()
    {
        // Binding port 0 lets the system pick a free loopback port, which is then released so that
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/api";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // Serving runs in the background without being awaited. It ends when the listener stops
        // and GetContextAsync throws.
        _ = Serve();
    }

    public string BaseUrl { get; }
    public string? LastPath { get; private set; }
    /// <summary>
    /// The default reply is status 500 with an empty JSON object.
    /// </summary>
    public Func<string, JsonObject, (int Status, string Body)> Reply { get; set; } = (_, _) => (500, "{}");

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Reply receives the last path segment as the route, such as activer for /api/activer.
            LastPath = context.Request.Url!.AbsolutePath;
            var request = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd())!.AsObject();
            var (status, body) = Reply(LastPath[(LastPath.LastIndexOf('/') + 1)..], request);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
    }
}
