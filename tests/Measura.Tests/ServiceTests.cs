/*
 * Checks how SettingsService persists settings and how UpdateService behaves against local
 * endpoints. Settings go to a temp path and are read back through a second service. Update fetches
 * hit either a one-shot HttpListener from Serve or a port with nothing listening, both on a port
 * picked by FreePort, and expect null on failure.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Measura.Windows.Services;

namespace Measura.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsReadBackInANewService()
    {
        // The settings file sits in a directory that does not exist yet, so reading back 412
        // relies on Save creating it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "settings.json");
        var first = new SettingsService(path);
        first.Settings.SidebarWidth = 412;
        // A negative window position must survive rather than be dropped.
        first.Settings.WindowLeft = -8;
        first.Settings.LastUpdateCheck = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
        first.Settings.UpdateUrl = "http://127.0.0.1/m.json";
        first.Save();

        var s = new SettingsService(path).Settings;
        Directory.Delete(Path.GetDirectoryName(path)!, true);

        Assert.Equal(412, s.SidebarWidth);
        Assert.Equal(-8, s.WindowLeft);
        // Values that were never set keep their defaults: null for WindowTop and NaN for
        // SidebarSplit.
        Assert.Null(s.WindowTop);
        Assert.True(double.IsNaN(s.SidebarSplit));
        // The UTC timestamp must come back equal.
        Assert.Equal(first.Settings.LastUpdateCheck, s.LastUpdateCheck);
        Assert.Equal("http://127.0.0.1/m.json", s.UpdateUrl);
    }

    [Fact]
    public void CorruptFileGivesDefaults()
    {
        // An unparsable file must give defaults rather than an exception from the constructor.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "{ not json");
        var s = new SettingsService(path).Settings;
        File.Delete(path);

        Assert.Equal(300, s.SidebarWidth);
        Assert.Equal(24, s.HighlightWidth);
        Assert.Equal(0.5, s.SplitRatio);
        Assert.True(s.AutoCheck);
    }
}

public class UpdateTests
{
    [Fact]
    public async Task ManifestIsFetchedAndParsed()
    {
        using var server = Serve(200, """{"version":"1.5.0","notes":"Faster snapping","downloadUrl":"http://127.0.0.1/Measura.msi"}""", out var url);
        var m = await UpdateService.FetchAsync(url);

        Assert.NotNull(m);
        Assert.Equal("1.5.0", m.Version);
        Assert.Equal("Faster snapping", m.Notes);
        Assert.Equal("http://127.0.0.1/Measura.msi", m.DownloadUrl);
    }

    [Fact]
    public async Task NotFoundGivesNull()
    {
        // A 404 with a non-JSON body gives null rather than throwing.
        using var server = Serve(404, "missing", out var url);
        Assert.Null(await UpdateService.FetchAsync(url));
    }

    /// <summary>
    /// Nothing listens on FreePort's port, so the connection fails and FetchAsync must return null.
    /// </summary>
    [Fact]
    public async Task ClosedPortGivesNull() =>
        Assert.Null(await UpdateService.FetchAsync($"http://127.0.0.1:{FreePort()}/update.json"));

    [Fact]
    public void VersionsCompareNumerically()
    {
        // 1.10 beats 1.9 because the parts compare as numbers. 1.4.1 beats 1.4 while 1.4.0 equals
        // it, so missing parts count as zero.
        Assert.True(UpdateService.IsNewer("1.10", "1.9"));
        Assert.True(UpdateService.IsNewer("1.4.1", "1.4"));
        Assert.False(UpdateService.IsNewer("1.4.0", "1.4"));
        Assert.False(UpdateService.IsNewer("1.3.9", "1.4.0"));
    }

    // One request answered with the given status and body.
    private static HttpListener Serve(int status, string body, out string url)
    {
        url = $"http://127.0.0.1:{FreePort()}/update.json";
        var listener = new HttpListener();
        listener.Prefixes.Add(url[..(url.LastIndexOf('/') + 1)]);
        listener.Start();
        // The background task answers only the first request, and the caller's using disposes the
        // listener.
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            ctx.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        });
        return listener;
    }

    private static int FreePort()
    {
        // Port 0 lets the system assign a free port, which is read and released at once so the
        // caller can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
