using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace SoundyNative.Services;

/// <summary>
/// A track's audio, downloaded into memory in 32 KB chunks. The buffer never goes to disk.
///
/// ONE downloader streams the remainder of the file in request order. A chunk the player waits on that lies outside
/// NearAheadBytes of the downloader's front is brought in by a bounded side Range fetch of up to SideFetchChunks
/// chunks. The downloader itself restarts at the wanted offset only when none is running.
/// </summary>
public sealed class HttpAudioBuffer : IDisposable
{
    public const int ChunkSize = 32 * 1024;
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(10);

    /// <summary>If the front downloader is already within this much of a waited-on chunk it arrives on its own.</summary>
    private const long NearAheadBytes = 768 << 10;

    private const int MaxRestartsPerChunk = 4;
    private const int SideFetchChunks = 8;

    private readonly object _lock = new();
    private readonly Dictionary<long, byte[]> _chunks = new();
    private TaskCompletionSource _progress = NewSignal();
    /// <summary>
    /// -1 means no downloader is running.
    /// </summary>
    private long _downloadPos = -1;
    private CancellationTokenSource _downloadCts;
    private long _bytesReceived;
    private Exception _lastError;
    private int _errorsInRow;
    // The downloader and side fetchers update _bytesReceived and _lastProgressTicks outside `lock`, so they are
    // written and read through Interlocked.
    private long _lastProgressTicks = DateTime.UtcNow.Ticks;
    /// <summary>
    /// Inclusive chunk index spans of side fetches in flight.
    /// </summary>
    private readonly List<(long first, long last)> _sideFetches = new();
    private bool _disposed;

    public event Action Disposed;

    /// <summary>The URL the downloader and side fetches stream from.</summary>
    public string Url { get; }

    public long Length { get; }
    public string Mime { get; private set; }

    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    public DateTime LastProgressUtc => new(Interlocked.Read(ref _lastProgressTicks), DateTimeKind.Utc);

    private HttpAudioBuffer(string url, long length, string mime)
    {
        Url = url;
        Length = length;
        Mime = mime;
    }

    /// <summary>
    /// Signals are completed inside `lock` (see DownloadAsync), so continuations must not run
    /// inline on the signalling thread while it holds the lock.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>HttpClient pool, shared with the backend: repeated playback of a track reuses its connection.</summary>
    private static HttpClient Http => NetworkService.AudioClient;

    public static async Task<HttpAudioBuffer> OpenAsync(string url, AudioPrefetcher.Head head, CancellationToken ct)
    {
        // Warm path: the prefetcher already holds the head, so the buffer is seeded from it without a request.
        if (head is { TotalLength: > 0 } && head.Data.Length > 0)
        {
            var buffer = new HttpAudioBuffer(url, head.TotalLength, head.Mime);
            buffer.Seed(head.Data);
            if (head.Data.Length < head.TotalLength)
                buffer.StartDownloader(buffer.ChunkStart(head.Data.Length));
            return buffer;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // An open-ended range from 0 lets a 206 answer carry Content-Range, whose total is the
        // file length.
        req.Headers.Range = new(0, null);
        HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        try
        {
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"HTTP {(int)resp.StatusCode}", null, resp.StatusCode);

            long total = TotalLengthOf(resp);
            // Without a known total length no buffer is built and the caller gets null.
            if (total <= 0) { resp.Dispose(); return null; }

            string mime = resp.Content.Headers.ContentType?.MediaType ?? "";
            var buf = new HttpAudioBuffer(url, total, mime);
            buf.StartDownloader(0, resp);
            // The downloader now owns the response and disposes it; clearing the local keeps the
            // finally below from disposing it under the running body read.
            resp = null;
            // Chunk 0 must be present before the magic bytes can be sniffed.
            try { await buf.WaitForChunkAsync(0, ct).ConfigureAwait(false); }
            catch { buf.Dispose(); throw; }
            buf.SniffMime();
            return buf;
        }
        finally
        {
            resp?.Dispose();
        }
    }

    internal static long TotalLengthOf(HttpResponseMessage resp)
    {
        // Content-Range gives the complete length after the slash when the server states it.
        long completeRange = resp.Content.Headers.ContentRange?.Length ?? 0;
        if (completeRange > 0) return completeRange;
        // Only an actual 200 can make Content-Length the complete length; applying it to a 206 would mistake the
        // answered range for the whole file.
        return resp.StatusCode == System.Net.HttpStatusCode.OK && resp.Content.Headers.ContentLength is long length && length > 0 ? length : -1;
    }

    public HttpAudioStream OpenView() => new(this);

    private long ChunkStart(long pos) => pos / ChunkSize * ChunkSize;

    private int ChunkLength(long chunkIndex)
    {
        long start = chunkIndex * ChunkSize;
        // Only the last chunk is short. Example: Length 100,000 makes chunk 3 1,696 bytes long.
        return (int)Math.Min(ChunkSize, Length - start);
    }

    private void Seed(byte[] data)
    {
        lock (_lock)
        {
            long limit = Math.Min(data.Length, Length);
            for (long start = 0; start < limit; start += ChunkSize)
            {
                long index = start / ChunkSize;
                int len = ChunkLength(index);
                if (start + len > limit) break; // partial tail: the downloader fetches it whole
                var chunk = new byte[len];
                Buffer.BlockCopy(data, (int)start, chunk, 0, len);
                _chunks[index] = chunk;
            }
        }
    }

    private void SniffMime()
    {
        byte[] head;
        lock (_lock) _chunks.TryGetValue(0, out head);
        var kind = SniffMime(head);
        if (kind != null) Mime = kind;
        else if (string.IsNullOrEmpty(Mime) || Mime == "application/octet-stream") Mime = "audio/mpeg";
    }

    /// <summary>Magic-byte sniff of the audio container; servers often send a wrong or generic content type.</summary>
    public static string SniffMime(byte[] b)
    {
        // Shorter heads are not sniffed; 12 bytes cover every pattern below.
        if (b == null || b.Length < 12) return null;
        // The ISO BMFF box type sits at bytes 4 to 7, after the box size.
        if (b[4] == 'f' && b[5] == 't' && b[6] == 'y' && b[7] == 'p') return "audio/mp4";                              // ISO BMFF .m4a
        if (b[0] == 'I' && b[1] == 'D' && b[2] == '3') return "audio/mpeg";                                            // ID3 tag
        if (b[0] == 0xFF && (b[1] & 0xE0) == 0xE0)
            return (b[1] & 0x06) != 0 ? "audio/mpeg" : "audio/aac";                                                     // MPEG or ADTS audio sync
        if (b[0] == 'O' && b[1] == 'g' && b[2] == 'g' && b[3] == 'S') return "audio/ogg";                               // OggS container
        if (b[0] == 'f' && b[1] == 'L' && b[2] == 'a' && b[3] == 'C') return "audio/flac";                              // native FLAC stream
        if (b[0] == 0x1A && b[1] == 0x45 && b[2] == 0xDF && b[3] == 0xA3) return "audio/webm";                          // EBML (WebM/Matroska)
        if (b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F') return "audio/wav";
        return null;
    }

    /// <summary>Read up to <paramref name="count"/> bytes at <paramref name="position"/>. Blocks only until that one chunk is ready.</summary>
    internal async Task<int> ReadAtAsync(long position, byte[] buffer, int offset, int count, CancellationToken ct)
    {
        // At or past the end, or for an empty request, this reports 0 bytes: end of stream.
        if (position >= Length || count <= 0) return 0;
        long idx = position / ChunkSize;
        byte[] chunk = await WaitForChunkAsync(idx, ct).ConfigureAwait(false);
        int within = (int)(position - idx * ChunkSize);
        // A read never crosses a chunk boundary, so callers loop for more.
        int toCopy = Math.Min(count, chunk.Length - within);
        Buffer.BlockCopy(chunk, within, buffer, offset, toCopy);
        return toCopy;
    }

    /// <summary>Has the whole file been read in yet?</summary>
    public bool IsFullyDownloaded { get { lock (_lock) return _chunks.Count >= (Length + ChunkSize - 1) / ChunkSize; } }

    private async Task<byte[]> WaitForChunkAsync(long idx, CancellationToken ct)
    {
        int restarts = 0;
        while (true)
        {
            Task wait;
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(HttpAudioBuffer));
                if (_chunks.TryGetValue(idx, out var chunk)) return chunk;
                long start = idx * ChunkSize;
                // Within NearAheadBytes of the front the downloader brings the chunk soon; a second writer on that
                // window would only thrash it. A side fetch already covering this chunk is waited on as-is.
                bool frontNear = _downloadPos >= 0 && _downloadPos <= start && start - _downloadPos <= NearAheadBytes;
                bool sideCovers = _sideFetches.Exists(f => idx >= f.first && idx <= f.last);
                if (!frontNear && !sideCovers)
                {
                    // restarts counts only attempts made after a failure; the fifth such attempt
                    // for this chunk throws. A successful downloader chunk clears _lastError.
                    if (_lastError != null && ++restarts > MaxRestartsPerChunk)
                        throw new IOException("Audio download failed: " + _lastError.Message, _lastError);
                    // While a downloader runs, a side fetch brings the chunk; with none running, the downloader
                    // restarts at this chunk.
                    if (_downloadPos >= 0)
                        StartSideFetchLocked(idx);
                    else
                        StartDownloaderLocked(start, null);
                }
                // The task is taken under the same lock that swaps _progress, so a chunk stored
                // after this check still completes the task we await and no wakeup is lost.
                wait = _progress.Task;
            }
            // ct cancels only this wait; the downloads keep running for other readers.
            await wait.WaitAsync(ct).ConfigureAwait(false);
            // Any progress — a chunk, an error, a restarted pipeline — wakes us to re-check.
        }
    }

    private void StartDownloader(long from, HttpResponseMessage firstResponse = null)
    {
        lock (_lock) StartDownloaderLocked(from, firstResponse);
    }

    private void StartDownloaderLocked(long from, HttpResponseMessage firstResponse)
    {
        if (_disposed) { firstResponse?.Dispose(); return; }

        // The old downloader sees its token cancelled and stops writing chunks before this one
        // starts.
        _downloadCts?.Cancel();
        _downloadCts?.Dispose();
        var cts = new CancellationTokenSource();
        _downloadCts = cts;
        _downloadPos = from;
        // Example: 3 failures in a row wait 750 ms before the request; from 8 failures on the wait
        // stays at 2000 ms.
        int backoffMs = _errorsInRow == 0 ? 0 : Math.Min(2000, 250 * _errorsInRow);
        _ = Task.Run(() => DownloadAsync(from, firstResponse, backoffMs, cts));
    }

    private async Task DownloadAsync(long from, HttpResponseMessage resp, int backoffMs, CancellationTokenSource cts)
    {
        CancellationToken ct = cts.Token;
        // The stall timer lives on a linked source, not on cts, so a stall fails with ct
        // uncancelled: it reaches the general catch and counts as an error instead of passing as a
        // deliberate restart.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        CancellationToken stall = linked.Token;
        try
        {
            if (backoffMs > 0) await Task.Delay(backoffMs, ct).ConfigureAwait(false);
            if (resp == null)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, Url);
                req.Headers.Range = new(from, null);
                linked.CancelAfter(StallTimeout);
                resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stall).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"HTTP {(int)resp.StatusCode}", null, resp.StatusCode);
            }
            long pos = from; // file offset of the next body byte
            // A non-206 answer carries the whole file; bytes before the requested offset must not be misstamped.
            long skip = resp.StatusCode == System.Net.HttpStatusCode.OK && from > 0 ? from : 0;
            Stream body = await resp.Content.ReadAsStreamAsync(stall).ConfigureAwait(false);
            try
            {
                var scratch = new byte[16 * 1024];
                while (skip > 0)
                {
                    linked.CancelAfter(StallTimeout);
                    int read = await body.ReadAsync(scratch.AsMemory(0, (int)Math.Min(scratch.Length, skip)), stall).ConfigureAwait(false);
                    if (read <= 0) throw new EndOfStreamException();
                    skip -= read;
                }
                while (pos < Length)
                {
                    long idx = pos / ChunkSize;
                    int len = ChunkLength(idx);
                    var chunk = new byte[len];
                    int got = 0;
                    while (got < len)
                    {
                        // A chunk with no progress for StallTimeout aborts the body.
                        linked.CancelAfter(StallTimeout);
                        int read = await body.ReadAsync(chunk.AsMemory(got, len - got), stall).ConfigureAwait(false);
                        if (read <= 0) throw new EndOfStreamException($"Body ended at {pos + got} of {Length}");
                        got += read;
                        Interlocked.Add(ref _bytesReceived, read);
                        Interlocked.Exchange(ref _lastProgressTicks, DateTime.UtcNow.Ticks);
                    }
                    lock (_lock)
                    {
                        // A restarted downloader has a new front; a late write here would move
                        // _downloadPos back to this stale position.
                        if (ct.IsCancellationRequested || _disposed) return; // restarted or disposed under us
                        // TryAdd, not indexer: a side fetch may have filled this chunk while we were reading —
                        // its bytes are identical and the chunk is already waking waiters.
                        _chunks.TryAdd(idx, chunk);
                        pos += len;
                        _downloadPos = pos;
                        _errorsInRow = 0;
                        _lastError = null;
                        var signal = _progress;
                        _progress = NewSignal();
                        signal.TrySetResult();
                    }
                    chunk = null; // now owned by the cache
                }
                lock (_lock)
                {
                    // A restart may already have set a newer front; only the downloader that is
                    // still current marks "none running" with -1.
                    if (_downloadCts == cts) _downloadPos = -1;
                }
            }
            finally
            {
                await body.DisposeAsync();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* restarted deliberately */ }
        catch (Exception ex)
        {
            lock (_lock)
            {
                // A stale downloader's failure must not overwrite the error state or the front of
                // the one that replaced it.
                if (_downloadCts != cts) return; // a seek already restarted the pipeline from another offset
                _lastError = ex;
                _errorsInRow++;
                _downloadPos = -1;
                var signal = _progress;
                _progress = NewSignal();
                signal.TrySetResult();
            }
            App.AppLog($"HttpAudioBuffer: download error at {from} ({_errorsInRow}x): {ex.Message}");
        }
        finally
        {
            resp?.Dispose();
        }
    }

    private void StartSideFetchLocked(long firstIdx)
    {
        // Trailing chunks that are already cached are dropped from the span. Example: firstIdx 10
        // in a file of 100 chunks gives last 17, unless 17 is held.
        long last = Math.Min((Length - 1) / ChunkSize, firstIdx + SideFetchChunks - 1);
        while (last > firstIdx && _chunks.ContainsKey(last)) last--;
        var span = (first: firstIdx, last);
        _sideFetches.Add(span);
        // The side fetch shares the current downloader's token, so a restart or Dispose cancels it
        // too.
        var token = _downloadCts?.Token ?? CancellationToken.None;
        _ = Task.Run(() => SideFetchAsync(span, token));
    }

    /// <summary>
    /// A bounded Range probe beside the downloader. Only a 206 answer is cached, chunk by chunk; a cancelled or
    /// failed probe caches nothing and wakes the waiters so they re-check.
    /// </summary>
    private async Task SideFetchAsync((long first, long last) span, CancellationToken ct)
    {
        long from = span.first * ChunkSize;
        // Range ends are inclusive. Example: span 10 to 17 asks for bytes 327,680 to 589,823,
        // clipped to Length - 1 on the last chunk.
        long to = Math.Min(Length, (span.last + 1) * ChunkSize) - 1;
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(StallTimeout);
                using var req = new HttpRequestMessage(HttpMethod.Get, Url);
                req.Headers.Range = new(from, to);
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
                // A 200 from a server that ignores Range begins at byte 0 — not at `from`. Accepting it would tag
                // file-start bytes as chunk `from`.
                if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    throw new HttpRequestException($"HTTP {(int)resp.StatusCode}", null, resp.StatusCode);
                byte[] body = await resp.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
                Interlocked.Add(ref _bytesReceived, body.Length);
                Interlocked.Exchange(ref _lastProgressTicks, DateTime.UtcNow.Ticks);

                TaskCompletionSource signal;
                lock (_lock)
                {
                    if (_disposed) return;
                    for (long idx = span.first; idx <= span.last; idx++)
                    {
                        // Offset of this chunk inside the body, which begins at `from`.
                        long want = idx * ChunkSize - from;
                        int len = ChunkLength(idx);
                        if (want + len > body.Length) break; // server sent less: stop rather than cache a short chunk
                        var chunk = new byte[len];
                        Buffer.BlockCopy(body, (int)want, chunk, 0, len);
                        _chunks.TryAdd(idx, chunk);
                    }
                    _sideFetches.Remove(span);
                    signal = _progress;
                    _progress = NewSignal();
                }
                signal.TrySetResult(); // first chunk the player was waiting on may be here
            }
        }
        catch (Exception ex)
        {
            TaskCompletionSource signal;
            lock (_lock)
            {
                _sideFetches.Remove(span);
                // Cancellation comes from a restart or Dispose — expected, not a new failure.
                if (!ct.IsCancellationRequested) _lastError = ex;
                signal = _progress;
                _progress = NewSignal();
            }
            signal.TrySetResult(); // the player re-checks and counts the failure
        }
    }

    public void Dispose()
    {
        TaskCompletionSource signal;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
            _downloadCts = null;
            // Waiters woken below re-check, find _disposed and throw ObjectDisposedException.
            _chunks.Clear();
            signal = _progress;
        }
        signal.TrySetResult();
        // Handler exceptions are swallowed so disposal always completes.
        try { Disposed?.Invoke(); } catch { }
    }
}
