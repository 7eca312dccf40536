/*
 * Checks the supporter roll. A roll cached in the desktop store shows first and is replaced by a
 * live one fetched from the RALRITOR_SERVICE_SELBEVEX address, with entries containing @ dropped.
 * A failed fetch leaves the cache untouched. Each test resets the roll's static started flag and
 * seeds the cache, and Dispose clears the variable. The second class loads the welcome background
 * sheets from the Content folder beside the test binary.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework.Content;
using RalriTor.Data;
using Xunit;

namespace RalriTor.Tests;

public class CreditsTests : IDisposable
{
    private const string Cached = "{\"current\":[{\"name\":\"Cached Name\"}],\"past\":[]}";
    public CreditsTests()
    {
        _ = TestData.Root;
        // EnsureLoaded acts once a process; each test starts it afresh.
        typeof(SupporterRoll).GetField("started", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        DesktopStore.Set("credits.supporters", Cached);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("RALRITOR_SERVICE_SELBEVEX", null);

    private static int FreePort()
    {
        // Binding port 0 lets the system pick a free loopback port. The probe is stopped so the
        // test can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string[] Names() => SupporterRoll.Current.Current.Select(s => s.Name).Concat(SupporterRoll.Current.Past).ToArray();

    [Fact]
    public async Task LiveRollReplacesTheCacheWithoutAddresses()
    {
        int port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        Environment.SetEnvironmentVariable("RALRITOR_SERVICE_SELBEVEX", $"http://127.0.0.1:{port}/credits");
        var seen = new List<string[]>();
        var live = new TaskCompletionSource();
        // Changed fires once for the cached roll and once for the live one; the second call
        // completes live.
        Action changed = () => { lock (seen) seen.Add(Names()); if (seen.Count == 2) live.TrySetResult(); };
        SupporterRoll.Changed += changed;
        try
        {
            SupporterRoll.EnsureLoaded(null);
            var context = await server.GetContextAsync();
            // The reply holds a ranked name, an entry containing @, and one past name.
            var body = Encoding.UTF8.GetBytes("{\"current\":[{\"name\":\"Ada\",\"rank\":1},{\"name\":\"ada@example.org\"}],\"past\":[\"Grace\"]}");
            context.Response.OutputStream.Write(body);
            context.Response.Close();
            await live.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { SupporterRoll.Changed -= changed; }

        // The cached roll comes first, then the live one without the @ entry.
        Assert.Equal(new[] { "Cached Name" }, seen[0]);
        Assert.Equal(new[] { "Ada", "Grace" }, seen[1]);
        // The roll is cached just after Changed fires.
        for (int i = 0; i < 100 && DesktopStore.Get("credits.supporters") == Cached; i++) await Task.Delay(20);
        Assert.Contains("\"Ada\"", DesktopStore.Get("credits.supporters"));
        Assert.DoesNotContain("@", DesktopStore.Get("credits.supporters"));
    }

    [Fact]
    public async Task FailedServiceKeepsTheCachedRoll()
    {
        // Nothing listens on the port, so the live fetch is refused.
        Environment.SetEnvironmentVariable("RALRITOR_SERVICE_SELBEVEX", $"http://127.0.0.1:{FreePort()}/credits");
        // No listener is on the freed port, yet the cached roll is in place as soon as
        // EnsureLoaded returns.
        SupporterRoll.EnsureLoaded(null);
        Assert.Equal(new[] { "Cached Name" }, Names());
        // The fetch EnsureLoaded started is not handed out; a second one is awaited to its end.
        await (Task)typeof(SupporterRoll).GetMethod("LoadAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object?[] { null })!;
        Assert.Equal(new[] { "Cached Name" }, Names());
        Assert.Equal(Cached, DesktopStore.Get("credits.supporters"));
    }

}

[Collection("graphics")]
public class WelcomeBackgroundTests(GraphicsFixture fixture)
{
    [Fact]
    public void ShippedPlaceholdersLoadIntoTheSheets()
    {
        var sheets = new Microsoft.Xna.Framework.Graphics.Texture2D[WelcomeView.SheetCount];
        using var content = new ContentManager(fixture.Game.Services, Path.Combine(AppContext.BaseDirectory, "Content"));
        // With no client set, the load runs through on this thread before the call returns.
        WelcomeBackgroundLoader.LoadAsync(content, sheets).GetAwaiter().GetResult();
        // Each loaded sheet must be 8 pixels wide.
        Assert.All(sheets, sheet => Assert.Equal(8, sheet.Width));
    }
}
