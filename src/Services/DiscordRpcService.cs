/*
 * Publishes the player's current track as a Discord "Listening" presence over Discord's local IPC
 * named pipes. Update only stores a snapshot. A background loop started by Initialize polls once a
 * second, connects or disconnects according to the settings, and sends the snapshot only when one
 * is pending. Each frame is an 8-byte header, holding the opcode and the body length as Int32
 * values, followed by UTF-8 JSON. The handshake uses opcode 0 and later commands use opcode 1;
 * each asynchronous write then reads one reply frame. Shutdown cancels the loop and closes the
 * pipe after trying to clear the activity.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using SoundyNative.Models;
using System;

namespace SoundyNative.Services
{
    public static class DiscordRpcService
    {
        private static NamedPipeClientStream? _pipe;
        /// <summary>
        /// Serializes each write-then-read exchange, so a reply is consumed by the send that
        /// expects it.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private static CancellationTokenSource? _cts;
        private static Task? _workerTask;
        /// <summary>
        /// Protects the snapshot fields below, which Update writes on caller threads and the worker
        /// loop reads.
        /// </summary>
        private static readonly object _stateLock = new object();
        
        private static Track? _currentTrack;
        private static bool _isPlaying;
        private static TimeSpan _position;
        private static TimeSpan _duration;
        /// <summary>
        /// Set by Update and after a successful connect, and cleared when the worker takes the
        /// snapshot, so several Updates between polls collapse into one send of the newest values.
        /// </summary>
        private static bool _hasPendingUpdate;

        public static bool IsConnected => _pipe != null && _pipe.IsConnected;

        public static void Initialize()
        {
            if (_workerTask != null) return;
            _cts = new CancellationTokenSource();
            _workerTask = Task.Run(() => WorkerLoopAsync(_cts.Token));
        }

        public static void Shutdown()
        {
            try
            {
                _cts?.Cancel();
                ClosePipe();
            }
            catch { }
        }

        /// <summary>
        /// Only records the values; the worker sends them on its next pass, and a null track makes
        /// it clear the activity.
        /// </summary>
        public static void Update(Track? track, bool isPlaying, TimeSpan position, TimeSpan duration)
        {
            lock (_stateLock)
            {
                _currentTrack = track;
                _isPlaying = isPlaying;
                _position = position;
                _duration = duration;
                _hasPendingUpdate = true;
            }
        }

        /// <summary>
        /// Clears the presence before disposing so it does not linger. It uses the direct send,
        /// which does not take _lock, because this method also runs from SendPayloadAsync's catch
        /// while _lock is held.
        /// </summary>
        private static void ClosePipe()
        {
            try
            {
                if (_pipe != null)
                {
                    if (_pipe.IsConnected)
                    {
                        try { SendPayloadDirect(new { cmd = "SET_ACTIVITY", args = new { pid = Environment.ProcessId, activity = (object?)null }, nonce = Guid.NewGuid().ToString() }); } catch { }
                    }
                    _pipe.Dispose();
                    _pipe = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Settings are re-read on each pass, so toggling DiscordRpcEnabled takes effect without a
        /// restart. When disabled the loop disconnects and rechecks after 3 s; a failed connect is
        /// retried after 5 s; otherwise it sends any pending snapshot and waits 1 s. A cancelled
        /// token makes Task.Delay throw, which ends the task.
        /// </summary>
        private static async Task WorkerLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                var settings = SettingsService.Settings;
                bool enabled = settings.DiscordRpcEnabled;
                
                if (!enabled)
                {
                    if (IsConnected) ClosePipe();
                    await Task.Delay(3000, ct).ConfigureAwait(false);
                    continue;
                }

                if (!IsConnected)
                {
                    var connected = await TryConnectAsync(ct).ConfigureAwait(false);
                    if (!connected)
                    {
                        await Task.Delay(5000, ct).ConfigureAwait(false);
                        continue;
                    }
                }

                Track? track = null;
                bool isPlaying = false;
                TimeSpan position = TimeSpan.Zero;
                TimeSpan duration = TimeSpan.Zero;
                bool hasUpdate;

                lock (_stateLock)
                {
                    hasUpdate = _hasPendingUpdate;
                    if (hasUpdate)
                    {
                        track = _currentTrack;
                        isPlaying = _isPlaying;
                        position = _position;
                        duration = _duration;
                    }
                    // Cleared inside the same lock as the read, so an Update that arrives
                    // afterwards stays pending for the next pass.
                    _hasPendingUpdate = false;
                }

                if (hasUpdate)
                {
                    await SendActivityAsync(track, isPlaying, position, duration).ConfigureAwait(false);
                }

                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }

        private static async Task<bool> TryConnectAsync(CancellationToken ct)
        {
            var s = SettingsService.Settings;
            string clientId = s.DiscordClientId;
            if (string.IsNullOrWhiteSpace(clientId)) clientId = "YOUR_DISCORD_CLIENT_ID";

            // Tries discord-ipc-0 through discord-ipc-9 in order. Each pipe gets 500 ms to connect
            // and 1.5 s to answer the handshake; the first one that answers is kept.
            for (int i = 0; i < 10; i++)
            {
                if (ct.IsCancellationRequested) return false;
                try
                {
                    var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
                    
                    await pipe.ConnectAsync(linkedCts.Token).ConfigureAwait(false);
                    
                    if (pipe.IsConnected)
                    {
                        // Must be assigned before the handshake, because WriteFrameAsync and
                        // ReadFrameAsync work on the _pipe field, not on the local variable.
                        _pipe = pipe;
                        var handshake = new { v = 1, client_id = clientId };
                        var json = JsonSerializer.Serialize(handshake);
                        await WriteFrameAsync(0, json).ConfigureAwait(false);
                        
                        var resp = await ReadFrameAsync(1500).ConfigureAwait(false);
                        if (resp != null)
                        {
                            App.AppLog($"DiscordRpcService: Connected on pipe {i}");
                            // Forces a send right after a (re)connect, so the current track
                            // appears even if Update has not been called since.
                            lock (_stateLock) { _hasPendingUpdate = true; }
                            return true;
                        }
                        else
                        {
                            // A pipe that connects but gives no handshake reply is closed, and the
                            // loop moves on to the next index.
                            ClosePipe();
                        }
                    }
                }
                catch { ClosePipe(); }
            }
            return false;
        }

        private static async Task SendActivityAsync(Track? track, bool isPlaying, TimeSpan position, TimeSpan duration)
        {
            if (!IsConnected) return;
            var s = SettingsService.Settings;

            // A null track sends a null activity, which clears the presence.
            if (track is null)
            {
                await SendPayloadAsync(new { cmd = "SET_ACTIVITY", args = new { pid = Environment.ProcessId, activity = (object?)null }, nonce = Guid.NewGuid().ToString() }).ConfigureAwait(false);
                return;
            }

            string details = CleanPresenceText(track.Title, "Музыка");
            string state = CleanPresenceText(track.Artist, "Soundy");
            if (details.Length > 120) details = details.Substring(0, 117) + "...";
            if (state.Length > 120) state = state.Substring(0, 117) + "...";
            string largeImage = track.CoverUrl;
            // A cover is used only if it is an absolute http or https URL of at most 300
            // characters; anything else gets the default logo.
            if (string.IsNullOrWhiteSpace(largeImage) || !Uri.TryCreate(largeImage, UriKind.Absolute, out var imgUri) ||
                (imgUri.Scheme != Uri.UriSchemeHttps && imgUri.Scheme != Uri.UriSchemeHttp) ||
                largeImage.Length > 300)
            {
                // Если обложки нет, используем публичный логотип, а не пустой ассет.
                largeImage = "https://music-app.example/logo.png";
            }

            object? timestamps = null;
            // Timestamps are sent only while playing with a known duration. Start is back-dated by
            // the position so the elapsed time matches playback. Example: now 1,000,000 ms,
            // position 30 s and duration 180 s give start 970,000 and end 1,150,000.
            if (isPlaying && duration.TotalMilliseconds > 0)
            {
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long startMs = nowMs - (long)position.TotalMilliseconds;
                long endMs = startMs + (long)duration.TotalMilliseconds;
                // A duration under 1 ms truncates to zero, making end equal start; no timestamps
                // are sent then.
                if (endMs > startMs) timestamps = new { start = startMs, end = endMs };
            }

            // A blank, relative or non-http(s) website setting falls back to the default site for
            // the button URL.
            var url = !string.IsNullOrWhiteSpace(s.WebsiteUrl) ? s.WebsiteUrl.Trim() : "https://music-app.example";
            if (!Uri.TryCreate(url, UriKind.Absolute, out var siteUri) || (siteUri.Scheme != Uri.UriSchemeHttps && siteUri.Scheme != Uri.UriSchemeHttp)) url = "https://music-app.example";

            // While paused the state line gets a prefix and timestamps stay null, so no running
            // timer is shown.
            var activity = new
            {
                type = 2, // Listening
                details,
                state = isPlaying ? state : "Пауза · " + state,
                timestamps,
                assets = new
                {
                    large_image = largeImage,
                    large_text = CleanPresenceText(details + " — " + state, "Soundy")
                },
                buttons = new object[]
                {
                    new { label = "Открыть Soundy", url }
                }
            };

            var payload = new
            {
                cmd = "SET_ACTIVITY",
                args = new
                {
                    pid = Environment.ProcessId,
                    activity
                },
                nonce = Guid.NewGuid().ToString()
            };

            await SendPayloadAsync(payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Collapses every whitespace run, including newlines, into one space and uses the fallback
        /// for null or blank input. Results longer than 120 characters are cut, so a 130-character
        /// title becomes its first 117 characters plus "...".
        /// </summary>
        private static string CleanPresenceText(string? value, string fallback)
        {
            var clean = string.IsNullOrWhiteSpace(value) ? fallback : string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (clean.Length <= 120) return clean;
            return clean.Substring(0, 117) + "...";
        }

        private static async Task SendPayloadAsync(object payloadObj)
        {
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_pipe == null || !_pipe.IsConnected) return;
                var json = JsonSerializer.Serialize(payloadObj);
                await WriteFrameAsync(1, json).ConfigureAwait(false);
                // The reply is read only to drain it from the pipe; its content, or null after the
                // 500 ms timeout, is not used.
                await ReadFrameAsync(500).ConfigureAwait(false); 
            }
            catch (Exception ex)
            {
                // Any failure in the exchange drops the connection, so the worker reconnects on a
                // later pass.
                App.AppLog("DiscordRpcService.SendPayloadAsync error: " + ex.Message);
                ClosePipe();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Synchronous opcode-1 write with no reply read, used while closing. BinaryWriter writes
        /// the same layout as WriteFrameAsync: opcode, length, then the body. leaveOpen keeps the
        /// pipe open for the Dispose that follows.
        /// </summary>
        private static void SendPayloadDirect(object payloadObj)
        {
            try
            {
                if (_pipe == null || !_pipe.IsConnected) return;
                var json = JsonSerializer.Serialize(payloadObj);
                var bodyBytes = Encoding.UTF8.GetBytes(json);
                using var writer = new BinaryWriter(_pipe, Encoding.UTF8, true);
                writer.Write(1);
                writer.Write(bodyBytes.Length);
                writer.Write(bodyBytes);
                writer.Flush();
            }
            catch { }
        }

        /// <summary>
        /// Example: a 42-byte body with opcode 1 gives the header bytes 01 00 00 00 2A 00 00 00 on
        /// a little-endian machine.
        /// </summary>
        private static async Task WriteFrameAsync(int opcode, string json)
        {
            if (_pipe == null || !_pipe.IsConnected) return;
            var bodyBytes = Encoding.UTF8.GetBytes(json);
            var header = new byte[8];
            BitConverter.GetBytes(opcode).CopyTo(header, 0);
            BitConverter.GetBytes(bodyBytes.Length).CopyTo(header, 4);
            await _pipe.WriteAsync(header, 0, 8).ConfigureAwait(false);
            await _pipe.WriteAsync(bodyBytes, 0, bodyBytes.Length).ConfigureAwait(false);
            await _pipe.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Reads one whole frame, looping because a pipe read can return fewer bytes than asked.
        /// Returns null on timeout, on a closed stream, on any exception, or when the declared
        /// length is outside 1..65536.
        /// </summary>
        private static async Task<string?> ReadFrameAsync(int timeoutMs = 1500)
        {
            if (_pipe == null || !_pipe.IsConnected) return null;
            try
            {
                using var cts = new CancellationTokenSource(timeoutMs);
                byte[] header = new byte[8];
                int read = 0;
                while (read < 8)
                {
                    var r = await _pipe.ReadAsync(header.AsMemory(read, 8 - read), cts.Token).ConfigureAwait(false);
                    if (r <= 0) return null;
                    read += r;
                }
                int opcode = BitConverter.ToInt32(header, 0);
                int length = BitConverter.ToInt32(header, 4);
                if (length <= 0 || length > 65536) return null;
                byte[] body = new byte[length];
                read = 0;
                while (read < length)
                {
                    var r = await _pipe.ReadAsync(body.AsMemory(read, length - read), cts.Token).ConfigureAwait(false);
                    if (r <= 0) return null;
                    read += r;
                }
                return Encoding.UTF8.GetString(body);
            }
            catch { return null; }
        }
    }
}
