/*
 * Keeps an in-memory, size-capped LRU cache of the first 512 KB of remote audio streams, keyed by
 * stream URL, so playback can start from bytes already fetched. WarmQueue and WarmOnHover call
 * Warm, which finds the track's stream URL, drops duplicate requests and waits for one of two
 * fetch slots. FetchHeadAsync then makes a ranged GET and hands the bytes to Store. All cache
 * state (_lru, _index, _cacheBytes) is read and changed only under _lock. TryGet drops expired
 * heads and moves hits to the front, and WarmQueue also asks the music server to prepare up to six
 * tracks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using SoundyNative.Models;

namespace SoundyNative.Services;

public static class AudioPrefetcher
{
    // ~512 KB head — enough for fragment 0 (init segment + first seconds).
    private const int HeadBytes = 512 * 1024;

    // Memory cap: 24 MB, LRU; heads expire after 30 min.
    private const long MaxCacheBytes = 24L * 1024 * 1024;
    private static readonly TimeSpan HeadTtl = TimeSpan.FromMinutes(30);
    private static readonly object _lock = new();
    /// <summary>
    /// The front of the list is the most recently used entry and the tail is evicted first. _index
    /// maps each URL to its node so lookups and removals need no list scan.
    /// </summary>
    private static readonly LinkedList<(string url, Head head)> _lru = new();
    private static readonly Dictionary<string, LinkedListNode<(string url, Head head)>> _index = new();
    private static long _cacheBytes;

    public sealed class Head
    {
        public required byte[] Data { get; init; }
        public required long TotalLength { get; init; }
        public required string Mime { get; init; }
        public DateTime FetchedUtc { get; } = DateTime.UtcNow;
    }

    public static Head? TryGet(string url)
    {
        lock (_lock)
        {
            if (!_index.TryGetValue(url, out var node)) return null;
            // Age is checked only when a head is read. An expired head that is never read stays
            // until size eviction reaches it.
            if (DateTime.UtcNow - node.Value.head.FetchedUtc > HeadTtl)
            {
                RemoveLocked(node);
                return null;
            }
            _lru.Remove(node);
            _lru.AddFirst(node);
            return node.Value.head;
        }
    }

    public static void Invalidate(string url)
    {
        lock (_lock)
            if (_index.TryGetValue(url, out var node))
                RemoveLocked(node);
    }

    /// <summary>
    /// Callers must already hold _lock. Removing from the list, the index and the byte count
    /// together keeps all three in step.
    /// </summary>
    private static void RemoveLocked(LinkedListNode<(string url, Head head)> node)
    {
        _lru.Remove(node);
        _index.Remove(node.Value.url);
        _cacheBytes -= node.Value.head.Data.Length;
    }

    private static void Store(string url, Head head)
    {
        lock (_lock)
        {
            // The old entry for the same URL is removed first so its bytes are not counted twice.
            if (_index.TryGetValue(url, out var existing)) RemoveLocked(existing);
            var node = _lru.AddFirst((url, head));
            _index[url] = node;
            _cacheBytes += head.Data.Length;
            // Evicts from the tail but never the node just added. For example, 23.8 MB cached plus
            // a 512 KB head gives 24.3 MB, so the oldest heads go until the total is at most 24
            // MB.
            while (_cacheBytes > MaxCacheBytes && _lru.Last is { } last && !ReferenceEquals(last, node))
                RemoveLocked(last);
        }
    }

    // Per-track GET only for the next couple; one batch POST covers ~6 of them server-side.
    public static void WarmQueue(IReadOnlyList<Track> upcoming)
    {
        if (upcoming is not { Count: > 0 }) return;
        foreach (var track in upcoming.Take(2))
            Warm(track, CancellationToken.None);
        ServerPrefetch(upcoming.Take(6));
    }

    // Hover = soft hint. 180ms debounce so scanning a list doesn't warm every row
    // the pointer crosses.
    private static CancellationTokenSource? _hoverCts;
    public static void WarmOnHover(Track? track)
    {
        if (track is null) return;
        var cts = new CancellationTokenSource();
        // Swapping in a new source cancels the previous hover's pending delay, so only a pointer
        // that rests 180 ms triggers a warm.
        Interlocked.Exchange(ref _hoverCts, cts)?.Cancel();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(180, cts.Token).ConfigureAwait(false);
                // The hover token also cancels this warm's slot wait or fetch once the pointer
                // moves to another track.
                Warm(track, cts.Token);
            }
            catch (OperationCanceledException) { }
        });
    }

    // Fire-and-forget: resolve + fetch a track's first 512 KB into the cache.
    // Dedup: one warm per resolved URL at a time (no bandwidth stampede).
    private static readonly ConcurrentDictionary<string, byte> _inFlight = new();
    // Fetch-side cap: two at a time keeps warming ahead of "next" without starving user-driven work.
    private static readonly SemaphoreSlim _slots = new(2, 2);

    public static void Warm(Track track, CancellationToken ct)
    {
        if (track is null || StreamResolver.IsLocal(track)) return;
        // Dedup works on the resolved URL when one is available, otherwise on the track id.
        var quick = StreamResolver.TryResolveFast(track);
        // The key is the URL from the fast path when there is one, otherwise a form like
        // "track:42".
        var key = quick?.Url ?? "track:" + track.Id;
        if (quick is not null && TryPeek(quick.Url)) return; // already warm — no resolve at all
        // If a warm with the same key is already running, this call does nothing; nothing is
        // queued.
        if (!_inFlight.TryAdd(key, 0)) return;
        _ = Task.Run(async () =>
        {
            // The slot is released only if it was acquired. Releasing after a cancelled wait could
            // push the count past its maximum of two and throw.
            var gotSlot = false;
            try
            {
                await _slots.WaitAsync(ct).ConfigureAwait(false);
                gotSlot = true;
                var resolved = quick ?? await StreamResolver.ResolveAsync(track, ct).ConfigureAwait(false);
                // Checked again because another warm may have stored this URL while this task
                // waited for a slot.
                if (resolved is null || resolved.IsLocal || TryPeek(resolved.Url)) return;
                await FetchHeadAsync(resolved.Url, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { App.AppLog($"AudioPrefetcher: '{track.Title}' failed: {ex.Message}"); }
            finally
            {
                if (gotSlot) _slots.Release();
                // Cleared in finally so a failed or cancelled warm does not block later warms for
                // the same key.
                _inFlight.TryRemove(key, out _);
            }
        });
    }

    private static bool TryPeek(string url)
    {
        lock (_lock) return _index.ContainsKey(url);
    }

    private static async Task FetchHeadAsync(string url, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The fetch ends on the caller's cancellation or after 15 seconds, whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, HeadBytes - 1);
        // ResponseHeadersRead lets the body be read in pieces below rather than buffered whole
        // first.
        using var resp = await NetworkService.AudioClient.SendAsync(req,
            HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
            return;
        var total = HttpAudioBuffer.TotalLengthOf(resp);
        // Without a known total length the head is not cached.
        if (total <= 0) return;
        // A 300,000-byte file gives want = 300,000; a 5 MB file gives 524,288.
        var want = (int)Math.Min(HeadBytes, total);
        var data = new byte[want];
        int filled = 0;
        await using (var body = await resp.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false))
        {
            while (filled < want)
            {
                var n = await body.ReadAsync(data.AsMemory(filled, want - filled), timeout.Token).ConfigureAwait(false);
                // A stream that ends early stops the loop, and the array is shrunk to the bytes
                // actually read.
                if (n <= 0) break;
                filled += n;
            }
        }
        if (filled < want) Array.Resize(ref data, filled);
        if (filled == 0) return;
        // Sniffed content is tried first, then the response's Content-Type, then audio/mpeg.
        var mime = HttpAudioBuffer.SniffMime(data) ?? resp.Content.Headers.ContentType?.MediaType ?? "audio/mpeg";
        Store(url, new Head { Data = data, TotalLength = total, Mime = mime });
        App.AppLog($"AudioPrefetcher: head {filled / 1024} KB in {sw.ElapsedMilliseconds} ms <- {url}");
    }

    // Server-side prebuild: ask the music server to warm its stream files for the queue head.
    // Fire-and-forget; bounded wait, silent failure.
    public static void ServerPrefetch(IEnumerable<Track> tracks)
    {
        // Tracks without a server reference are dropped and duplicates are removed; at most 20 IDs
        // are sent.
        var ids = tracks.Select(StreamResolver.ServerRef).Where(r => r is not null)
                        .Distinct().Take(20).ToList();
        if (ids.Count is 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var body = JsonSerializer.Serialize(new { ids, tier = SettingsService.Settings.QualityTier });
                // The POST gives up after 8 seconds. The response is never read, and the empty
                // catch hides every failure.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var r = await NetworkService.AudioClient.PostAsync(
                    MusicApiService.BaseUrl + "/api/prefetch", content, cts.Token).ConfigureAwait(false);
            }
            catch { }
        });
    }
}
