/*
 * Keeps a per-user listening profile and turns it into a personalised "wave" playlist. The
 * recording methods (RecordTrackPlay, AddListenTime, RecordSkip, RecordLike) update the shared
 * static Profile, schedule a debounced JSON save and report stats to SyncService.
 * GenerateWaveTracksAsync reads that profile, the history file and liked tracks to rank seed
 * artists, fetches similar and artist tracks concurrently, filters them through ShouldKeepTrack,
 * and interleaves per-artist queues into at most 30 tracks. The static constructor loads the
 * profile for the current user and reloads it whenever AuthService reports a user change.
 * MergeRemoteProfile folds in another copy by taking maxima and unions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SoundyNative.Services;


public static class WaveService
{
    /// <summary>
    /// Case-insensitive keys of tracks already handed out, as normalised "artist|title" plus
    /// "id:"-prefixed ids; ShouldKeepTrack rejects anything found here. Nothing in this class saves
    /// or clears it.
    /// </summary>
    public static readonly HashSet<string> ServedKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number of distinct played track ids needed before IsWaveReady turns true.
    /// </summary>
    public const int RequiredTracksForWave = 3;
    public static event Action? WaveStateChanged;
    /// <summary>
    /// Seconds of listening added since the last periodic save in AddListenTime; it lives only in
    /// memory and resets to 0 at each 30-second save.
    /// </summary>
    private static double _unsavedListen;
    /// <summary>
    /// Created in the static constructor; Save schedules it and Flush forces it.
    /// </summary>
    private static readonly DebouncedWriter _profileWriter;

    /// <summary>
    /// Builds the per-user profile path under local application data and creates the folder if
    /// needed, so the path depends on whichever user AuthService reports at call time.
    /// </summary>
    private static string GetProfilePath()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Soundy", "UserData");
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        return Path.Combine(folder, AuthService.GetCurrentUserId() + "_wave.json");
    }

    /// <summary>
    /// Same folder as the profile, but for the play-history list read by BuildPlayedFilters and
    /// GenerateWaveTracksAsync; this method only builds the path.
    /// </summary>
    private static string GetHistoryPath()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Soundy", "UserData");
        return Path.Combine(folder, AuthService.GetCurrentUserId() + "_history.json");
    }

    /// <summary>
    /// Normalised "artist|title" key; a track with neither part yields just "|", and a null track
    /// yields an empty string.
    /// </summary>
    private static string ServedKey(SoundyNative.Models.Track t)
        => t == null ? "" : NormalizeKey(t.Artist) + "|" + NormalizeKey(t.Title);

    public static void MarkServed(SoundyNative.Models.Track t)
    {
        if (t == null) return;
        var key = ServedKey(t);
        // Skips the bare "|" key so tracks with no usable artist or title don't block one another.
        if (!string.IsNullOrWhiteSpace(key) && key != "|")
            ServedKeys.Add(key);
        if (!string.IsNullOrEmpty(t.Id))
            ServedKeys.Add("id:" + t.Id);
    }
    /// <summary>
    /// With 1 distinct id RemainingTracksToForm is 2; with 5 it is 0 because of the Math.Max floor.
    /// </summary>
    public static bool IsWaveReady => Profile.UniqueTrackIds.Count >= RequiredTracksForWave;

    public static int RemainingTracksToForm =>
        Math.Max(0, RequiredTracksForWave - Profile.UniqueTrackIds.Count);

    /// <summary>
    /// Shared mutable profile read by every recorder, the writer lambda and the generator; Load
    /// replaces the whole instance rather than editing it.
    /// </summary>
    public static WaveProfile Profile { get; private set; } = new WaveProfile();

    static WaveService()
    {
        // The lambda reads GetProfilePath and Profile when the writer calls it, so a debounced
        // save writes the profile current at that moment to the current user's file.
        _profileWriter = new DebouncedWriter(TimeSpan.FromSeconds(2),
            () => (GetProfilePath(),
                JsonSerializer.Serialize(Profile,
                    new JsonSerializerOptions { WriteIndented = true })));
        // Load runs before the UserChanged subscription, so the first profile is the one for the
        // user current at type initialisation.
        Load();
        AuthService.UserChanged += () => ReloadForCurrentUser();
    }

    /// <summary>
    /// Swaps in the current user's stored profile (or a fresh one) and raises WaveStateChanged so
    /// listeners refresh.
    /// </summary>
    public static void ReloadForCurrentUser()
    {
        Load();
        WaveStateChanged?.Invoke();
    }

    public static void RecordTrackPlay(SoundyNative.Models.Track track)
    {
        // Plays without an id are ignored entirely and count toward nothing.
        if (track == null || string.IsNullOrWhiteSpace(track.Id)) return;

        Profile.TotalPlays++;

        // UniqueTrackIds is a list, so the Contains check keeps it free of duplicates; its count
        // drives IsWaveReady.
        if (!Profile.UniqueTrackIds.Contains(track.Id))
            Profile.UniqueTrackIds.Add(track.Id);

        if (!string.IsNullOrWhiteSpace(track.Artist))
        {
            Profile.ArtistPlayCounts.TryGetValue(track.Artist, out int aCount);
            Profile.ArtistPlayCounts[track.Artist] = aCount + 1;
        }

        // Genre "Various" carries no taste signal and is not counted.
        if (!string.IsNullOrWhiteSpace(track.Genre) && track.Genre != "Various")
        {
            Profile.GenrePlayCounts.TryGetValue(track.Genre, out int gCount);
            Profile.GenrePlayCounts[track.Genre] = gCount + 1;
        }

        // Per-track stats are keyed by SyncService.Key; the newest Track object replaces the
        // stored one on every play.
        var key = SyncService.Key(track);
        if (!Profile.TrackPlays.TryGetValue(key, out var stat))
            Profile.TrackPlays[key] = stat = new TrackPlayStat();
        stat.Track = track;
        stat.Count++;
        stat.LastPlayed = DateTime.UtcNow;

        // Past 400 entries it drops the 100 least-played, oldest first among equal counts, so 401
        // entries shrink to 301; ToList materialises the keys before anything is removed.
        if (Profile.TrackPlays.Count > 400)
        {
            foreach (var old in Profile.TrackPlays
                .OrderBy(kv => kv.Value.Count).ThenBy(kv => kv.Value.LastPlayed).Take(100)
                .Select(kv => kv.Key).ToList())
                Profile.TrackPlays.Remove(old);
        }
        // Moves the title to the front, removing an earlier copy first, and keeps at most 50 by
        // dropping the oldest from the end.
        Profile.RecentTrackTitles.Remove(track.Title);
        Profile.RecentTrackTitles.Insert(0, track.Title);
        if (Profile.RecentTrackTitles.Count > 50)
            Profile.RecentTrackTitles.RemoveAt(Profile.RecentTrackTitles.Count - 1);
        // Save is debounced; the stats sync and change event follow so listeners see the updated
        // counts.
        Save();
        SyncService.RecordStats();
        WaveStateChanged?.Invoke();
    }

    public static void AddListenTime(SoundyNative.Models.Track track, double seconds)
    {
        // Only slices of more than 0 and at most 5 seconds are accepted, so playback must be
        // reported in small increments; larger or non-positive values are dropped.
        if (track == null || seconds <= 0 || seconds > 5) return;
        // ListenedSince is stamped once, on the first accepted slice.
        Profile.ListenedSince ??= DateTime.Now;
        Profile.ListenedSeconds += seconds;
        var key = SyncService.Key(track);
        Profile.TrackListenSeconds.TryGetValue(key, out var heard);
        heard += seconds;
        Profile.TrackListenSeconds[key] = heard;
        // Unknown duration falls back to 180 seconds. Each tier needs the larger of a fixed floor
        // and a share of the length: for 180 s, tier 1 at 36 s, tier 2 at 93.6 s, tier 3 at 147.6
        // s; for a 30 s track the floors win at 12, 25 and 45 s.
        var len = track.Duration.TotalSeconds > 0 ? track.Duration.TotalSeconds : 180;
        int rewardTier = heard >= Math.Max(45, len * .82) ? 3
            : heard >= Math.Max(25, len * .52) ? 2
            : heard >= Math.Max(12, len * .2) ? 1 : 0;
        // Only the gain over the tier already paid for this key is added to taste, so jumping from
        // 0 to 3 adds weight 3 once, and later slices at tier 3 add nothing.
        Profile.TrackListenRewardTiers.TryGetValue(key, out int paidTier);
        if (rewardTier > paidTier)
        {
            AddTrackTaste(track, rewardTier - paidTier);
            Profile.TrackListenRewardTiers[key] = rewardTier;
        }
        // Trims and saves only after 30 accumulated seconds rather than on every slice; the
        // counter resets to 0 instead of carrying the remainder.
        _unsavedListen += seconds;
        if (_unsavedListen >= 30)
        {
            _unsavedListen = 0;
            TrimTrackTaste();
            Save();
            SyncService.RecordStats();
        }
    }

    /// <summary>
    /// A skip raises the artist's skip count, which is subtracted from play counts when ranking
    /// seed artists, and lowers tag affinity by 2; it saves and syncs but raises no
    /// WaveStateChanged.
    /// </summary>
    public static void RecordSkip(SoundyNative.Models.Track track)
    {
        if (track == null) return;
        if (!string.IsNullOrWhiteSpace(track.Artist))
        {
            Profile.ArtistSkipCounts.TryGetValue(track.Artist, out int counter);
            Profile.ArtistSkipCounts[track.Artist] = counter + 1;
        }
        AddTrackTaste(track, -2);
        Save();
        SyncService.RecordStats();
    }

    public static void RecordLike(SoundyNative.Models.Track track, bool liked = true)
    {
        if (track == null) return;
        // Acts only on a real state change: liking an already-liked track, or unliking one that
        // isn't liked, does nothing.
        var alreadyLiked = Profile.LikedTrackIds.Contains(track.Id);
        if (liked && !alreadyLiked)
        {
            Profile.LikedTrackIds.Add(track.Id);
            // A like is worth +4 taste and +3 artist plays; unliking reverses both, with the
            // artist count floored at 0 and left alone if the artist has no entry.
            AddTrackTaste(track, 4);
            if (!string.IsNullOrWhiteSpace(track.Artist))
            {
                Profile.ArtistPlayCounts.TryGetValue(track.Artist, out int aCount);
                Profile.ArtistPlayCounts[track.Artist] = aCount + 3;
            }
            Save();
            SyncService.RecordStats();
            WaveStateChanged?.Invoke();
        }
        else if (!liked && alreadyLiked)
        {
            Profile.LikedTrackIds.Remove(track.Id);
            AddTrackTaste(track, -4);
            if (!string.IsNullOrWhiteSpace(track.Artist) &&
                Profile.ArtistPlayCounts.TryGetValue(track.Artist, out int aCount))
                Profile.ArtistPlayCounts[track.Artist] = Math.Max(0, aCount - 3);
            Save();
            SyncService.RecordStats();
            WaveStateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Spreads weight over the track's tags plus its genre (unless "Various"), normalised, with
    /// one-character results dropped and duplicates merged case-insensitively. Each score is
    /// clamped to -40..100, so 98 + 4 stores 100 and -39 - 2 stores -40.
    /// </summary>
    private static void AddTrackTaste(SoundyNative.Models.Track track, int weight)
    {
        if (weight == 0) return;
        var tags = track.Tags ?? new List<string>();
        if (!string.IsNullOrWhiteSpace(track.Genre) &&
            !string.Equals(track.Genre, "Various", StringComparison.OrdinalIgnoreCase))
            tags = tags.Append(track.Genre).ToList();
        foreach (var tag in tags.Select(NormalizeKey).Where(t => t.Length > 1).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Profile.TagAffinity.TryGetValue(tag, out int score);
            Profile.TagAffinity[tag] = Math.Clamp(score + weight, -40, 100);
        }
    }

    /// <summary>
    /// Bounds profile size. More than 500 listen-second entries are cut to the 400 most listened,
    /// and their reward tiers go too, so a removed key starts earning tiers from zero again. More
    /// than 300 tag scores are cut to the 250 with the largest magnitude, so strong dislikes
    /// survive as well as strong likes.
    /// </summary>
    private static void TrimTrackTaste()
    {
        if (Profile.TrackListenSeconds.Count > 500)
        {
            foreach (var old in Profile.TrackListenSeconds.OrderBy(kv => kv.Value)
                .Take(Profile.TrackListenSeconds.Count - 400).Select(kv => kv.Key).ToHashSet())
            {
                Profile.TrackListenSeconds.Remove(old);
                Profile.TrackListenRewardTiers.Remove(old);
            }
        }
        if (Profile.TagAffinity.Count > 300)
        {
            foreach (var old in Profile.TagAffinity.OrderBy(kv => Math.Abs(kv.Value))
                .Take(Profile.TagAffinity.Count - 250).Select(kv => kv.Key).ToList())
                Profile.TagAffinity.Remove(old);
        }
    }

    /// <summary>
    /// Uses the same tag set as AddTrackTaste and sums the two highest affinities, with unknown
    /// tags counting 0: tags scored 10, 5 and -3 give 15, a single tag at -5 gives -5, and no
    /// usable tags give 0.
    /// </summary>
    private static double TasteScore(SoundyNative.Models.Track track)
    {
        var tags = track.Tags ?? new List<string>();
        if (!string.IsNullOrWhiteSpace(track.Genre) &&
            !string.Equals(track.Genre, "Various", StringComparison.OrdinalIgnoreCase))
            tags = tags.Append(track.Genre).ToList();
        var affinities = tags.Select(NormalizeKey).Where(t => t.Length > 1).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(t => Profile.TagAffinity.TryGetValue(t, out var v) ? v : 0).ToList();
        if (affinities.Count == 0) return 0;
        return affinities.OrderByDescending(x => x).Take(2).Sum() * 1.0;
    }

    /// <summary>
    /// Adds a flat 8 when the normalised title, genre and tags contain any hint for the mode as a
    /// substring, so "rock" also matches inside a longer word; Mix and the other modes get 0.
    /// </summary>
    private static double MoodFitScore(SoundyNative.Models.Track track, WaveMode mode)
    {
        var metadata = NormalizeKey($"{track.Title} {track.Genre} {string.Join(" ", track.Tags ?? new List<string>())}");
        string[] hints = mode switch
        {
            WaveMode.Energetic => ["phonk", "hardstyle", "hardcore", "metal", "punk", "drill", "rave", "dance"],
            WaveMode.Calm => ["ambient", "acoustic", "dream", "slow", "bedroom", "chill", "lofi", "soft"],
            WaveMode.Drive => ["darkwave", "post punk", "synthwave", "night drive", "electronic", "rock", "phonk"],
            _ => [],
        };
        return hints.Any(hint => metadata.Contains(NormalizeKey(hint), StringComparison.Ordinal)) ? 8 : 0;
    }

    /// <summary>
    /// Rejects blank titles; titles or artists with characters from U+0900 to U+0DFF (the Indic
    /// script blocks, Devanagari through Sinhala); anything whose normalised tags, genre, title or
    /// artist contain a mainstream term as a substring; and tracks whose source normalises to "ym"
    /// that have no non-blank tags and a blank or generic genre.
    /// </summary>
    public static bool IsNicheDiscoveryCandidate(SoundyNative.Models.Track track)
    {
        if (track == null || string.IsNullOrWhiteSpace(track.Title)) return false;
        var all = track.Title + " " + track.Artist;
        if (all.Any(ch => ch >= '\u0900' && ch <= '\u0DFF')) return false;

        var tags = track.Tags ?? new List<string>();
        var metadataParts = tags
            .Append(track.Genre ?? string.Empty)
            .Select(NormalizeKey)
            .Where(v => !string.IsNullOrWhiteSpace(v));
        var metadata = string.Join(" | ", metadataParts);
        string[] mainstream =
        {
            "chart", "top 40", "top 50", "top 100", "viral hits", "mainstream",
            "bollywood", "hindi pop", "punjabi pop", "bhangra", "desi pop", "indian pop",
            "filmi", "tollywood", "kollywood", "tamil pop", "telugu pop", "bengali pop", "marathi pop"
        };
        var searchable = NormalizeKey(metadata + " " + all);
        if (mainstream.Any(term => searchable.Contains(NormalizeKey(term), StringComparison.Ordinal)))
            return false;

        bool hasSpecificYandexMetadata = tags.Any(tag => !string.IsNullOrWhiteSpace(tag));
        bool genericYandex = string.IsNullOrWhiteSpace(track.Genre) ||
            NormalizeKey(track.Genre) is "яндекс музыка" or "yandex music" or "pop";
        if (SoundyNative.Models.MusicSource.Normalize(track.Source) == "ym" &&
            !hasSpecificYandexMetadata && genericYandex)
            return false;

        return true;
    }

    /// <summary>
    /// Lower-cases and trims, removes every (...) and [...] group, keeps only letters, digits and
    /// plain spaces, then collapses runs of spaces. "Song (Remix) [Live]!" becomes "song";
    /// punctuation and tabs vanish, so "a-b" becomes "ab".
    /// </summary>
    public static string NormalizeKey(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;

        s = s.ToLowerInvariant().Trim();

        // Non-greedy, so "a (x) b (y)" loses both groups instead of everything from the first "("
        // to the last ")".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\(.*?\)|\[.*?\]", "");

        var sb = new StringBuilder();
        foreach (var c in s)
        {
            if (char.IsLetterOrDigit(c) || c == ' ')
                sb.Append(c);
        }

        var normalized = sb.ToString();

        return string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Checks run in order: discovery and language rules, then served keys, then played history.
    /// Passing all three sets avoids rebuilding them, which rereads the history file; passing empty
    /// sets, as the favourites path in GenerateWaveTracksAsync does, lets played tracks through.
    /// </summary>
    public static bool ShouldKeepTrack(SoundyNative.Models.Track t,
        HashSet<string> playedIds = null, HashSet<string> playedTitles = null,
        HashSet<string> playedArtistTitles = null)
    {
        if (t == null)
            return false;

        if (!IsNicheDiscoveryCandidate(t)) return false;
        if (!MatchesLanguageFilter(t)) return false;

        if (ServedKeys.Contains(ServedKey(t)))
            return false;
        if (!string.IsNullOrEmpty(t.Id) && ServedKeys.Contains("id:" + t.Id))
            return false;

        // If any set is missing, all three are built, but only the missing ones are filled from
        // the result.
        if (playedIds == null || playedTitles == null || playedArtistTitles == null)
        {
            var built = BuildPlayedFilters();
            playedIds ??= built.ids;
            playedTitles ??= built.titles;
            playedArtistTitles ??= built.pairs;
        }

        if (!string.IsNullOrEmpty(t.Id) && playedIds.Contains(t.Id))
            return false;

        string normTitle = NormalizeKey(t.Title);
        // A title that normalises to nothing is rejected, since the title checks could not apply
        // to it.
        if (string.IsNullOrEmpty(normTitle))
            return false;

        if (playedTitles.Contains(normTitle))
            return false;

        string normArtist = NormalizeKey(t.Artist);
        // The artist|title pair check needs a normalised artist; without one only the id and title
        // checks apply.
        if (!string.IsNullOrEmpty(normArtist))
        {
            string combined = normArtist + "|" + normTitle;
            if (playedArtistTitles.Contains(combined))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Ids come from the profile plus the history file, titles from RecentTrackTitles plus history,
    /// and artist|title pairs from history only; all sets compare case-insensitively. A failure
    /// while reading or parsing history keeps whatever was gathered before it.
    /// </summary>
    public static (HashSet<string> ids, HashSet<string> titles, HashSet<string> pairs) BuildPlayedFilters()
    {
        var ids = new HashSet<string>(Profile.UniqueTrackIds, StringComparer.OrdinalIgnoreCase);
        var titles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var title in Profile.RecentTrackTitles)
        {
            string norm = NormalizeKey(title);
            if (!string.IsNullOrEmpty(norm))
                titles.Add(norm);
        }

        try
        {
            var histPath = GetHistoryPath();
            if (File.Exists(histPath))
            {
                var json = File.ReadAllText(histPath);
                var hist = JsonSerializer.Deserialize<List<SoundyNative.Models.Track>>(json);
                if (hist != null)
                {
                    foreach (var t in hist)
                    {
                        if (!string.IsNullOrEmpty(t.Id))
                            ids.Add(t.Id);

                        string normTitle = NormalizeKey(t.Title);
                        if (!string.IsNullOrEmpty(normTitle))
                            titles.Add(normTitle);

                        string normArtist = NormalizeKey(t.Artist);
                        if (!string.IsNullOrEmpty(normArtist) && !string.IsNullOrEmpty(normTitle))
                            pairs.Add(normArtist + "|" + normTitle);
                    }
                }
            }
        }
        catch { }

        return (ids, titles, pairs);
    }

    /// <summary>
    /// Stored as a string in settings and parsed case-insensitively; a missing or unknown value
    /// means RussianOnly. Setting it saves settings at once.
    /// </summary>
    public static WaveLanguageFilter LanguageFilter
    {
        get =>
            Enum.TryParse(SettingsService.Settings.WaveLanguageFilter, true, out WaveLanguageFilter filter)
                ? filter
                : WaveLanguageFilter.RussianOnly;
        set
        {
            SettingsService.Settings.WaveLanguageFilter = value.ToString();
            SettingsService.Save();
        }
    }

    private static bool MatchesLanguageFilter(SoundyNative.Models.Track track)
    {
        if (track == null) return false;

        // A track counts as Russian if its title or tags contain any character from the Cyrillic,
        // Cyrillic Supplement, Cyrillic Extended-A or Extended-B blocks; the artist name is not
        // checked.
        bool isRussian = (track.Title + " " + string.Join(" ", track.Tags ?? new List<string>()))
            .Any(ch => (ch >= '\u0400' && ch <= '\u052F') ||
                       (ch >= '\u2DE0' && ch <= '\u2DFF') ||
                       (ch >= '\uA640' && ch <= '\uA69F'));

        return LanguageFilter switch
        {
            WaveLanguageFilter.RussianOnly => isRussian,
            WaveLanguageFilter.NonRussianOnly => !isRussian,
            _ => true,
        };
    }

    /// <summary>
    /// Splits the candidate credit on , ; &amp; or the whole words feat, featuring and ft, then
    /// requires one normalised part to equal the normalised seed exactly: "X feat. Y" splits into
    /// "X " and ". Y", which normalise to "x" and "y". Seeds shorter than 2 normalised characters
    /// never match.
    /// </summary>
    private static bool MatchesArtistSeed(string candidateArtist, string seedArtist)
    {
        var expected = NormalizeKey(seedArtist);
        if (expected.Length < 2 || string.IsNullOrWhiteSpace(candidateArtist)) return false;

        return System.Text.RegularExpressions.Regex
            .Split(candidateArtist, @"[,;&]|\b(?:feat(?:uring)?|ft)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Select(NormalizeKey)
            .Any(name => name == expected);
    }

    
    public enum WaveMode { Mix, Energetic, Calm, Drive, Favorites, Discover, Niche, Popular }
    public enum WaveLanguageFilter { Any, RussianOnly, NonRussianOnly }

    /// <summary>
    /// Popular is folded into Niche on both read and write, so it is never stored or returned;
    /// missing or unparseable values give Mix, and parsing here is case-sensitive.
    /// </summary>
    public static WaveMode Mode
    {
        get => Enum.TryParse(SettingsService.Settings.WaveMode, out WaveMode m)
            ? (m == WaveMode.Popular ? WaveMode.Niche : m) : WaveMode.Mix;
        set { SettingsService.Settings.WaveMode = (value == WaveMode.Popular ? WaveMode.Niche : value).ToString(); SettingsService.Save(); }
    }

    public static readonly string[] CuratedSeedArtists =
    {
        "mapt0v", "cupsize", "LAZZY2WICE", "Eluvion", "fallen777angel", "dope17",
        "toxis", "greyrock", "индозер", "снялцепи", "alblak 52", "lov66",
        "baby cute", "kristiee", "kurokov", "kai angel", "9mice",
        "Буерак", "Перемотка", "Плохо", "Увула", "Пасош", "Duster",
        "Bladee", "Ecco2k", "Yabujin", "Burial", "Machine Girl", "Black Dresses",
        "Jane Remover", "Dean Blunt", "Snow Strippers", "Salem", "Oneohtrix Point Never",
        "Slauson Malone 1", "The Body", "Coil"
    };

    /// <summary>
    /// Ranks artists, searches for the top ones remotely, passes candidates through ShouldKeepTrack
    /// and a per-wave duplicate check into per-artist buckets, then interleaves the buckets ordered
    /// by taste and mood.
    /// </summary>
    public static async Task<List<SoundyNative.Models.Track>> GenerateWaveTracksAsync(string seedArtist = null)
    {
        var rand = new Random();
        var mode = Mode;

        // Built once and passed to every ShouldKeepTrack call, so the history file is read once
        // for filtering rather than once per candidate.
        var (playedIds, playedTitles, playedArtistTitles) = BuildPlayedFilters();

        
        // An artist's score is plays minus skips, plus 3 for each of the first 40 history entries
        // by that artist, plus 8 per liked track: 5 plays, 2 skips, two recent entries and one
        // like give 5 - 2 + 6 + 8 = 17.
        var artistScores = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in Profile.ArtistPlayCounts)
        {
            if (!string.IsNullOrWhiteSpace(kvp.Key))
            {
                Profile.ArtistSkipCounts.TryGetValue(kvp.Key, out int skips);
                artistScores[kvp.Key] = kvp.Value - skips;
            }
        }
        
        try
        {
            var histPath = GetHistoryPath();
            if (File.Exists(histPath))
            {
                var hist = JsonSerializer.Deserialize<List<SoundyNative.Models.Track>>(File.ReadAllText(histPath));
                if (hist != null)
                {
                    foreach (var t in hist.Take(40)) 
                    {
                        if (!string.IsNullOrWhiteSpace(t.Artist))
                        {
                            artistScores.TryGetValue(t.Artist, out int cur);
                            artistScores[t.Artist] = cur + 3;
                        }
                    }
                }
            }
        }
        catch { }

        
        
        try
        {
            foreach (var t in SoundyNative.ViewModels.MainViewModel.Instance?.LikedTracks.ToList() ?? new List<SoundyNative.Models.Track>())
            {
                if (!string.IsNullOrWhiteSpace(t.Artist))
                {
                    artistScores.TryGetValue(t.Artist, out int cur);
                    artistScores[t.Artist] = cur + 8;
                }
            }
        }
        catch { }

        
        // Only positive scores qualify, and at most 8 are kept, highest first.
        var topArtists = artistScores
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .Select(kv => kv.Key)
            .Take(8)
            .ToList();

        // A seed artist goes to the front even with no score; any existing copy is removed first
        // so it appears once.
        if (!string.IsNullOrWhiteSpace(seedArtist))
        {
            topArtists.Remove(seedArtist);
            topArtists.Insert(0, seedArtist);
        }

        var seenWave = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byArtist = new Dictionary<string, List<SoundyNative.Models.Track>>(StringComparer.OrdinalIgnoreCase);

        // Empty sets that stand in for the played filters when played tracks are allowed back in.
        var nothingPlayed = new HashSet<string>();

        // Drops filtered or already-collected tracks, keyed by normalised artist|title, and files
        // the rest under their own artist name, or under the seed when the artist is blank; bucket
        // names compare case-insensitively.
        void AddCandidate(SoundyNative.Models.Track t, string seedArt, bool allowPlayed = false)
        {
            if (!ShouldKeepTrack(t,
                    allowPlayed ? nothingPlayed : playedIds,
                    allowPlayed ? nothingPlayed : playedTitles,
                    allowPlayed ? nothingPlayed : playedArtistTitles))
                return;

            string normArtist = NormalizeKey(t.Artist);
            string normTitle = NormalizeKey(t.Title);
            string key = normArtist + "|" + normTitle;

            if (string.IsNullOrEmpty(normTitle) || !seenWave.Add(key))
            {
                return;
            }

            string artistKey = !string.IsNullOrWhiteSpace(t.Artist) ? t.Artist : seedArt;
            if (!byArtist.TryGetValue(artistKey, out var list))
            {
                list = new List<SoundyNative.Models.Track>();
                byArtist[artistKey] = list;
            }
            list.Add(t);
        }

        // Tests the text before the first comma or ampersand, or the whole trimmed name, against
        // the scored artists; Discover uses it to drop similar tracks by artists the user already
        // knows.
        bool ArtistScoreContains(string artistName)
        {
            if (string.IsNullOrWhiteSpace(artistName))
                return false;
            string primary = artistName.Split(new[] { ',', '&' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
            return artistScores.ContainsKey(primary) || artistScores.ContainsKey(artistName.Trim());
        }

        // Only the first 6 of the up to 8 top artists are fetched, each running its similar-track
        // lookup and artist search concurrently; a failure for one artist gives it empty lists
        // instead of failing the wave.
        var fetchTaskList = System.Linq.Enumerable.Take(topArtists, 6).Select(async artist =>
        {
            try
            {
                var similarTask = RecommendationService.FetchSimilarTracksAsync(artist);
                var artistTracksTask = MusicApiService.SearchAsync(artist, "all");
                await System.Threading.Tasks.Task.WhenAll(similarTask, artistTracksTask);
                return (ArtistContext: artist, Similar: await similarTask, ArtistTracks: await artistTracksTask);
            }
            catch { return (ArtistContext: artist, Similar: new List<SoundyNative.Models.Track>(), ArtistTracks: new List<SoundyNative.Models.Track>()); }
        }).ToList();

        var results = await System.Threading.Tasks.Task.WhenAll(fetchTaskList);

        // Favorites skips similar tracks, and Discover skips the artist's own tracks.
        // Artist-search results are kept only when the credit actually names that artist.
        bool wantsExact = mode != WaveMode.Favorites;
        bool wantsArtistFeature = mode != WaveMode.Discover;
        foreach (var fetched in results)
        {
            string artistContext = fetched.ArtistContext;
            if (wantsExact)
                foreach (var t in fetched.Similar)
                    if (mode != WaveMode.Discover || !ArtistScoreContains(t.Artist)) AddCandidate(t, artistContext);
            if (wantsArtistFeature)
                foreach (var t in fetched.ArtistTracks)
                    if (MatchesArtistSeed(t.Artist, artistContext))
                        AddCandidate(t, artistContext);
        }

        
        // Adds up to 10 random liked tracks, bypassing played-history checks but still subject to
        // the discovery, language and served-key rules.
        if (mode == WaveMode.Favorites)
        {
            try
            {
                var favoriteSeeds = SoundyNative.ViewModels.MainViewModel.Instance?.LikedTracks.ToList()
                    ?? new List<SoundyNative.Models.Track>();
                foreach (var t in favoriteSeeds.OrderBy(_ => rand.Next()).Take(10))
                    AddCandidate(t, t.Artist ?? "", true);
            }
            catch { }
        }

        
        // With fewer than 3 artist buckets, searches the top 3 artists again, and the seenWave
        // check drops repeats; Discover and Niche never take this fallback.
        if (byArtist.Count < 3 && mode != WaveMode.Discover && mode != WaveMode.Niche)
        {
            foreach (var fallback in System.Linq.Enumerable.Take(topArtists, 3))
            {
                try
                {
                    foreach (var t in await MusicApiService.SearchAsync(fallback, "all"))
                        AddCandidate(t, fallback);
                }
                catch { }
            }
        }

        var result = new List<SoundyNative.Models.Track>();
        // Each bucket becomes a queue ordered by taste plus mood fit, highest first, with random
        // order among ties.
        var artistQueues = byArtist.Values.Select(list =>
            new Queue<SoundyNative.Models.Track>(
                list.OrderByDescending(track => TasteScore(track) + MoodFitScore(track, mode))
                    .ThenBy(_ => rand.Next()))).ToList();

        
        // Round-robin takes one track per non-empty queue on each pass until 30; buckets of 3, 1
        // and 2 tracks give A, B, C, A, C, A.
        while (result.Count < 30 && artistQueues.Any(q => q.Count > 0))
        {
            foreach (var queue in artistQueues)
            {
                if (queue.Count > 0)
                {
                    result.Add(queue.Dequeue());
                    if (result.Count >= 30) break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Save asks the debounced writer for a later write; Flush asks it to write now.
    /// </summary>
    public static void Save() { _profileWriter.Schedule(); }
    public static void Flush() { _profileWriter.Flush(); }

    /// <summary>
    /// A missing file, unreadable JSON or a null result all give a fresh empty profile.
    /// </summary>
    public static void Load()
    {
        try
        {
            var path = GetProfilePath();
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                Profile = JsonSerializer.Deserialize<WaveProfile>(json) ?? new WaveProfile();
                return;
            }
        }
        catch { }
        Profile = new WaveProfile();
    }

    /// <summary>
    /// Counters keep the larger value, ListenedSince keeps the earlier date, and the id lists
    /// become unions.
    /// </summary>
    public static void MergeRemoteProfile(WaveProfile remote)
    {
        if (remote == null) return;
        Profile.TotalPlays = Math.Max(Profile.TotalPlays, remote.TotalPlays);
        Profile.ListenedSeconds = Math.Max(Profile.ListenedSeconds, remote.ListenedSeconds);
        if (Profile.ListenedSince == null || (remote.ListenedSince != null && remote.ListenedSince < Profile.ListenedSince))
            Profile.ListenedSince = remote.ListenedSince;
        foreach (var id in remote.UniqueTrackIds)
            if (!Profile.UniqueTrackIds.Contains(id)) Profile.UniqueTrackIds.Add(id);
        foreach (var id in remote.LikedTrackIds)
            if (!Profile.LikedTrackIds.Contains(id)) Profile.LikedTrackIds.Add(id);
        // Remote titles are walked backwards and inserted at the front, so they lead in remote
        // order: local [a, b] with remote [c, a] ends as [c, a, b]. The list is then cut to 50.
        foreach (var title in remote.RecentTrackTitles.AsEnumerable().Reverse())
        {
            Profile.RecentTrackTitles.Remove(title);
            Profile.RecentTrackTitles.Insert(0, title);
        }
        if (Profile.RecentTrackTitles.Count > 50) Profile.RecentTrackTitles.RemoveRange(50, Profile.RecentTrackTitles.Count - 50);
        // Takes the larger value per key, and a key missing locally counts as 0, so a remote tag
        // affinity of -5 new to this profile is stored as 0.
        void MergeCounts(Dictionary<string, int> target, Dictionary<string, int> source)
        {
            foreach (var (key, value) in source)
                target[key] = Math.Max(target.TryGetValue(key, out var current) ? current : 0, value);
        }
        MergeCounts(Profile.ArtistPlayCounts, remote.ArtistPlayCounts);
        MergeCounts(Profile.ArtistSkipCounts, remote.ArtistSkipCounts);
        MergeCounts(Profile.GenrePlayCounts, remote.GenrePlayCounts);
        MergeCounts(Profile.TagAffinity, remote.TagAffinity);
        foreach (var (key, value) in remote.TrackListenSeconds)
            Profile.TrackListenSeconds[key] = Math.Max(
                Profile.TrackListenSeconds.TryGetValue(key, out var current) ? current : 0, value);
        foreach (var (key, value) in remote.TrackListenRewardTiers)
            Profile.TrackListenRewardTiers[key] = Math.Max(
                Profile.TrackListenRewardTiers.TryGetValue(key, out var current) ? current : 0, value);
        // A remote stat replaces the local one when the key is new, its count is higher or it was
        // played later; the whole remote object is taken, not merged field by field.
        foreach (var (key, stat) in remote.TrackPlays)
            if (!Profile.TrackPlays.TryGetValue(key, out var current) || stat.Count > current.Count || stat.LastPlayed > current.LastPlayed)
                Profile.TrackPlays[key] = stat;
        // Saves and notifies, but does not call SyncService.RecordStats.
        Save();
        WaveStateChanged?.Invoke();
    }
}
