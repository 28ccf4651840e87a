/*
 * Manages one background Xray process shared across the app. EnsureRunning finds the program and
 * config next to the app and reads the SOCKS port. It then starts the process under a lock and
 * polls that port in the background until it accepts a TCP connection, which sets IsReady and
 * raises StateChanged. Stop kills the process tree and clears readiness, and an unexpected exit
 * also clears readiness through the Exited handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace SoundyNative.Services;

/// <summary>
/// Встроенный обход (маршрут BuiltIn): локальный процесс Xray из папки приложения (xray\xray.exe с xray\config.json),
/// который открывает SOCKS5 на 127.0.0.1. Порт берётся из входящего socks-подключения конфига; готов — когда порт
/// принимает соединения. Нет программы или конфига — обход не запускается, и трафик идёт напрямую.
/// </summary>
public static class XrayService
{
    private static readonly object _lock = new();
    private static Process? _process;

    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "xray");

    public static bool IsRunning => _process is { HasExited: false };
    public static bool IsReady { get; private set; }
    public static int SocksPort { get; private set; }

    public static event Action? StateChanged;

    public static void EnsureRunning()
    {
        lock (_lock)
        {
            // Repeated calls do nothing while a process is alive; a process that has exited is
            // replaced.
            if (IsRunning) return;
            var exe = Path.Combine(Folder, OperatingSystem.IsWindows() ? "xray.exe" : "xray");
            var config = Path.Combine(Folder, "config.json");
            if (!File.Exists(exe) || !File.Exists(config)) return;

            SocksPort = ReadSocksPort(config);
            // An unreadable config, one without a socks inbound, or a port of 0 starts nothing, so
            // IsRunning stays false.
            if (SocksPort <= 0) return;
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(exe, $"run -c \"{config}\"")
                {
                    WorkingDirectory = Folder, UseShellExecute = false, CreateNoWindow = true,
                },
                EnableRaisingEvents = true,
            };
            process.Exited += (_, _) => { IsReady = false; StateChanged?.Invoke(); };
            process.Start();
            _process = process;
            App.AppLog($"Xray started, socks port {SocksPort}");
        }
        // Polling runs outside the lock and is not awaited, so the caller returns right after
        // Process.Start.
        _ = WaitReadyAsync();
    }

    /// <summary>Порт первого входящего SOCKS-подключения из конфига Xray.</summary>
    internal static int ReadSocksPort(string configPath)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
            if (!doc.RootElement.TryGetProperty("inbounds", out var inbounds)) return 0;
            var socks = inbounds.EnumerateArray().FirstOrDefault(i =>
                i.TryGetProperty("protocol", out var p) && p.GetString() == "socks");
            // When no inbound matches, FirstOrDefault returns a default element whose ValueKind is
            // Undefined, and this check turns that into 0.
            return socks.ValueKind == JsonValueKind.Object && socks.TryGetProperty("port", out var port) && port.TryGetInt32(out var n) ? n : 0;
        }
        catch { return 0; }
    }

    private static async Task WaitReadyAsync()
    {
        // At most 50 attempts 200 ms apart, so about 10 seconds plus connect time. The loop also
        // ends once the process exits, and giving up raises no StateChanged.
        for (int i = 0; i < 50 && IsRunning; i++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", SocksPort);
                IsReady = true;
                StateChanged?.Invoke();
                return;
            }
            catch { await Task.Delay(200); }
        }
    }

    public static void Stop()
    {
        lock (_lock)
        {
            // Kill(true) ends the whole process tree. Errors here, such as the process exiting in
            // between, are swallowed so the state below is still reset.
            try { if (IsRunning) _process!.Kill(true); } catch { }
            _process = null;
            IsReady = false;
        }
        StateChanged?.Invoke();
    }
}
