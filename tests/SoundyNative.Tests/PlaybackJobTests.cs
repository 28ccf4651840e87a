/*
 * Tests how search results, stream URLs and prefetched audio reach the player. Search and
 * resolution run against a LocalServer as the backend. The quality checks call the synchronous
 * TryResolveFast and compare only the URL it builds on the current BaseUrl. The last test places a
 * whole file in memory, serves it through LoopbackAudioServer and reads it back with HttpClient.
 */
using System.Net;
using SoundyNative.Models;
using SoundyNative.Services;

namespace SoundyNative.Tests;

/// <summary>Search, playing a track (stream resolution, prefetched head, loopback server) and the quality setting.</summary>
public class PlaybackJobTests
{
    [Fact]
    public async Task Search_MergesBackendResultsWithInternetArchiveFlac()
    {
        // The backend returns one hit; the archive returns two FLAC results and one MP3.
        using var server = new LocalServer(r => r.PathAndQuery.StartsWith("/api/search")
            ? (200, """[{"id":"yt:aaaaaaaaaaa","title":"Song","artist":"Band","url":"/api/stream/yt?id=aaaaaaaaaaa","duration":200}]""")
            : r.PathAndQuery.StartsWith("/api/archive/search")
                ? (200, """[{"id":"ia:1","title":"Song","artist":"Band","url":"https://archive.example/song.flac"}, {"id":"ia:2","title":"Rare","artist":"Band","url":"https://archive.example/rare.flac"}, {"id":"ia:3","title":"Lossy","artist":"Band","url":"https://archive.example/lossy.mp3"}]""")
                : (404, ""));
        MusicApiService.BaseUrl = server.Url;

        var tracks = await MusicApiService.SearchAsync("merge test " + Guid.NewGuid());

        // The backend's Song is expected to give way to the archive FLAC with the same title and
        // artist, Rare is added and the MP3 is dropped.
        Assert.Equal(new[] { "ia:1", "ia:2" }, tracks.Select(t => t.Id));
        Assert.All(tracks, t => Assert.True(t.IsFlac));
        Assert.Equal("ia", tracks[0].Source);
        // The search text is forwarded to the archive search as q.
        Assert.Contains(server.Requests, r => r.PathAndQuery.StartsWith("/api/archive/search?q=merge"));
    }

    [Fact]
    public async Task PlayTrack_ResolvesThroughTheBackendAtTheChosenQuality()
    {
        MusicApiService.BaseUrl = "http://127.0.0.1:9";
        // Settings are shared, so the quality is saved here and restored in finally.
        var quality = SettingsService.Settings.AudioQuality;
        try
        {
            var yt = new Track { Id = "yt:dQw4w9WgXcQ", Title = "T" };
            SettingsService.Settings.AudioQuality = "Normal (160k)";
            // "Normal (160k)" becomes quality=normal, and the id after the yt: prefix goes into
            // the query.
            Assert.Equal("http://127.0.0.1:9/api/stream/yt?id=dQw4w9WgXcQ&quality=normal", StreamResolver.TryResolveFast(yt)!.Url);

            SettingsService.Settings.AudioQuality = "Lossless";
            // A stored URL from another host keeps its path and id; the host is replaced by
            // BaseUrl and the quality is rewritten to lossless.
            var stale = new Track { Id = "x1", AudioUrl = "http://localhost:3000/api/stream/sc?id=5&quality=normal" };
            var resolved = StreamResolver.TryResolveFast(stale)!;
            Assert.Equal("http://127.0.0.1:9/api/stream/sc?id=5&quality=lossless", resolved.Url);
            Assert.True(resolved.ViaServer);

            var file = Path.Combine(TestEnvironment.Root, "local.mp3");
            File.WriteAllBytes(file, new byte[4]);
            Assert.True(StreamResolver.TryResolveFast(new Track { Id = "local_1", AudioUrl = file })!.IsLocal);
            // A URL with no known stream form resolves to null.
            Assert.Null(StreamResolver.TryResolveFast(new Track { Id = "x2", AudioUrl = "https://example.org/page" }));

            // Two tracks without an id, resolved at once (the current one and the prefetched next), each get their own stream.
            using var server = new LocalServer(r => (200, r.PathAndQuery.Contains("One")
                ? """[{"title":"One","url":"https://cdn.example/one.mp3"}]"""
                : """[{"title":"Two","url":"https://cdn.example/two.mp3"}]"""));
            MusicApiService.BaseUrl = server.Url;
            // The two tracks are resolved concurrently, and the handler answers by title, so each
            // stream must come from its own search without the results being swapped.
            var both = await Task.WhenAll(new[] { "One", "Two" }.Select(t => StreamResolver.ResolveAsync(new Track { Title = t, Artist = "Band" }, CancellationToken.None)));
            Assert.Equal(new[] { "https://cdn.example/one.mp3", "https://cdn.example/two.mp3" }, both.Select(s => s.Url));
        }
        finally { SettingsService.Settings.AudioQuality = quality; }
    }

    [Fact]
    public async Task PlayTrack_PrefetchedHeadIsServedByTheLoopbackServerWithRanges()
    {
        var audio = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        audio[0] = (byte)'I'; audio[1] = (byte)'D'; audio[2] = (byte)'3';
        // TotalLength equals the data length, so the head holds the whole file.
        var head = new AudioPrefetcher.Head { Data = audio, TotalLength = audio.Length, Mime = "audio/mpeg" };

        // The whole file is in the head: no request is made to this address.
        using var buffer = await HttpAudioBuffer.OpenAsync("http://127.0.0.1:9/never", head, CancellationToken.None);
        var uri = LoopbackAudioServer.Register(buffer);
        using var http = new HttpClient();

        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // Range 100-199 is inclusive: 100 bytes, status 206 and a Content-Range total of 5000.
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(100, 199);
        using var resp = await http.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, resp.StatusCode);
        Assert.Equal(audio[100..200], await resp.Content.ReadAsByteArrayAsync());
        Assert.Equal(audio.Length, resp.Content.Headers.ContentRange!.Length);

        // A request without Range gets the whole file.
        Assert.Equal(audio, await http.GetByteArrayAsync(uri));
        buffer.Dispose();
        // Disposing the buffer unregisters its URI, which then answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(uri)).StatusCode);
    }
}
