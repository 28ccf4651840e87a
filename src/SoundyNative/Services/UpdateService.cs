/*
 * Checks the backend's version endpoint, compares the answer with the running assembly's version,
 * and can download and launch a newer installer. CheckForUpdatesAsync stores a newer result in
 * PendingUpdate and a private URL field, then raises UpdateAvailable. DownloadInstallerAsync
 * throws unless both of those are set, and RunInstallerAsync saves settings, starts the installer
 * and ends the process. Dismissed prompts are kept per version and kind as lines in a local text
 * file. SoundyUpdater.Check runs the whole chain without asking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace SoundyNative.Services;

/// <summary>
/// Обновления: бэкенд отвечает на GET /api/version объектом { version, notes, url } (url — установщик).
/// Найденная более новая версия становится <see cref="PendingUpdate"/> и объявляется через <see cref="UpdateAvailable"/>.
/// </summary>
public static class UpdateService
{
    public sealed class UpdateInfo
    {
        public string Version { get; init; } = "";
        public string Notes { get; init; } = "";
        public string Url { get; init; } = "";
        public bool IsNewer { get; init; }
    }

    private static readonly HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(15));
    private static readonly string DismissedFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soundy", "update_dismissed.txt");
    private static string _pendingUrl = "";

    /// <summary>
    /// Uses the informational version cut at the first '+', so version+metadata keeps only the
    /// version part; without that attribute it takes the three-part assembly version, then "0.0.0".
    /// </summary>
    public static string CurrentVersion { get; } =
        typeof(UpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>(версия, заметки, ссылка на установщик).</summary>
    public static event Action<string, string, string>? UpdateAvailable;

    public static (string Version, string Notes)? PendingUpdate { get; private set; }

    /// <summary>Проверка при запуске, в фоне, через несколько секунд после открытия окна.</summary>
    public static void Initialize(DispatcherQueue dispatcher)
        => _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => CheckForUpdatesAsync(), TaskScheduler.Default);

    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using var doc = JsonDocument.Parse(await _http.GetStringAsync(MusicApiService.BaseUrl.TrimEnd('/') + "/api/version"));
            var root = doc.RootElement;
            // Missing or non-string fields read as "", so a response without a version gets
            // IsNewer false.
            string Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            var version = Str("version");
            return new UpdateInfo { Version = version, Notes = Str("notes"), Url = Str("url"), IsNewer = IsNewerThanCurrent(version) };
        }
        catch (Exception ex)
        {
            App.AppLog("Update check failed: " + ex.Message);
            return null;
        }
    }

    public static async Task CheckForUpdatesAsync()
    {
        var info = await CheckAsync();
        // Returns early after a failed check or a version that is not newer, and leaves any
        // earlier PendingUpdate as it was.
        if (info is not { IsNewer: true }) return;
        PendingUpdate = (info.Version, info.Notes);
        _pendingUrl = info.Url;
        UpdateAvailable?.Invoke(info.Version, info.Notes, info.Url);
    }

    internal static bool IsNewerThanCurrent(string version)
        => System.Version.TryParse(version.TrimStart('v', 'V'), out var remote)
           && System.Version.TryParse(CurrentVersion, out var local)
           && remote > local;

    /// <summary>
    /// Puts the kind before the version, so one version can be dismissed for each kind separately:
    /// kind 1 with version 2.0.0 gives "1:2.0.0".
    /// </summary>
    private static string DismissKey(string version, int kind) => kind + ":" + version;

    private static HashSet<string> ReadDismissed()
    {
        // Any read error counts as nothing dismissed, so the prompt appears again rather than the
        // call failing.
        try { return File.Exists(DismissedFile) ? File.ReadAllLines(DismissedFile).ToHashSet() : new(); }
        catch { return new(); }
    }

    public static bool IsDismissed(string version, int kind) => ReadDismissed().Contains(DismissKey(version, kind));

    public static void MarkDismissed(string version, int kind)
    {
        var all = ReadDismissed();
        // Add returns false for a key already present, which skips the rewrite; otherwise the
        // whole set is written back.
        if (!all.Add(DismissKey(version, kind))) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DismissedFile)!);
            File.WriteAllLines(DismissedFile, all);
        }
        catch { }
    }

    /// <summary>Скачивает установщик найденного обновления во временную папку; прогресс — доля от 0 до 1.</summary>
    public static async Task<string> DownloadInstallerAsync(IProgress<double>? progress, CancellationToken ct)
    {
        if (PendingUpdate is not { } pending || !Uri.TryCreate(_pendingUrl, UriKind.Absolute, out var url))
            throw new InvalidOperationException("Нет доступного обновления");
        // The version is part of the file name, so downloading the same version again overwrites
        // the earlier file.
        var path = Path.Combine(Path.GetTempPath(), $"SoundySetup-{pending.Version}.exe");
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Without Content-Length the total stays 0 and no progress is reported, though the
        // download still completes.
        var total = resp.Content.Headers.ContentLength ?? 0;
        await using (var input = await resp.Content.ReadAsStreamAsync(ct))
        await using (var output = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // For example, 40 960 bytes done out of 163 840 reports 0.25.
                if (total > 0) progress?.Report((double)done / total);
            }
        }
        return path;
    }

    /// <summary>Сохраняет настройки, запускает скачанный установщик и закрывает приложение.</summary>
    public static async Task RunInstallerAsync(string exePath)
    {
        // Saved first, because Environment.Exit below ends the process and nothing after the
        // launch can persist settings.
        SettingsService.Save();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(exePath)
        });
        await Task.Delay(400);
        Environment.Exit(0);
    }
}

/// <summary>Запуск обновления из настроек и адреса, с которыми приложение обращается к бэкенду.</summary>
public static class SoundyUpdater
{
    public const string UserAgent = "SoundyMusicApp/2.7";
    /// <summary>
    /// Computed on each read from MusicApiService.BaseUrl, with a trailing slash trimmed so the
    /// path does not double it.
    /// </summary>
    public static string LicensesUrl => MusicApiService.BaseUrl.TrimEnd('/') + "/api/licenses";

    /// <summary>Проверяет обновление, скачивает установщик найденной версии и запускает его.</summary>
    public static async void Check()
    {
        // Failures in the check, the download or the launch are all logged here, since an async
        // void method has no task to carry an exception to a caller.
        try
        {
            await UpdateService.CheckForUpdatesAsync();
            // Goes on only when some check has set PendingUpdate, and downloads without any
            // progress reporting or cancellation.
            if (UpdateService.PendingUpdate == null) return;
            await UpdateService.RunInstallerAsync(await UpdateService.DownloadInstallerAsync(null, CancellationToken.None));
        }
        catch (Exception ex)
        {
            App.AppLog("Update download failed: " + ex.Message);
        }
    }
}

public static class DownloadService
{
    /// <summary>
    /// Downloaded tracks live under local app data, next to the settings file and the cache
    /// folders.
    /// </summary>
    public static string DownloadDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soundy", "Downloads");
}
