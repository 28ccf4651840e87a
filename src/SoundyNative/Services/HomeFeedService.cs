/*
 * Supplies the two home-screen rows, a chart row and a row of new releases by favourite artists.
 * Each row is fetched through MusicApiService and mirrored to its own JSON file named after the
 * row. FetchAsync writes a non-empty result to that file and falls back to the cached copy when
 * the fetch comes back empty, so the last good list still shows. LoadCached can also be called
 * alone, before any fetch. TasteArtists feeds the release row, and ReleaseLabel formats each
 * track's date for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SoundyNative.Models;

namespace SoundyNative.Services;

/// <summary>
/// Ряды главной: чарт («modern») и новые релизы любимых артистов («releases»).
/// Каждый ряд кэшируется в %LOCALAPPDATA%\Soundy\Cache\Home\{name}.json и показывается сразу при запуске.
/// </summary>
public static class HomeFeedService
{
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Soundy", "Cache", "Home");

    public static List<Track> LoadCached(string name)
    {
        try
        {
            // The row name becomes the file name, so "modern" and "releases" each get their own
            // file; a missing, unreadable or malformed file yields an empty list rather than an
            // exception.
            var path = Path.Combine(CacheDir, name + ".json");
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<Track>>(File.ReadAllText(path)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public static Task<List<Track>> GetModernAsync()
        => FetchAsync("modern", MusicApiService.GetTrendingReleasesAsync);

    public static Task<List<Track>> GetReleasesAsync()
        => FetchAsync("releases", () => MusicApiService.GetArtistReleasesAsync(TasteArtists(10)));

    private static async Task<List<Track>> FetchAsync(string name, Func<Task<List<Track>>> fetch)
    {
        var tracks = await fetch();
        // An empty result counts as no data: the cache is neither overwritten nor cleared, and its
        // last contents are returned instead.
        if (tracks.Count == 0) return LoadCached(name);
        try
        {
            Directory.CreateDirectory(CacheDir);
            // Write errors are swallowed, so the freshly fetched tracks are still returned even
            // when the cache folder cannot be written.
            File.WriteAllText(Path.Combine(CacheDir, name + ".json"), JsonSerializer.Serialize(tracks));
        }
        catch { }
        return tracks;
    }

    /// <summary>Любимые артисты: сначала те, на кого подписан пользователь, затем самые слушаемые.</summary>
    public static List<string> TasteArtists(int count)
        => (SettingsService.Settings.FollowedArtists ?? new List<string>())
            .Concat(WaveService.Profile.ArtistPlayCounts.OrderByDescending(kv => kv.Value).Select(kv => kv.Key))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(count)
            .ToList();

    /// <summary>Когда вышел релиз: «сегодня», «вчера», «3 дн. назад», «17 мая»; год как есть; null, если даты нет.</summary>
    public static string? ReleaseLabel(Track track)
    {
        var raw = track?.ReleaseDate?.Trim() ?? "";
        // A value of exactly four digits is treated as a bare year and returned unchanged, before
        // any date parsing.
        if (raw.Length == 4 && int.TryParse(raw, out _)) return raw;
        if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date)) return null;
        // Whole days between today and the release day, both taken at midnight; a release three
        // days ago gives 3 and the label "3 дн. назад", while a future date gives a negative count
        // and falls to the full-date branch.
        var days = (DateTime.Today - date.Date).Days;
        return days switch
        {
            0 => "сегодня",
            1 => "вчера",
            > 1 and < 7 => $"{days} дн. назад",
            _ => date.ToString(date.Year == DateTime.Today.Year ? "d MMMM" : "d MMMM yyyy", CultureInfo.GetCultureInfo("ru-RU")),
        };
    }
}
