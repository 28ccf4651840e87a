/*
 * Builds a searchable catalog of headphone correction curves by listing a public GitHub repository
 * tree once, then matches the current output device's name against catalog names by word tokens.
 * On a confident match it downloads that profile's GraphicEQ curve, resamples it onto the
 * equalizer's ten band frequencies and passes it with a preamp to EqualizerService. The catalog is
 * shared static state that is filled lazily under a single-slot semaphore, and both search and
 * matching await it first. Device-matching runs can overlap, so each one takes a generation number
 * and drops its result once a newer run has started.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace SoundyNative.Services;

/// <summary>
/// Поиск и загрузка профилей коррекции наушников из публичного репозитория
/// AutoEq. Каждый профиль содержит кривую «GraphicEQ», которая сводится
/// к 10 полосам эквалайзера.
/// </summary>
public static class AutoEqService
{
    /// <summary>
    /// One shared client serves both the tree listing and the raw file downloads, with a 25-second
    /// timeout and a GitHub JSON accept header.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Lets only one caller download the catalog; other callers wait and then find the list already
    /// filled.
    /// </summary>
    private static readonly SemaphoreSlim CatalogLock = new(1, 1);
    private const string TreeUrl = "https://api.github.com/repos/jaakkopasanen/AutoEq/git/trees/master?recursive=1";
    private const string RawBase = "https://raw.githubusercontent.com/jaakkopasanen/AutoEq/master/";
    /// <summary>
    /// Stays null until a load succeeds, so after a failed load the next caller retries the
    /// download.
    /// </summary>
    private static List<AutoEqProfile>? _catalog;
    /// <summary>
    /// Every MatchOutputDeviceAsync call increments this, and a run applies its result only while
    /// its own value is still the current one.
    /// </summary>
    private static int _matchGeneration;

    public static string DeviceStatus { get; private set; } = "Автоподбор профиля наушников включён";

    public static event Action<string>? DeviceStatusChanged;

    private static HttpClient CreateClient()
    {
        var client = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(25));
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Soundy/1.0 (AutoEq profile search)");
        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        return client;
    }

    public static async Task<IReadOnlyList<AutoEqProfile>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        await EnsureCatalogAsync(cancellationToken);
        // A null or blank query gives no terms, so the first 60 profiles in alphabetical order are
        // returned; otherwise every term must occur in the name as a case-insensitive substring,
        // e.g. "hd 650" needs both "hd" and "650".
        var terms = (query ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _catalog!
            .Where(p => terms.Length == 0 || terms.All(term => p.Name.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Take(60)
            .ToArray();
    }

    private static async Task EnsureCatalogAsync(CancellationToken cancellationToken)
    {
        if (_catalog is not null)
        {
            return;
        }

        // The second null check below is needed because another caller may have filled the catalog
        // while this one waited here.
        await CatalogLock.WaitAsync(cancellationToken);
        try
        {
            if (_catalog is not null)
            {
                return;
            }

            using var response = await Http.GetAsync(TreeUrl, cancellationToken);
            // An HTTP error throws here, the finally block still releases the lock, and _catalog
            // stays null.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var tree = document.RootElement.GetProperty("tree");
            var profiles = new List<AutoEqProfile>();
            foreach (var item in tree.EnumerateArray())
            {
                if (!item.TryGetProperty("path", out var pathNode)) continue;
                var path = pathNode.GetString();
                if (string.IsNullOrWhiteSpace(path)) continue;
                // В репозитории у каждого наушника есть несколько кривых разных измерителей:
                // results/oratory1990/over-ear/Sennheiser HD 650/Sennheiser HD 650 GraphicEQ.txt и т. д.
                if (!path.StartsWith("results/", StringComparison.OrdinalIgnoreCase) ||
                    !path.EndsWith(" GraphicEQ.txt", StringComparison.OrdinalIgnoreCase)) continue;
                // The file name after the last slash, minus the " GraphicEQ.txt" suffix, becomes
                // the model name, so one model appears once per measurement folder.
                var filename = path[(path.LastIndexOf('/') + 1)..];
                var name = filename[..^" GraphicEQ.txt".Length];
                if (string.IsNullOrWhiteSpace(name)) continue;
                profiles.Add(new AutoEqProfile(name, path));
            }
            // Grouping by full path removes only duplicate paths, compared case-insensitively;
            // entries with the same name from different sources all remain.
            _catalog = profiles
                .GroupBy(p => p.RepositoryPath, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }
        finally
        {
            CatalogLock.Release();
        }
    }

    public static async Task<(double[] gain, double preamp)> DownloadCurveAsync(AutoEqProfile profile, CancellationToken cancellationToken = default)
    {
        // Each segment is escaped on its own, so spaces become %20 while the slashes stay path
        // separators.
        var rawUrl = RawBase + string.Join('/', profile.RepositoryPath.Split('/').Select(Uri.EscapeDataString));
        var body = await Http.GetStringAsync(rawUrl, cancellationToken);
        var geq = body.Split('\n')
            .FirstOrDefault(line => line.TrimStart().StartsWith("GraphicEQ:", StringComparison.OrdinalIgnoreCase));
        if (geq is null) throw new InvalidDataException("В профиле AutoEQ не найдена кривая GraphicEQ.");

        var points = new List<(double Frequency, double Amplitude)>();
        // The text after the colon is a list of "frequency gain" pairs separated by ';'. Malformed
        // pairs are skipped silently, and frequencies must be positive because interpolation takes
        // their logarithm.
        foreach (var pair in geq[(geq.IndexOf(':') + 1)..].Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var values = pair.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (values.Length >= 2 &&
                double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var frequency) && frequency > 0 &&
                double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var amplitude))
            {
                points.Add((frequency, amplitude));
            }
        }
        // InterpolateLog assumes ascending frequencies when it scans for the first point at or
        // above the target.
        points.Sort((a, b) => a.Frequency.CompareTo(b.Frequency));
        if (points.Count < 2) throw new InvalidDataException("Кривая AutoEQ повреждена или пуста.");

        var curve = new double[10];
        for (var i = 0; i < curve.Length; i++)
        {
            curve[i] = InterpolateLog(points, EqualizerService.BandFrequencies[i]);
        }
        // The preamp cancels the largest boost to avoid clipping: a maximum of +4.5 dB gives −4.5,
        // all bands at or below 0 give 0, and +15 is capped at −12.
        var preamp = Math.Min(0, -curve.Max());
        return (curve, Math.Clamp(preamp, -12, 0));
    }

    public static async Task MatchOutputDeviceAsync(DeviceInformation? device)
    {
        // The increment comes before the enabled check, so even a disabled call invalidates runs
        // that are still in flight.
        var generation = Interlocked.Increment(ref _matchGeneration);
        if (!SettingsService.Settings.AutoEqEnabled) return;
        if (device is null)
        {
            SetDeviceStatus("Не удалось определить текущее устройство вывода");
            return;
        }

        SetDeviceStatus($"Обнаружено устройство: {device.Name}. Подбираю профиль…");
        try
        {
            await EnsureCatalogAsync(CancellationToken.None);
            var match = FindBestMatch(device.Name);
            // This is rechecked after each await, and a stale run leaves the equalizer and the
            // status untouched.
            if (generation != Volatile.Read(ref _matchGeneration)) return;
            if (match is null)
            {
                EqualizerService.ClearAutoEqProfile();
                SetDeviceStatus($"Устройство: {device.Name}. Подходящего профиля AutoEq не найдено — исходное звучание без изменений.");
                return;
            }

            var (curve, preamp) = await DownloadCurveAsync(match);
            if (generation != Volatile.Read(ref _matchGeneration)) return;
            EqualizerService.SetAutoEqProfile(match.Name, curve, preamp);
            SetDeviceStatus($"Наушники: {device.Name} · применён AutoEQ-профиль {match.Name}");
        }
        catch (Exception ex)
        {
            // Errors from the catalog or the download are reported only if this run is still the
            // latest.
            if (generation == Volatile.Read(ref _matchGeneration))
                SetDeviceStatus($"Не удалось подобрать AutoEQ для {device.Name}: {ex.Message}");
        }
    }

    public static async Task MatchCurrentOutputDeviceAsync()
    {
        // An empty setting means the system default output device is used.
        var selectedId = SettingsService.Settings.OutputDeviceId;
        var device = string.IsNullOrWhiteSpace(selectedId)
            ? await AudioDeviceService.GetSystemDefaultOutputAsync()
            : await AudioDeviceService.FindByIdAsync(selectedId);
        await MatchOutputDeviceAsync(device);
    }

    private static AutoEqProfile? FindBestMatch(string deviceName)
    {
        if (_catalog is null || string.IsNullOrWhiteSpace(deviceName)) return null;
        var deviceTokens = Tokens(deviceName);
        if (deviceTokens.Count == 0) return null;

        // Для пользователя важнее обязательное совпадение конкретной модели, чем максимальная
        // оценка схожести. Например, «Soundcore Life Q35» должно находить «Soundcore Life Q35»,
        // а не любой другой профиль с одинаково уважаемым измерителем.
        var ranked = _catalog
            .Select(profile =>
            {
                var profileTokens = Tokens(profile.Name);
                // Coverage is the share of the profile's tokens found in the device name: profile
                // tokens {aa, bb, q35} against device tokens {aa, bb, q35} give overlap 3 and
                // coverage 1.0.
                var overlap = profileTokens.Count(deviceTokens.Contains);
                var coverage = profileTokens.Count == 0 ? 0 : (double)overlap / profileTokens.Count;
                // The second path segment is the measurement source folder; three named sources
                // score 3, 2 and 1 and all others 0, which only breaks ties.
                var source = profile.RepositoryPath.Split('/').ElementAtOrDefault(1) ?? "";
                var credibility = source.Equals("oratory1990", StringComparison.OrdinalIgnoreCase) ? 3
                    : source.Equals("crinacle", StringComparison.OrdinalIgnoreCase) ? 2
                    : source.Equals("Rtings", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                return (profile, score: coverage, overlap, credibility);
            })
            .Where(x => x.overlap > 0)
            .OrderByDescending(x => x.score)
            .ThenByDescending(x => x.overlap)
            .ThenByDescending(x => x.credibility)
            .ToList();

        // A match needs at least two shared tokens and must cover at least half of the profile's
        // tokens.
        if (ranked.Count == 0 || ranked[0].overlap < 2 || ranked[0].score < .5)
            return null;
        // Entries with the same name from other sources are not rivals. If the best differently
        // named entry is within 0.08 of the top score, e.g. 1.0 against 0.95, no profile is
        // chosen; against 0.67 the top one wins.
        var second = ranked.Skip(1).FirstOrDefault(x => !string.Equals(x.profile.Name, ranked[0].profile.Name, StringComparison.OrdinalIgnoreCase));
        if (second.profile is not null && Math.Abs(second.score - ranked[0].score) < .08)
            return null; // неоднозначно — лучше ничего не применять
        return ranked[0].profile;
    }

    private static HashSet<string> Tokens(string value)
    {
        // Generic words are dropped so they cannot create overlap between unrelated names.
        var ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "headphone","headphones","headset","earphone","earphones","earbud","earbuds","stereo","handsfree",
            "audio","sound","bluetooth","wireless","speaker","speakers","mic","microphone","usb","device","high","definition"
        };
        // Lowercases and keeps runs of ASCII letters and digits longer than one character, so "HD
        // 650 (Bluetooth)" gives {hd, 650} and non-Latin names give no tokens.
        return Regex.Matches(value.ToLowerInvariant(), "[a-z0-9]+")
            .Select(m => m.Value)
            .Where(token => token.Length > 1 && !ignored.Contains(token))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Handlers run synchronously on the caller's thread, right after the stored text is updated.
    /// </summary>
    public static void SetDeviceStatus(string text)
    {
        DeviceStatus = text;
        DeviceStatusChanged?.Invoke(text);
    }

    /// <summary>
    /// Interpolates linearly in log-frequency and clamps outside the curve's range: between (100
    /// Hz, 2 dB) and (1000 Hz, −2 dB), a target of 316 Hz sits halfway, which gives about 0 dB.
    /// </summary>
    private static double InterpolateLog(IReadOnlyList<(double Frequency, double Amplitude)> points, double target)
    {
        if (target <= points[0].Frequency) return points[0].Amplitude;
        if (target >= points[^1].Frequency) return points[^1].Amplitude;
        for (var i = 1; i < points.Count; i++)
        {
            // Because of the clamps above, a.Frequency < target ≤ b.Frequency holds here, so the
            // divisor is never zero.
            if (points[i].Frequency < target) continue;
            var a = points[i - 1];
            var b = points[i];
            var position = (Math.Log(target) - Math.Log(a.Frequency)) / (Math.Log(b.Frequency) - Math.Log(a.Frequency));
            return a.Amplitude + (b.Amplitude - a.Amplitude) * position;
        }
        return points[^1].Amplitude;
    }

    /// <summary>
    /// ToString returns Name, so anything that shows the record as text shows the model name.
    /// </summary>
    public sealed record AutoEqProfile(string Name, string RepositoryPath)
    {
        public override string ToString() => Name;
    }
}
