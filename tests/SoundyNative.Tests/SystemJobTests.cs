/*
 * Checks network routing, Zapret and Xray startup, the updater and the track-link helpers through
 * the app's static services. Each test writes to the shared SettingsService.Settings object and
 * resets it to BuiltIn mode and empty values in a finally block. That sharing is why the
 * assembly-wide setting that disables parallel test runs matters. The updater test serves its
 * replies from a LocalServer that MusicApiService.BaseUrl is pointed at. The track-menu test calls
 * its helpers by name through Reflect.Call.
 */
using SoundyNative.Models;
using SoundyNative.Services;

namespace SoundyNative.Tests;

/// <summary>Network routes and proxy parsing, Zapret and Xray start rules, the updater, track links.</summary>
public class SystemJobTests
{
    [Fact]
    public void NetworkRoute_FollowsTheProxySettingAndNeverProxiesLoopback()
    {
        var settings = SettingsService.Settings;
        try
        {
            settings.ProxyMode = "Custom";
            settings.CustomProxyUrl = "proxy.lan:3128";
            // Each settings change below is followed by RefreshRoute before Route is asserted.
            NetworkService.RefreshRoute(notify: false);
            Assert.Equal(NetworkRoute.Custom, NetworkService.Route);
            var proxy = NetworkService.CreateHttpHandler().Proxy!;
            Assert.Equal(new Uri("http://proxy.lan:3128"), proxy.GetProxy(new Uri("https://music-backend.example/api/search")));
            Assert.True(proxy.IsBypassed(new Uri("http://127.0.0.1:5000/a")));

            // A whitespace-only custom URL is expected to fall back to the Direct route instead of
            // staying Custom.
            settings.CustomProxyUrl = "  ";
            NetworkService.RefreshRoute(notify: false);
            Assert.Equal(NetworkRoute.Direct, NetworkService.Route);

            // Zapret mode is expected to give the Direct route as well.
            settings.ProxyMode = "Zapret";
            NetworkService.RefreshRoute(notify: false);
            Assert.Equal(NetworkRoute.Direct, NetworkService.Route);
        }
        finally
        {
            settings.ProxyMode = "BuiltIn";
            settings.CustomProxyUrl = "";
            NetworkService.RefreshRoute(notify: false);
        }
    }

    [Fact]
    public void ZapretAndXray_StartOnlyWhatIsConfigured()
    {
        var s = SettingsService.Settings;
        var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "zapret")).FullName;
        // These placeholder batch files give GetStrategies something to list, and service.bat is
        // created but left out of the expected strategy list below.
        foreach (var bat in new[] { "general.bat", "general (ALT).bat", "service.bat" }) File.WriteAllText(Path.Combine(folder, bat), "@echo off");
        try
        {
            s.ProxyMode = "Direct";
            s.ZapretAutoStart = true;
            s.ZapretExePath = Path.Combine(folder, "missing.exe");
            ZapretService.MaybeAutoStart();
            Assert.Null(ZapretService.LastError); // not the Zapret route: nothing is started
            // With auto-start on, switching to the Zapret route makes MaybeAutoStart try the
            // missing exe, and the failure shows up in LastError.
            s.ProxyMode = "Zapret";
            ZapretService.MaybeAutoStart();
            Assert.StartsWith("файл не найден", ZapretService.LastError);

            // An empty path makes Start return false with its own message.
            s.ZapretExePath = "";
            Assert.False(ZapretService.Start());
            Assert.Equal("не указан путь к zapret", ZapretService.LastError);

            s.ZapretExePath = Path.Combine(folder, "general.bat");
            // With no working directory, the strategy list and the cmd.exe command line are
            // expected to come from the folder of the exe path.
            s.ZapretWorkingDirectory = "";
            s.ZapretStrategy = "general (ALT).bat";
            ZapretService.SetIpsetMode("loaded");
            Assert.Equal(new[] { "general (ALT).bat", "general.bat" }, ZapretService.GetStrategies());
            var start = ZapretService.BuildStartInfo()!;
            Assert.Equal("cmd.exe", start.FileName);
            Assert.Contains(Path.Combine(folder, "general (ALT).bat"), start.Arguments);
            // The ipset mode set above and a game-filter value of "all" reach the batch file
            // through environment variables.
            Assert.Equal(("loaded", "all"), (start.Environment["ZAPRET_IPSET_MODE"], start.Environment["ZAPRET_GAME_FILTER"]));

            var config = Path.Combine(folder, "config.json");
            // Port 10808 is expected because it belongs to the socks inbound, even though the http
            // inbound comes first.
            File.WriteAllText(config, """{"inbounds":[{"protocol":"http","port":1},{"protocol":"socks","port":10808}]}""");
            Assert.Equal(10808, XrayService.ReadSocksPort(config));
            XrayService.EnsureRunning(); // no xray program in the install folder
            Assert.False(XrayService.IsRunning);
        }
        finally
        {
            s.ProxyMode = "BuiltIn"; s.ZapretAutoStart = false; s.ZapretExePath = ""; s.ZapretStrategy = ""; s.ZapretIpsetMode = "any";
        }
    }

    [Fact]
    public async Task Updater_FindsANewerVersionAndDownloadsItsInstaller()
    {
        var installer = new byte[300_000];
        string version = "9.9.9";
        // The handler reads the captured version variable on every request, so reassigning it
        // later changes the next /api/version reply. Any other path gets a 404.
        using var server = new LocalServer(r => r.PathAndQuery == "/api/version"
            ? (200, $$"""{"version":"{{version}}","notes":"Fixes","url":"{{MusicApiService.BaseUrl}}/setup.exe"}""")
            : r.PathAndQuery == "/setup.exe" ? (200, installer) : (404, ""));
        MusicApiService.BaseUrl = server.Url;
        string? announced = null;
        Action<string, string, string> onUpdate = (v, _, _) => announced = v;
        UpdateService.UpdateAvailable += onUpdate;
        try
        {
            await UpdateService.CheckForUpdatesAsync();
            Assert.Equal(("9.9.9", "9.9.9", "Fixes"), (announced, UpdateService.PendingUpdate!.Value.Version, UpdateService.PendingUpdate.Value.Notes));

            var complete = new TaskCompletionSource();
            // Progress<double> posts its reports asynchronously, so the 1.0 report can arrive
            // after the download returns. That is why complete is awaited with a five-second limit
            // instead of being checked at once.
            var path = await UpdateService.DownloadInstallerAsync(new Progress<double>(f => { if (f == 1.0) complete.TrySetResult(); }), CancellationToken.None);
            Assert.Equal(installer.Length, new FileInfo(path).Length);
            File.Delete(path);
            await complete.Task.WaitAsync(TimeSpan.FromSeconds(5));

            // Dismissal is keyed by both the version and the second argument, so dismissing with 0
            // leaves the same version with 1 undismissed.
            UpdateService.MarkDismissed("9.9.9", 0);
            Assert.True(UpdateService.IsDismissed("9.9.9", 0));
            Assert.False(UpdateService.IsDismissed("9.9.9", 1));

            // Serving the running version is expected to make CheckAsync report it as not newer.
            version = UpdateService.CurrentVersion;
            Assert.False((await UpdateService.CheckAsync())!.IsNewer);
        }
        finally { UpdateService.UpdateAvailable -= onUpdate; }
    }

    [Fact]
    public void TrackContextMenu_LinksOpenOnlyTrueServiceIds()
    {
        // Each id helper expects its own service prefix and returns null for a path-like id or for
        // another service's prefix.
        var type = typeof(TrackContextMenuService);
        Assert.Equal("4uLU6hMCjMI75M1A2tKUQC", Reflect.Call(type, "GetSpotifyTrackId", new Track { Id = "sp:4uLU6hMCjMI75M1A2tKUQC" }));
        Assert.Null(Reflect.Call(type, "GetSpotifyTrackId", new Track { Id = "sp:../evil" }));
        // Only the segment after the prefix is kept, so "td:12345:hires" gives "12345".
        Assert.Equal("12345", Reflect.Call(type, "GetTidalTrackId", new Track { Id = "td:12345:hires" }));
        Assert.Null(Reflect.Call(type, "GetTidalTrackId", new Track { Id = "yt:12345" }));
        Assert.Equal("abc_9", Reflect.Call(type, "GetQobuzTrackId", new Track { Id = "qb:abc_9:x" }));
        // The share link percent-encodes the whole id, colon included.
        Assert.Equal("https://pelterex.example/track/yt%3A1", Reflect.Call(type, "GetTrackShareUrl", new Track { Id = "yt:1" }));
    }
}
