/*
 * Streams registered audio buffers to local HTTP clients. Register lazily starts a single
 * listener, then stores the buffer under a random token in a shared concurrent map. The entry is
 * removed when the buffer raises Disposed. Each accepted connection runs on the thread pool and
 * serves requests one after another on the same socket. It reads only the request line and the
 * Range header, then writes a head and the requested bytes fetched through ReadAtAsync.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SoundyNative.Services
{
    /// <summary>
    /// Мини-HTTP-сервер на 127.0.0.1 (порт выделяется ОС динамически).
    ///
    /// Каждый HttpAudioBuffer регистрируется под непредсказуемым GUID-токеном;
    /// URL становится http://127.0.0.1:{port}/a/{token}. Сервер обслуживает
    /// GET/HEAD с полной поддержкой заголовка Range (200/206/416).
    /// </summary>
    public static class LoopbackAudioServer
    {
        private static readonly ConcurrentDictionary<string, HttpAudioBuffer> _buffers = new();
        private static readonly object _startLock = new();
        private static TcpListener? _listener;
        private static int _port;

        /// <summary>
        /// The token is a GUID in "N" form, 32 hex digits without dashes; once the buffer is
        /// disposed its URL answers 404.
        /// </summary>
        public static Uri Register(HttpAudioBuffer buffer)
        {
            EnsureStarted();
            string token = Guid.NewGuid().ToString("N");
            _buffers[token] = buffer;
            buffer.Disposed += () => { _buffers.TryRemove(token, out _); };
            return new Uri($"http://127.0.0.1:{_port}/a/{token}");
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port. The lock guarantees one listener even when several
        /// buffers register at once, and _port is set before control returns to Register.
        /// </summary>
        private static void EnsureStarted()
        {
            lock (_startLock)
            {
                if (_listener != null) return;
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                _port = ((IPEndPoint)listener.LocalEndpoint).Port;
                _listener = listener;
                _ = AcceptLoopAsync(listener);
                App.AppLog($"LoopbackAudioServer: listening on 127.0.0.1:{_port}");
            }
        }

        /// <summary>
        /// Ends when the listener is disposed; other accept errors are retried. Connections are not
        /// awaited, so a slow client does not hold up new ones.
        /// </summary>
        private static async Task AcceptLoopAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch
                {
                    continue;
                }
                _ = Task.Run(() => HandleConnectionAsync(client));
            }
        }

        private static async Task HandleConnectionAsync(TcpClient client)
        {
            using (client)
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
                try
                {
                    // Keep-alive loop: an empty line or end of stream where a request line is
                    // expected closes the connection.
                    while (true)
                    {
                        string? requestLine = await reader.ReadLineAsync().ConfigureAwait(false);
                        if (string.IsNullOrEmpty(requestLine)) return; // EOF или пустой запрос

                        string? range = null;
                        string? headerLine;
                        // Headers are read up to the blank line; all but Range are ignored, and a
                        // repeated Range keeps the last value.
                        while (!string.IsNullOrEmpty(headerLine = await reader.ReadLineAsync().ConfigureAwait(false)))
                        {
                            int colon = headerLine!.IndexOf(':');
                            if (colon > 0 && headerLine.AsSpan(0, colon).Trim().Equals("Range", StringComparison.OrdinalIgnoreCase))
                                range = headerLine.Substring(colon + 1).Trim();
                        }

                        // For "GET /a/3f2c HTTP/1.1" the method is GET and the token is everything
                        // after "/a/", so a query string would become part of the token and fail
                        // the lookup. Unknown tokens and other methods get an empty 404 while the
                        // connection stays open.
                        string[] reqParts = requestLine.Split(' ');
                        string method = reqParts.Length > 0 ? reqParts[0] : "";
                        string path = reqParts.Length > 1 ? reqParts[1] : "";
                        string token = path.StartsWith("/a/", StringComparison.Ordinal) ? path.Substring(3) : "";
                        HttpAudioBuffer? buffer;
                        if (!_buffers.TryGetValue(token, out buffer) || (method != "GET" && method != "HEAD"))
                        {
                            await WriteHeadAsync(stream, "404 Not Found", "Content-Length: 0\r\n").ConfigureAwait(false);
                            continue;
                        }

                        // Without a Range the whole buffer is sent with 200; for an empty buffer
                        // end is -1, so Content-Length is 0 and no body follows. A Range that
                        // fails to parse or falls outside the buffer gets 416.
                        long length = buffer.Length;
                        long start = 0, end = length - 1;
                        bool partial = false;
                        if (!string.IsNullOrEmpty(range) && TryParseRange(range!, length, out start, out end))
                            partial = true;
                        else if (!string.IsNullOrEmpty(range))
                        {
                            await WriteHeadAsync(stream, "416 Range Not Satisfiable", $"Content-Range: bytes */{length}\r\nContent-Length: 0\r\n").ConfigureAwait(false);
                            continue;
                        }

                        long contentLength = end - start + 1;
                        var sb = new StringBuilder();
                        sb.Append("Content-Type: ").Append(buffer.Mime).Append("\r\n");
                        sb.Append("Content-Length: ").Append(contentLength).Append("\r\n");
                        sb.Append("Accept-Ranges: bytes\r\n");
                        sb.Append("Connection: keep-alive\r\n");
                        if (partial)
                            sb.Append("Content-Range: bytes ").Append(start).Append('-').Append(end).Append('/').Append(length).Append("\r\n");

                        await WriteHeadAsync(stream, partial ? "206 Partial Content" : "200 OK", sb.ToString()).ConfigureAwait(false);
                        if (method == "HEAD") continue;

                        // The body goes out in 64 KB pieces; a read returning nothing drops the
                        // connection, since the announced Content-Length can no longer be met.
                        var chunk = new byte[65536];
                        long pos = start;
                        while (pos <= end)
                        {
                            int want = (int)Math.Min(chunk.Length, end - pos + 1);
                            int read = await buffer.ReadAtAsync(pos, chunk, 0, want, CancellationToken.None).ConfigureAwait(false);
                            if (read <= 0) return;
                            await stream.WriteAsync(chunk.AsMemory(0, read)).ConfigureAwait(false);
                            pos += read;
                        }
                    }
                }
                catch
                {
                    // клиент ушёл во время записи — просто выходим
                }
            }
        }

        /// <summary>
        /// Sends the status line, the caller's header lines each ending in CRLF, then the blank
        /// line that ends the head.
        /// </summary>
        private static Task WriteHeadAsync(NetworkStream stream, string status, string headers)
        {
            byte[] data = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n{headers}\r\n");
            return stream.WriteAsync(data, 0, data.Length);
        }

        /// <summary>
        /// Only the first range of a list is used. With total 1000, "bytes=-300" gives 700-999,
        /// "bytes=200-" gives 200-999, and "bytes=200-5000" is clamped to 200-999. "bytes=1000-",
        /// "bytes=500-100" and "bytes=-0" return false. A suffix longer than the buffer starts at
        /// 0, and a non-numeric end counts as absent.
        /// </summary>
        private static bool TryParseRange(string header, long total, out long start, out long end)
        {
            start = 0;
            end = total - 1;
            if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
            string spec = header.Substring(6).Split(',')[0].Trim();
            int dash = spec.IndexOf('-');
            if (dash < 0) return false;
            string s1 = spec.Substring(0, dash).Trim();
            string s2 = spec.Substring(dash + 1).Trim();
            if (s1.Length == 0)
            {
                if (!long.TryParse(s2, out long suffix) || suffix <= 0) return false;
                start = Math.Max(0, total - suffix);
                return true;
            }
            if (!long.TryParse(s1, out start) || start >= total) return false;
            if (s2.Length > 0 && long.TryParse(s2, out long e))
                end = Math.Min(e, total - 1);
            return end >= start;
        }
    }
}
