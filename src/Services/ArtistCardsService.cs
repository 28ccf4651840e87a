/*
 * Builds the home-feed artist cards and keeps a JSON copy of the last result on disk. LoadCached
 * returns that saved list so cards can show before GetAsync finishes. GetAsync merges taste and
 * similar names, fetches cards through MusicApiService, marks the taste artists and rewrites the
 * cache. FansLabel and TypeLabel turn card fields into Russian display text.
 */
using System.IO;
using System.Text.Json;
using SoundyNative.Models;

namespace SoundyNative.Services;

/// <summary>
/// One artist card, both as fetched and as stored in the cache file; the property names become the
/// JSON keys.
/// </summary>
public class ArtistCardInfo
{
    public string Name { get; set; } = "";
    public string Img { get; set; } = "";
    public long Fans { get; set; }
    public string? LatestTitle { get; set; }
    public string? LatestDate { get; set; }
    public string? LatestType { get; set; }
    public Track? LatestTrack { get; set; }
    public bool IsTaste { get; set; }
}

/// <summary>
/// Карточки исполнителей: приоритет — любимые исполнители, затем похожие.
/// Кэш отдельно от библиотеки (обложки покажем сразу, без анимации инициализации).
/// </summary>
public static class ArtistCardsService
{
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Soundy", "Cache", "Home", "artists.json");

    public static List<ArtistCardInfo> LoadCached()
    {
        try
        {
            // A missing file, a null JSON document or any read or parse error all give an empty
            // list.
            return File.Exists(CachePath)
                ? JsonSerializer.Deserialize<List<ArtistCardInfo>>(File.ReadAllText(CachePath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    /// <summary>Сначала любимые, затем схожие; результат кэшируется.</summary>
    public static async Task<List<ArtistCardInfo>> GetAsync(IEnumerable<string> similar)
    {
        var taste = HomeFeedService.TasteArtists(10);
        // Taste names come first, so when a similar name normalizes to the same key, the taste
        // spelling is the one kept. Blank names are dropped, and at most 20 distinct artists are
        // requested.
        var order = taste
            .Concat(similar)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .GroupBy(n => WaveService.NormalizeKey(n))
            .Select(g => g.First())
            .Take(20)
            .ToList();
        var cards = await MusicApiService.GetArtistCardsAsync(order);

        var tasteSet = new HashSet<string>(taste.Select(WaveService.NormalizeKey));
        foreach (var c in cards) c.IsTaste = tasteSet.Contains(WaveService.NormalizeKey(c.Name));

        // An empty result leaves the previous cache in place, and write errors are ignored.
        if (cards.Count > 0)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, JsonSerializer.Serialize(cards));
            }
            catch { }
        }
        return cards;
    }

    public static string FansLabel(long fans)
    {
        if (fans <= 0) return "Исполнитель";
        long m10 = fans % 10, m100 = fans % 100;
        // Russian plural form from the last digits: 21 gives фанат and 23 gives фаната, while 12
        // and 25 give фанатов.
        var word = m10 == 1 && m100 != 11 ? "фанат"
                 : m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? "фаната"
                 : "фанатов";
        return $"{fans.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))} {word}";
    }

    public static string TypeLabel(string? type) => type switch
    {
        "single" => "Сингл",
        "ep" => "EP",
        "album" => "Альбом",
        "compile" => "Сборник",
        _ => "Релиз",
    };
}
