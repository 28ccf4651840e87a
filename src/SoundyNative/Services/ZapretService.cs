/*
 * Controls one zapret process owned by the app, and reports zapret as running if either that
 * process or a Windows service named "zapret" is running. BuildStartInfo turns the settings into a
 * launch: a .bat/.cmd strategy run through cmd.exe, or the program itself, plus a working folder
 * and environment. Start uses that launch under a lock. Start, Stop and process exit all raise
 * StateChanged, and Restart is Stop followed by Start. The ipset and game-filter setters save
 * settings at once but don't restart a running process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SoundyNative.Services;

/// <summary>
/// Zapret (обход DPI) для режима сети «Zapret»: запускает, останавливает и отслеживает программу пользователя —
/// .exe с аргументами или .bat-стратегию из папки zapret (настройки Zapret* в AppSettings). Режимы ipset и
/// фильтра игр передаются процессу в переменных окружения ZAPRET_IPSET_MODE и ZAPRET_GAME_FILTER.
/// </summary>
public static class ZapretService
{
    private static readonly object _lock = new();
    private static Process? _process;

    public static string? LastError { get; private set; }
    public static event Action? StateChanged;

    private static Models.AppSettings S => SettingsService.Settings;

    /// <summary>
    /// True when the service is running even if the app started nothing. Start and Stop look only
    /// at the app's own process, so Stop leaves the service alone.
    /// </summary>
    public static bool IsRunning => _process is { HasExited: false } || IsWindowsServiceRunning;

    /// <summary>Zapret, установленный службой Windows «zapret».</summary>
    public static bool IsWindowsServiceRunning
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                // Lists every service on each read; any failure while listing counts as not
                // running.
                return System.ServiceProcess.ServiceController.GetServices().Any(s =>
                    s.ServiceName.Equals("zapret", StringComparison.OrdinalIgnoreCase)
                    && s.Status == System.ServiceProcess.ServiceControllerStatus.Running);
            }
            catch { return false; }
        }
    }

    public static bool LooksLikeBatPath(string path)
        => path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An explicit working directory wins. Otherwise the folder of the configured path is used, or
    /// an empty string when no path is set.
    /// </summary>
    private static string Folder
        => !string.IsNullOrWhiteSpace(S.ZapretWorkingDirectory) ? S.ZapretWorkingDirectory
            : Path.GetDirectoryName(S.ZapretExePath ?? "") ?? "";

    /// <summary>.bat-стратегии из папки zapret: сначала general*.bat, а если таких нет — все .bat.</summary>
    public static IEnumerable<string> GetStrategies()
    {
        // Strategies are offered only when the configured path is itself a batch file; .cmd files
        // in the folder are not listed.
        if (!LooksLikeBatPath(S.ZapretExePath ?? "") || !Directory.Exists(Folder)) return Array.Empty<string>();
        var bats = Directory.GetFiles(Folder, "*.bat").Select(Path.GetFileName).Select(n => n!).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        var general = bats.Where(n => n.StartsWith("general", StringComparison.OrdinalIgnoreCase)).ToList();
        // Sorted without regard to case. For example, run.bat, general.bat and "general (ALT).bat"
        // give the two general files, while run.bat and test.bat alone are both returned.
        return general.Count > 0 ? general : bats;
    }

    /// <summary>
    /// Empty settings fall back to ipset mode "any" and game filter "all".
    /// </summary>
    public static string GetIpsetMode() => string.IsNullOrEmpty(S.ZapretIpsetMode) ? "any" : S.ZapretIpsetMode;
    public static void SetIpsetMode(string mode) { S.ZapretIpsetMode = mode; SettingsService.Save(); }
    public static string GetGameFilterMode() => string.IsNullOrEmpty(S.ZapretGameFilter) ? "all" : S.ZapretGameFilter;
    public static void SetGameFilterMode(string mode) { S.ZapretGameFilter = mode; SettingsService.Save(); }

    /// <summary>Что запустить: (программа, аргументы) или null с причиной в <see cref="LastError"/>.</summary>
    internal static ProcessStartInfo? BuildStartInfo()
    {
        var path = (S.ZapretExePath ?? "").Trim();
        if (path.Length == 0) { LastError = "не указан путь к zapret"; return null; }
        if (!File.Exists(path)) { LastError = "файл не найден: " + path; return null; }
        ProcessStartInfo info;
        if (LooksLikeBatPath(path))
        {
            // The strategy is a file name looked up in Folder. With none chosen, the configured
            // batch file's own name is used, and a strategy file that no longer exists falls back
            // to the configured path.
            var strategy = string.IsNullOrWhiteSpace(S.ZapretStrategy) ? Path.GetFileName(path) : S.ZapretStrategy;
            var bat = Path.Combine(Folder, strategy);
            if (!File.Exists(bat)) bat = path;
            // The whole command after /c gets an extra pair of outer quotes, so cmd's quote
            // stripping leaves the quoted batch path and the appended ZapretArgs intact. A null
            // ZapretArgs only adds a trailing space.
            info = new ProcessStartInfo("cmd.exe", $"/c \"\"{bat}\" {S.ZapretArgs}\"");
        }
        else info = new ProcessStartInfo(path, S.ZapretArgs ?? "");
        // Uses the program's own folder when Folder does not exist, including when it is empty.
        info.WorkingDirectory = Directory.Exists(Folder) ? Folder : Path.GetDirectoryName(path)!;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.Environment["ZAPRET_IPSET_MODE"] = GetIpsetMode();
        info.Environment["ZAPRET_GAME_FILTER"] = GetGameFilterMode();
        return info;
    }

    public static bool Start()
    {
        lock (_lock)
        {
            // If the app's process is already running, this returns true without raising
            // StateChanged; the Windows service is not checked here.
            if (_process is { HasExited: false }) return true;
            LastError = null;
            var info = BuildStartInfo();
            if (info == null) return false;
            try
            {
                var process = new Process { StartInfo = info, EnableRaisingEvents = true };
                process.Exited += (_, _) => StateChanged?.Invoke();
                process.Start();
                _process = process;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }
        // Raised after the lock is released, so handlers don't run while other callers wait on it.
        StateChanged?.Invoke();
        return true;
    }

    public static void Stop()
    {
        lock (_lock)
        {
            try { if (_process is { HasExited: false }) _process.Kill(true); } catch { }
            _process = null;
        }
        StateChanged?.Invoke();
    }

    public static void Restart()
    {
        Stop();
        Start();
    }

    /// <summary>При запуске приложения: только если выбран режим «Zapret» и включён автозапуск.</summary>
    public static void MaybeAutoStart()
    {
        // ProxyMode is compared to "Zapret" with case sensitivity.
        if (S.ProxyMode == "Zapret" && S.ZapretAutoStart) Start();
    }
}
