/*
 * Tests lyrics, local import, artist and album pages and playlists. Most tests start a LocalServer
 * whose handler returns fixed JSON for one path and an error status for any other, then point
 * MusicApiService.BaseUrl at it before calling the service. The assertions check how the services
 * turn that JSON into models: timestamps into TimeSpans, missing fields into defaults, error
 * bodies into exceptions or nulls. The local import and playlist tests work on files on disk
 * instead, and either remove those files or check them afterwards.
 */
using SoundyNative.Models;
using SoundyNative.Services;

namespace SoundyNative.Tests;

/// <summary>Lyrics, artist and album pages, playlists (create, edit, import) and the local library.</summary>
public class LibraryJobTests
{
    [Fact]
    public async Task Lyrics_FromTheBackendAreParsedIntoTimedLines()
    {
        // The handler matches only the lyrics query for artist Band and title Night. Every other
        // query, including the second track below, gets 404 with an empty object.
        using var server = new LocalServer(r => r.PathAndQuery.StartsWith("/api/lyrics?artist=Band&title=Night")
            ? (200, """{"syncedLyrics":"[ti:Night]\n[00:12.50]second\n[00:01.00][01:02,25]first and again\n","plainLyrics":"","source":"lrclib"}""")
            : (404, "{}"));
        MusicApiService.BaseUrl = server.Url;

        // The synced text holds a [ti:] tag, lines out of time order, and one line with two
        // stamps, one of them using a comma before the hundredths.
        var lyrics = await LyricsService.GetLyricsAsync(new Track { Id = "yt:lyricsA", Artist = "Band", Title = "Night" });

        Assert.True(lyrics.IsSynced);
        // The lines come back sorted by time, the [ti:] tag yields no line, and the double-stamped
        // line appears once per stamp. For example, [01:02,25] gives 60 + 2 + 0.25 = 62.25 s.
        Assert.Equal(new[] { 1.0, 12.5, 62.25 }, lyrics.Lines.Select(l => l.Time.TotalSeconds));
        Assert.Equal(new[] { "first and again", "second", "first and again" }, lyrics.Lines.Select(l => l.Text));
        Assert.Equal("lrclib", lyrics.Source);

        // A 404 from the backend gives a result without lyrics rather than an exception.
        var none = await LyricsService.GetLyricsAsync(new Track { Id = "yt:lyricsB", Artist = "Nobody", Title = "None" });
        Assert.False(none.HasLyrics);
        // Section headers such as [Verse 1] and timestamps are stripped. Runs of blank lines
        // shrink to one, and trailing blank lines are dropped.
        Assert.Equal("first\n\nsecond", LyricsService.CleanPlainLyrics("[Verse 1]\n[00:01.00]first\n\n\n[00:02.00]second\n\n"));
    }

    [Fact]
    public async Task LocalImport_CopiesAudioWithItsLyricsAndTheLibraryReadsArtistAndTitle()
    {
        var source = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "import")).FullName;
        // Six hex characters of a GUID make the title unique to this run, so Single below finds
        // only this run's track.
        var name = "Band - Night " + Guid.NewGuid().ToString("N")[..6];
        File.WriteAllBytes(Path.Combine(source, name + ".mp3"), new byte[16]);
        File.WriteAllText(Path.Combine(source, name + ".lrc"), "[00:03.00]hello");
        // A non-audio file sits beside the pair; the import count of 1 shows it is skipped and the
        // .lrc is not counted as a track.
        File.WriteAllText(Path.Combine(source, "notes.doc"), "x");
        try
        {
            Assert.Equal(1, LocalMusicService.ImportFolder(source));

            // name[7..] removes the seven characters "Band - ", leaving a title such as "Night
            // 1a2b3c". The artist comes from the part before " - ".
            var track = MockDataService.Tracks.Single(t => t.Title == name[7..]);
            Assert.Equal("Band", track.Artist);
            Assert.StartsWith("local_", track.Id);
            Assert.True(StreamResolver.IsLocal(track));
            // These lyrics come from the .lrc imported with the audio, because BaseUrl may point
            // at a server from another test.
            var lyrics = await LyricsService.GetLyricsAsync(track);
            Assert.Equal(TimeSpan.FromSeconds(3), Assert.Single(lyrics.Lines).Time);
        }
        finally
        {
            // This deletes the copies in the music folder by base name, which covers both the .mp3
            // and the .lrc.
            foreach (var f in Directory.GetFiles(LocalMusicService.MusicFolderPath, name + ".*")) File.Delete(f);
        }
    }

    [Fact]
    public async Task ArtistPage_FallsBackToTheBackendPageWithReleasesAndRelatedArtists()
    {
        // The artist page response carries info, top tracks, releases and related artists.
        using var server = new LocalServer(r => r.PathAndQuery.StartsWith("/api/artist/page")
            ? (200, """{"info":{"id":"a1","name":"Band","img":"i.jpg","fans":1200,"trackCount":3,"source":"sc"}, "topKind":"latest","top":[{"id":"sc:1","title":"Hit","artist":"Band"}], "releases":[{"id":"r1","title":"LP","date":"2021-04-02","type":"album","typeLabel":"Альбом"}], "related":[{"name":"Other","img":"o.jpg","fans":9}]}""")
            : (404, ""));
        MusicApiService.BaseUrl = server.Url;

        // The handler answers any /api/artist/page query, so the GUID suffix does not change the
        // response.
        var page = (await MusicApiService.GetArtistPageAsync("Band " + Guid.NewGuid()))!;

        Assert.Equal(("Band", 1200L, "latest"), (page.Name, page.Fans, page.TopKind));
        Assert.Equal("i.jpg", page.Avatar); // SoundCloud pages without an avatar use the image as the avatar
        Assert.Equal("Hit", Assert.Single(page.Top).Title);
        var release = Assert.Single(page.Releases);
        // Year is taken from the date 2021-04-02. The release's Source is expected to be Deezer
        // even though the artist info says sc.
        Assert.Equal(("2021", "Deezer"), (release.Year, release.Source));
        Assert.Equal(9, Assert.Single(page.Related).Fans);
    }

    [Fact]
    public async Task AlbumPage_ReadsTheBackendAlbum()
    {
        // The id dz:7 must arrive percent-encoded as one path segment; any other path gets 404.
        using var server = new LocalServer(r => r.PathAndQuery == "/api/album/dz%3A7"
            ? (200, """{"id":"dz:7","title":"LP","artist":"Band","img":"c.jpg","typeLabel":"Альбом","tracks":[{"id":"t1","title":"One","duration":61},{"id":"t2","title":"Two"}]}""")
            : (404, ""));
        MusicApiService.BaseUrl = server.Url;

        var album = (await MusicApiService.GetAlbumAsync("dz:7"))!;

        Assert.Equal(("LP", "Band"), (album.Title, album.Artist));
        // The second track has no duration field and is expected to get 200 s.
        Assert.Equal(new[] { 61.0, 200.0 }, album.Tracks.Select(t => t.Duration.TotalSeconds));
        // A 404 gives null rather than an exception.
        Assert.Null(await MusicApiService.GetAlbumAsync("dz:missing"));
    }

    [Fact]
    public async Task Playlists_ImportReadsTheLinkAndAStoredPlaylistIsEditedAndDeleted()
    {
        // Only the encoded YouTube playlist URL matches. Anything else gets 400 with an error
        // field.
        using var server = new LocalServer(r => r.PathAndQuery.StartsWith("/api/playlist/import?url=https%3A%2F%2Fyoutube.com%2Fplaylist")
            ? (200, """{"title":"Mix","source":"YouTube","tracks":[{"id":"yt:1","title":"A","artist":"X"},{"id":"yt:2","title":"B","artist":"Y"}]}""")
            : (400, """{"error":"Закрытый плейлист"}"""));
        MusicApiService.BaseUrl = server.Url;

        var imported = (await MusicApiService.ImportPlaylistAsync("https://youtube.com/playlist?list=1"))!;
        Assert.Equal(("Mix", 2), (imported.Title, imported.TrackCount));
        // The text in the 400 body's error field becomes the exception message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => MusicApiService.ImportPlaylistAsync("https://example.org/private"));
        Assert.Equal("Закрытый плейлист", error.Message);

        var playlist = new Playlist { Title = imported.Title, Tracks = imported.Tracks, TrackCount = imported.TrackCount };
        PlaylistService.AddOrUpdate(playlist);
        playlist.Title = "Renamed";
        // A second AddOrUpdate with the same Id updates the playlist in place, which the Single
        // below confirms.
        PlaylistService.AddOrUpdate(playlist);
        // This change is never saved. Because Load rereads the file, the stored title must still
        // be "Renamed".
        playlist.Title = "Not saved";
        PlaylistService.Load();
        var stored = Assert.Single(PlaylistService.GetAllPlaylists(), p => p.Id == playlist.Id);
        Assert.Equal(("Renamed", "B"), (stored.Title, stored.Tracks[1].Title));
        PlaylistService.Delete(playlist.Id);
        // Reloading after Delete shows that the deletion was written to disk.
        PlaylistService.Load();
        Assert.DoesNotContain(PlaylistService.GetAllPlaylists(), p => p.Id == playlist.Id);

        // A playlists file that cannot be read is kept aside before the next save writes over it.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soundy", "playlists.json");
        // Truncated JSON that Load cannot parse.
        File.WriteAllText(file, "[{\"Title\":");
        PlaylistService.Load();
        // The assertion expects a playlists.json.*.bak file holding exactly the broken text after
        // this Save.
        PlaylistService.Save();
        Assert.Contains(Directory.GetFiles(Path.GetDirectoryName(file)!, "playlists.json.*.bak"), f => File.ReadAllText(f) == "[{\"Title\":");
    }
}
