/*
 * Tests the personal features, mostly with no server: WaveService's tag and artist counters, the
 * sync entry for likes, similar-track parsing, date and fan labels, AutoEq device matching,
 * clamping of imported settings, hex colours and sync keys. WaveService.Profile is reached through
 * the type and shared by every test, so tags and artists carry GUID fragments to start from zero.
 * Some tests reach private static members through Reflect, so renaming those members breaks these
 * tests at run time, not at compile time.
 */
using System.Text.Json;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.Views;

namespace SoundyNative.Tests;

/// <summary>My Wave, recommendations and Discover, AutoEq matching, settings import, themes, cloud sync keys.</summary>
public class PersonalJobTests
{
    [Fact]
    public void MyWave_ListeningRewardsTagsInTiersAndSkipsCostTaste()
    {
        // A fresh tag means the affinity starts at 0.
        var tag = "tag" + Guid.NewGuid().ToString("N")[..8];
        var track = new Track { Id = "wave:" + tag, Title = "T", Artist = "A", Tags = [tag], Duration = TimeSpan.FromSeconds(100) };
        // GetValueOrDefault gives 0 for a tag the profile has never seen.
        int Affinity() => WaveService.Profile.TagAffinity.GetValueOrDefault(tag);

        for (int i = 0; i < 4; i++) WaveService.AddListenTime(track, 5); // 20 s = 20% of the track
        // 20 s of the 100 s track crosses the first tier.
        Assert.Equal(1, Affinity());
        for (int i = 0; i < 7; i++) WaveService.AddListenTime(track, 5); // 55 s
        // At 55 s, which is 55%, the next tier raises the affinity to 2.
        Assert.Equal(2, Affinity());
        WaveService.AddListenTime(track, 50);                           // ignored: not a playback tick
        for (int i = 0; i < 6; i++) WaveService.AddListenTime(track, 5); // 85 s
        // 85 s crosses the third tier; the ignored 50 s tick added nothing.
        Assert.Equal(3, Affinity());
        WaveService.RecordSkip(track);
        // A single skip takes the affinity from 3 down to 1.
        Assert.Equal(1, Affinity());

        // A chart tag such as "Top 50" rules a track out.
        Assert.False(WaveService.IsNicheDiscoveryCandidate(new Track { Title = "Hit", Artist = "X", Tags = ["Top 50"] }));
        // A source with only a broad genre and no tags does not qualify either.
        Assert.False(WaveService.IsNicheDiscoveryCandidate(new Track { Title = "Hit", Artist = "X", Source = "ym", Genre = "pop" }));
        Assert.True(WaveService.IsNicheDiscoveryCandidate(new Track { Title = "Hit", Artist = "X", Source = "ym", Tags = ["shoegaze"] }));
    }

    [Fact]
    public void Likes_TeachMyWaveTheArtistAndAreTakenBackOnUnlike()
    {
        var artist = "Artist " + Guid.NewGuid().ToString("N")[..6];
        var track = new Track { Id = "like:" + artist, Title = "T", Artist = artist };
        // The like's entry in the sync state the program keeps for the guest (UserData/guest_sync.json).
        bool SyncEntryDeleted()
        {
            // The file is read straight after the call, so RecordLike must already have written
            // it.
            using var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(TestEnvironment.Root, "Soundy", "UserData", "guest_sync.json")));
            // Single requires exactly one pending likes entry per key, so unliking must flip
            // Deleted on the same entry instead of adding a second.
            return state.RootElement.GetProperty("Pending").EnumerateArray()
                .Single(c => c.GetProperty("Col").GetString() == "likes" && c.GetProperty("Id").GetString() == SyncService.Key(track))
                .GetProperty("Deleted").GetBoolean();
        }

        // MainViewModel.ToggleLike records a like for sync and for My Wave.
        SyncService.RecordLike(track, true);
        WaveService.RecordLike(track);
        // After two RecordLike calls, the artist count is expected to be 3.
        WaveService.RecordLike(track);
        Assert.False(SyncEntryDeleted());
        Assert.Contains(track.Id, WaveService.Profile.LikedTrackIds);
        Assert.Equal(3, WaveService.Profile.ArtistPlayCounts[artist]);

        SyncService.RecordLike(track, false);
        WaveService.RecordLike(track, liked: false);
        Assert.True(SyncEntryDeleted());
        Assert.DoesNotContain(track.Id, WaveService.Profile.LikedTrackIds);
        // Unliking takes the artist count all the way back to 0.
        Assert.Equal(0, WaveService.Profile.ArtistPlayCounts[artist]);
    }

    [Fact]
    public async Task Recommendations_SimilarTracksAndReleaseLabels()
    {
        // Only the query for artist Band gets tracks; anything else gets 500.
        using var server = new LocalServer(r => r.PathAndQuery == "/api/similar?artist=Band"
            ? (200, """{"tracks":[{"title":"Near","artist":"Other","url":"/api/stream/yt?id=1","duration":0,"tag_list":"\"dream pop\" indie"}]}""")
            : (500, ""));
        MusicApiService.BaseUrl = server.Url;

        var similar = Assert.Single(await RecommendationService.FetchSimilarTracksAsync("Band"));
        // The relative stream url is made absolute against BaseUrl.
        Assert.Equal(server.Url + "/api/stream/yt?id=1", similar.AudioUrl);
        // A duration of 0 is treated as unknown and becomes 180 s.
        Assert.Equal(TimeSpan.FromSeconds(180), similar.Duration);
        // tag_list is split on spaces except inside quotes, so "dream pop" stays one tag.
        Assert.Equal(new[] { "dream pop", "indie" }, similar.Tags);
        // The 500 reply gives an empty list rather than an exception.
        Assert.Empty(await RecommendationService.FetchSimilarTracksAsync("Nobody"));

        // Labels depend on DateTime.Today, so the inputs are built from it.
        Assert.Equal("сегодня", HomeFeedService.ReleaseLabel(new Track { ReleaseDate = DateTime.Today.ToString("yyyy-MM-dd") }));
        Assert.Equal("3 дн. назад", HomeFeedService.ReleaseLabel(new Track { ReleaseDate = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd") }));
        // An older full date is shown as day, month name and year. A year alone is kept as is, and
        // unparsable text gives null.
        Assert.Equal("2 марта 2020", HomeFeedService.ReleaseLabel(new Track { ReleaseDate = "2020-03-02" }));
        Assert.Equal("2019", HomeFeedService.ReleaseLabel(new Track { ReleaseDate = "2019" }));
        Assert.Null(HomeFeedService.ReleaseLabel(new Track { ReleaseDate = "soon" }));
        // FansLabel separates thousands with a no-break space, which Replace turns into a plain
        // space for the comparison.
        Assert.Equal("1 001 фанат", ArtistCardsService.FansLabel(1001).Replace('\u00A0', ' '));
    }

    [Fact]
    public void AutoEq_MatchesTheOutputDeviceToOneProfileOrNone()
    {
        // The private static catalog is replaced so that matching runs only against these four
        // profiles. The finally block resets it to null.
        Reflect.Set(typeof(AutoEqService), "_catalog", new List<AutoEqService.AutoEqProfile>
        {
            new("Soundcore Life Q35", "results/oratory1990/over-ear/Soundcore Life Q35/Soundcore Life Q35 GraphicEQ.txt"),
            new("Soundcore Life Q30", "results/crinacle/over-ear/Soundcore Life Q30/Soundcore Life Q30 GraphicEQ.txt"),
            new("Sony WH-1000XM4", "results/Rtings/over-ear/Sony WH-1000XM4/Sony WH-1000XM4 GraphicEQ.txt"),
            new("Sony WH-1000XM4 (ANC off)", "results/crinacle/over-ear/Sony WH-1000XM4/x.txt"),
        });
        try
        {
            // Extra words in the device name still match Q35.
            var match = (AutoEqService.AutoEqProfile?)Reflect.Call(typeof(AutoEqService), "FindBestMatch", "Soundcore Life Q35 Stereo Headphones");
            Assert.Equal("Soundcore Life Q35", match!.Name);
            Assert.Null(Reflect.Call(typeof(AutoEqService), "FindBestMatch", "Realtek High Definition Audio"));
            var sony = (AutoEqService.AutoEqProfile?)Reflect.Call(typeof(AutoEqService), "FindBestMatch", "Sony WH-1000XM4 Hands-Free");
            // Both Sony entries contain the device model; the plain name is expected over the
            // "(ANC off)" variant.
            Assert.Equal("Sony WH-1000XM4", sony!.Name);
            Assert.Null(Reflect.Call(typeof(AutoEqService), "FindBestMatch", "Soundcore Life Bluetooth")); // Q30 or Q35: ambiguous
        }
        finally { Reflect.Set(typeof(AutoEqService), "_catalog", null); }
    }

    [Fact]
    public void SettingsImport_OutOfRangeValuesAreBroughtBackIntoRange()
    {
        // Every field here is out of range, unknown or null.
        var imported = new AppSettings
        {
            Theme = "Neon", Language = "de", AccentColor = "red", InterfaceScale = double.NaN, Volume = 250,
            PlaybackSpeed = 9, CrossfadeSeconds = -4, HomeColumns = 11, EqPreamp = -40, EqBands = [50, double.NaN], AutoEqBands = null!,
            ProxyMode = null!, FollowedArtists = null!,
        };

        // The private method normalizes the object in place.
        Reflect.Call(typeof(SettingsPage), "NormalizeImportedSettings", imported);

        var d = new AppSettings();
        // An unknown theme and accent fall back to the defaults, and "de" becomes "RU".
        Assert.Equal((d.Theme, "RU", d.AccentColor), (imported.Theme, imported.Language, imported.AccentColor));
        // A NaN scale falls back to the default. Volume is clamped to 100, speed to 2.0, crossfade
        // to 0 and columns to 5.
        Assert.Equal((d.InterfaceScale, 100.0, 2.0, 0, 5), (imported.InterfaceScale, imported.Volume, imported.PlaybackSpeed, imported.CrossfadeSeconds, imported.HomeColumns));
        Assert.Equal(-12, imported.EqPreamp);
        // The preamp is clamped to -12. Bands are padded to ten, 50 is clamped to 12 and NaN
        // becomes 0.
        Assert.Equal(new double[] { 12, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, imported.EqBands);
        Assert.Equal(10, imported.AutoEqBands.Count);
        // Null collections and ProxyMode are replaced, and the normalization version is set to 1.
        Assert.Equal((d.ProxyMode, 0, 1), (imported.ProxyMode, imported.FollowedArtists.Count, imported.InterfaceScaleNormalizationVersion));
    }

    [Fact]
    public void Themes_AccentColorsAreReadFromHex()
    {
        var fallback = Windows.UI.Color.FromArgb(255, 1, 2, 3);
        // Six digits are read as RGB with full alpha, eight as ARGB; the leading # is optional.
        Assert.Equal(Windows.UI.Color.FromArgb(255, 0xA8, 0x55, 0xF7), ThemeService.ParseHexColor("#A855F7", fallback));
        Assert.Equal(Windows.UI.Color.FromArgb(0x80, 0x10, 0x20, 0x30), ThemeService.ParseHexColor("80102030", fallback));
        // Invalid or empty hex returns the fallback.
        Assert.Equal(fallback, ThemeService.ParseHexColor("#GG0000", fallback));
        Assert.Equal(fallback, ThemeService.ParseHexColor("", fallback));
    }

    [Fact]
    public void CloudSync_KeysIgnoreFeaturingCaseAndPunctuation()
    {
        // The key drops the featured artist after the comma, the bracketed suffix and case, but
        // still tells titles apart.
        var a = SyncService.Key(new Track { Artist = "Imagine Dragons, JID", Title = "Enemy (Official Video)" });
        Assert.Equal(a, SyncService.Key(new Track { Artist = "imagine dragons", Title = "ENEMY" }));
        Assert.NotEqual(a, SyncService.Key(new Track { Artist = "Imagine Dragons", Title = "Believer" }));
    }
}
