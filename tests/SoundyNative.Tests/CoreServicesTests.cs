using System.Reflection;
using SoundyNative.Services;

namespace SoundyNative.Tests;

public class CoreServicesTests
{
    private static void ReloadSettings()
    {
        // Clearing the private _loaded flag makes Load read the file again instead of keeping the
        // in-memory copy.
        typeof(SettingsService).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        SettingsService.Load();
    }

    [Fact]
    public void Settings_AreSavedAndLoadedBack_AndABrokenFileGivesDefaults()
    {
        SettingsService.Settings.Volume = 33;
        SettingsService.Settings.FollowedArtists = ["Muse"];
        SettingsService.Save();
        ReloadSettings();
        Assert.Equal(33, SettingsService.Settings.Volume);
        Assert.Equal(new[] { "Muse" }, SettingsService.Settings.FollowedArtists);

        // An unparsable file must load as defaults; the Save afterwards writes a valid file back
        // for other tests.
        File.WriteAllText(SettingsService.SettingsFilePath, "{ not json");
        ReloadSettings();
        Assert.Equal(new Models.AppSettings().Volume, SettingsService.Settings.Volume);
        SettingsService.Save();
    }

    [Fact]
    public void Language_SwitchRaisesChangedAndGetAnswersInBothLanguages()
    {
        int raised = 0;
        EventHandler onChange = (_, _) => raised++;
        LocalizationService.LanguageChanged += onChange;
        try
        {
            LocalizationService.SetLanguage("RU");
            Assert.Equal("Медиатека", LocalizationService.Get("Library"));
            // Lower-case "en" is stored as "EN". A missing key comes back unchanged.
            LocalizationService.SetLanguage("en");
            Assert.Equal("EN", LocalizationService.CurrentLanguage);
            Assert.Equal("Library", LocalizationService.Get("Library"));
            Assert.Equal("NoSuchKey", LocalizationService.Get("NoSuchKey"));
            LocalizationService.SetLanguage("EN");
            // Only one raise is expected, because setting the language already in effect raises
            // nothing.
            Assert.Equal(1, raised);
        }
        finally
        {
            LocalizationService.LanguageChanged -= onChange;
            LocalizationService.SetLanguage("RU");
        }
    }

    [Fact]
    public void Equalizer_PresetIsAppliedPersistedAndCombinedWithAutoEq()
    {
        int changed = 0;
        Action onChange = () => changed++;
        EqualizerService.Changed += onChange;
        try
        {
            EqualizerService.ApplyPreset("Bass Boost");
            ReloadSettings();
            Assert.Equal("Bass Boost", EqualizerService.PresetName);
            Assert.Equal(6, EqualizerService.ManualGains[0]);

            EqualizerService.SetBand(9, 30);
            // 30 dB is clamped to 12, and any manual band change switches the preset name to
            // "Custom".
            Assert.Equal(12, EqualizerService.ManualGains[9]);
            Assert.Equal("Custom", EqualizerService.PresetName);

            EqualizerService.SetAutoEqProfile("Headphones", [1, 0, 0, 0, 0, 0, 0, 0, 0, -2], -3);
            Assert.Equal(6, EqualizerService.Gains[0]); // AutoEq off: manual gains only
            EqualizerService.SetAutoEqEnabled(true);
            // The AutoEq offsets add to the manual gains: 6 + 1 = 7 and 12 − 2 = 10. The profile's
            // −3 is added to the preamp.
            Assert.Equal((7, 10), (EqualizerService.Gains[0], EqualizerService.Gains[9]));
            Assert.Equal(EqualizerService.ManualPreamp - 3, EqualizerService.Preamp);
            Assert.True(changed >= 4);
        }
        finally
        {
            EqualizerService.Changed -= onChange;
            EqualizerService.SetAutoEqEnabled(false);
            EqualizerService.ApplyPreset("Flat");
        }
    }

    [Fact]
    public async Task AudioStream_ReadsAndSeeksOverABufferFromALocalServer()
    {
        var audio = new byte[200_000];
        new Random(7).NextBytes(audio);
        "ID3"u8.ToArray().CopyTo(audio, 0);
        using var server = new LocalServer(_ => (200, audio));

        using var buffer = await HttpAudioBuffer.OpenAsync(server.Url + "/a.mp3", null!, CancellationToken.None);
        using var stream = buffer.OpenView();
        Assert.Equal(audio.Length, stream.Length);

        stream.Seek(-1000, SeekOrigin.End);
        var tail = new byte[1000];
        int read = 0;
        while (read < tail.Length) read += await stream.ReadAsync(tail, read, tail.Length - read);
        Assert.Equal(audio[^1000..], tail);
        // Reading at the end returns 0.
        Assert.Equal(0, stream.Read(tail, 0, 10));

        stream.Position = 70_000;
        var middle = new byte[5];
        Assert.Equal(5, stream.Read(middle, 0, 5));
        Assert.Equal(audio[70_000..70_005], middle);
    }

    [Fact]
    public async Task CoverCache_DownloadsOnce_CountsAndClearsTheDiskCache()
    {
        var cover = new byte[] { 0xFF, 0xD8, 0xFF, 1, 2, 3 };
        using var server = new LocalServer(_ => (200, cover));
        CoverCacheService.ClearDiskCache();

        var path = await CoverCacheService.EnsureCachedAsync(server.Url + "/c.jpg");
        Assert.Equal(cover, File.ReadAllBytes(path!));
        // The second call is served from disk, which is why only one request reaches the server.
        Assert.Equal(path, await CoverCacheService.EnsureCachedAsync(server.Url + "/c.jpg"));
        Assert.Single(server.Requests);
        Assert.Null(await CoverCacheService.EnsureCachedAsync(Path.Combine(TestEnvironment.Root, "missing.jpg")));

        Assert.Equal((cover.LongLength, 1), CoverCacheService.GetDiskUsage());
        // ClearDiskCache returns what it removed, here 6 bytes in 1 file, and afterwards the usage
        // is zero.
        Assert.Equal((cover.LongLength, 1), CoverCacheService.ClearDiskCache());
        Assert.Equal((0L, 0), CoverCacheService.GetDiskUsage());
    }
}
