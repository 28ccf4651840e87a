/*
 * Picks how outgoing HTTP traffic reaches the backend (direct, a user-supplied proxy, a local
 * SOCKS proxy run by XrayService, or whatever the system already routes through) and applies that
 * choice on every request through one shared handler. RefreshRoute reads the settings, probes
 * network adapters and the system proxy, stores the result in the static Route and _customProxyUri
 * fields, and starts or stops XrayService to match. RouteProxy reads those same fields each time a
 * connection is made, so clients created earlier pick up a new route without being rebuilt.
 * EnsureInitialized must run first: it computes the initial route, subscribes to address changes
 * and starts the keep-warm loop.
 */
using System.Net.Http;
using System.Net.NetworkInformation;

namespace SoundyNative.Services;

public class ImportPlaylistResult
{
    public int TrackCount { get; set; }
    public string Source { get; set; } = "YouTube";
    public string Title { get; set; } = "Плейлист";
    public string CoverUrl { get; set; } = "";
    public List<Models.Track> Tracks { get; set; } = new();
}

public class ConnectionTestResult
{
    public bool Success { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public string ProxyMode { get; set; } = string.Empty;
    /// <summary>
    /// Milliseconds from the start of the request until the response or the failure, including time
    /// spent through the proxy.
    /// </summary>
    public int LatencyMs { get; set; }
}

/// <summary>
/// IWebProxy delegates per-request to the user-chosen route, so routing
/// switches take effect immediately without recreating HttpClient instances.
/// </summary>
public static class NetworkService
{
    public const string BackendHost = "music-backend.example";

    public static event EventHandler? ProxySettingsChanged;

    public static NetworkRoute Route { get; private set; } = NetworkRoute.Direct;
    public static string RouteDescription { get; private set; } = "Прямое подключение";
    public static bool ExternalVpnDetected { get; private set; }

    private static readonly RouteProxy _routeProxy = new();
    /// <summary>
    /// Built once and shared by every client here; its Proxy is RouteProxy, so per-request routing
    /// happens inside this handler rather than by swapping handlers.
    /// </summary>
    private static readonly Lazy<SocketsHttpHandler> _sharedHandler = new(() => new SocketsHttpHandler
    {
        Proxy = _routeProxy,
        UseProxy = true,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
        ConnectTimeout = TimeSpan.FromSeconds(6),
        EnableMultipleHttp2Connections = true,
        KeepAlivePingDelay = TimeSpan.FromSeconds(30),
        KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
        InitialHttp2StreamWindowSize = 8 * 1024 * 1024,
    });

    /// <summary>
    /// Returns the shared handler, not a new one, so disposing the result breaks every client that
    /// uses it.
    /// </summary>
    public static SocketsHttpHandler CreateHttpHandler() => _sharedHandler.Value;

    public static HttpClient CreateHttpClient(TimeSpan? timeout = null)
    {
        EnsureInitialized();
        // disposeHandler: false lets callers dispose their client while the shared handler and its
        // pooled connections stay alive.
        return new HttpClient(_sharedHandler.Value, disposeHandler: false)
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(25),
            DefaultRequestVersion = System.Net.HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
    }

    /// <summary>
    /// No timeout, because audio streams can run for a long time; callers must bound requests with
    /// their own cancellation tokens, as the keep-warm loop does with its 8-second token.
    /// </summary>
    private static readonly Lazy<HttpClient> _audioClient = new(() => new HttpClient(_sharedHandler.Value, disposeHandler: false)
    {
        Timeout = Timeout.InfiniteTimeSpan,
        DefaultRequestVersion = System.Net.HttpVersion.Version20,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
    });

    public static HttpClient AudioClient => _audioClient.Value;

    private static int _initialized;

    public static void EnsureInitialized()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and goes on; later
        // calls return at once.
        if (Interlocked.Exchange(ref _initialized, 1) == 1) return;
        RefreshRoute(notify: false);

        NetworkChange.NetworkAddressChanged += (_, _) => ScheduleRefresh();
        XrayService.StateChanged += UpdateDescription;
        _ = KeepWarmLoopAsync();
    }

    public static void NotifyProxySettingsChanged()
    {
        RefreshRoute(notify: false);
        ProxySettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    private static readonly string[] VpnAdapterKeywords =
    {
        "wintun", "wireguard", "tap-windows", "tap adapter", "openvpn",
        "sing-tun", "happ", "hiddify", "v2ray", "nekoray", "clash",
        "amnezia", "outline", "vpn",
    };

    private static readonly string[] IgnoredAdapterKeywords =
    {
        "teredo", "isatap", "6to4", "pseudo", "loopback", "hyper-v",
        "virtualbox", "vmware", "bluetooth", "wi-fi direct",
    };

    private static CancellationTokenSource? _refreshDebounce;

    private static void ScheduleRefresh()
    {
        var cts = new CancellationTokenSource();
        // Debounce: each address change swaps in a fresh token and cancels the pending one, so
        // three changes within one second produce a single refresh 1.5 s after the last of them.
        Interlocked.Exchange(ref _refreshDebounce, cts)?.Cancel();
        _ = Task.Delay(1500, cts.Token).ContinueWith(t =>
        {
            // A cancelled delay means a newer change took over; only the last surviving delay
            // refreshes.
            if (!t.IsCanceled) RefreshRoute(notify: true);
        }, TaskScheduler.Default);
    }

    public static void RefreshRoute(bool notify)
    {
        var settings = Services.SettingsService.Settings;
        var before = Route;

        // The non-short-circuit | makes both probes run even when a VPN adapter is found, so
        // systemProxy is always assigned for the log line below.
        ExternalVpnDetected = DetectVpnAdapter(out var adapterName) | DetectSystemProxy(out var systemProxy);

        // Cleared first so a stale custom proxy never survives a switch to another mode; the
        // Custom arm reassigns it.
        _customProxyUri = null;
        Route = settings.ProxyMode switch
        {
            "Custom" => (_customProxyUri = ParseProxyUri(settings.CustomProxyUrl)) is not null
                ? NetworkRoute.Custom
                : NetworkRoute.Direct,
            "BuiltIn" => ExternalVpnDetected ? NetworkRoute.System : NetworkRoute.BuiltIn,
            _ => NetworkRoute.Direct,
        };

        if (Route == NetworkRoute.BuiltIn)
        {
            try { XrayService.EnsureRunning(); }
            catch { /* fall back to direct until the next network/refresh poke */ }
        }
        else if (XrayService.IsRunning)
        {
            try { XrayService.Stop(); } catch { }
        }

        UpdateDescription();
        App.AppLog($"NetworkService: route={Route} externalVpn={ExternalVpnDetected} adapter='{adapterName}' systemProxy='{systemProxy}' mode={settings.ProxyMode}");

        // Listeners hear only about real route changes here, whereas NotifyProxySettingsChanged
        // raises the event unconditionally.
        if (notify && before != Route) ProxySettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Also runs on XrayService.StateChanged, so the BuiltIn text moves from "starting" to "ready"
    /// without a route refresh.
    /// </summary>
    private static void UpdateDescription() => RouteDescription = Route switch
    {
        NetworkRoute.System => "VPN обнаружен — трафик идёт через него напрямую",
        NetworkRoute.BuiltIn => XrayService.IsReady ? "Встроенный обход Pelterex Cloud" : "Встроенный обход запускается…",
        NetworkRoute.Custom => $"Пользовательский прокси ({Services.SettingsService.Settings.CustomProxyUrl})",
        _ => "Прямое подключение",
    };

    private static Uri? _customProxyUri;

    private static Uri? ParseProxyUri(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        if (!raw.Contains("://")) raw = "http://" + raw;
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri) ? uri : null;
    }

    private static bool DetectVpnAdapter(out string name)
    {
        name = string.Empty;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var ident = (nic.Name + " " + nic.Description).ToLowerInvariant();
                // Ignore keywords are checked first, so a virtual or tunnelling adapter that also
                // matches a VPN keyword is skipped.
                if (IgnoredAdapterKeywords.Any(ident.Contains)) continue;
                if (VpnAdapterKeywords.Any(ident.Contains))
                {
                    name = nic.Description;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    private static bool DetectSystemProxy(out string proxy)
    {
        proxy = string.Empty;
        try
        {
            var test = new Uri($"https://{BackendHost}/");
            var sysProxy = HttpClient.DefaultProxy;
            // GetProxy returning the destination itself means "no proxy", so both that result and
            // a bypass count as no system proxy.
            if (sysProxy.IsBypassed(test)) return false;
            var result = sysProxy.GetProxy(test);
            if (result is null || result == test) return false;
            proxy = result.ToString();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Sends a health request every 45 seconds through AudioClient so pooled connections stay open;
    /// failures are ignored and the loop never ends.
    /// </summary>
    private static async Task KeepWarmLoopAsync()
    {
        await Task.Delay(300);
        while (true)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var req = new HttpRequestMessage(HttpMethod.Get, $"https://{BackendHost}/api/health");
                using var resp = await AudioClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            }
            catch { }
            await Task.Delay(TimeSpan.FromSeconds(45));
        }
    }

    public static async Task<ConnectionTestResult> TestConnectionAsync()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The 10-second timeout surfaces as an exception and lands in the catch branch as a
            // connection error.
            using var client = CreateHttpClient(TimeSpan.FromSeconds(10));
            var response = await client.GetAsync($"https://{BackendHost}/api/version");
            sw.Stop();
            var latencyMs = (int)sw.ElapsedMilliseconds;
            // A non-success status still reached the server, so it is reported as a server error
            // with the numeric code rather than a connection failure.
            if (response.IsSuccessStatusCode)
            {
                return new ConnectionTestResult
                {
                    Success = true,
                    LatencyMs = latencyMs,
                    StatusText = $"Соединение стабильно • Задержка {latencyMs} мс",
                    ProxyMode = RouteDescription,
                };
            }
            return new ConnectionTestResult
            {
                Success = false,
                LatencyMs = latencyMs,
                StatusText = $"Ошибка сервера (HTTP {(int)response.StatusCode})",
                ProxyMode = RouteDescription,
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new ConnectionTestResult
            {
                Success = false,
                LatencyMs = (int)sw.ElapsedMilliseconds,
                StatusText = "Ошибка подключения: " + ex.Message,
                ProxyMode = RouteDescription,
            };
        }
    }

    /// <summary>Delegates per-request to the active route.</summary>
    private sealed class RouteProxy : System.Net.IWebProxy
    {
        public System.Net.ICredentials? Credentials { get; set; }

        /// <summary>
        /// IWebProxy convention: returning the destination unchanged means connect directly;
        /// IsBypassed below says the same when Current is null.
        /// </summary>
        public Uri? GetProxy(Uri destination) => Current(destination) ?? destination;

        public bool IsBypassed(Uri host) => Current(host) is null;

        private static Uri? Current(Uri destination)
        {
            // Loopback is never proxied, which keeps requests to local services, including the
            // local SOCKS port, from being routed back into a proxy.
            if (destination.IsLoopback) return null;
            return NetworkService.Route switch
            {
                NetworkRoute.Custom => _customProxyUri,
                NetworkRoute.BuiltIn when XrayService.IsReady && XrayService.SocksPort > 0
                    => new Uri($"socks5://127.0.0.1:{XrayService.SocksPort}"),
                NetworkRoute.BuiltIn => null,
                NetworkRoute.System => TryVpnFriendlyProxy(destination),
                _ => null,
            };
        }

        private static Uri? TryVpnFriendlyProxy(Uri destination)
        {
            try
            {
                var sys = HttpClient.DefaultProxy;
                if (sys.IsBypassed(destination)) return null;
                var proxy = sys.GetProxy(destination);
                return proxy == null || proxy == destination ? null : proxy;
            }
            catch { return null; }
        }
    }
}
