/*
 * Serves HTTP on a free loopback port for one test. The constructor opens a TcpListener on port 0
 * to learn a free port, stops it, registers that port as the HttpListener prefix and starts
 * LoopAsync in the background. LoopAsync handles one request at a time: it records each request in
 * Requests before calling the handler, so tests can check the method, path, body and token.
 * Byte-array bodies are sent as octet-stream and honour Range headers; every other body goes out
 * as JSON text. Dispose closes the listener, which ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SoundyNative.Tests;

/// <summary>An HTTP server on 127.0.0.1 for one test: answers each request with the test's handler and records what came in.</summary>
internal sealed class LocalServer : IDisposable
{
    /// <summary>
    /// Token is the X-Soundy-Token header, or null when the request has none.
    /// </summary>
    public sealed record Request(string Method, string PathAndQuery, string Body, string? Token);

    private readonly HttpListener _listener = new();
    /// <summary>
    /// A byte[] body is sent as is, any other body through ToString, and null as empty text.
    /// </summary>
    private readonly Func<Request, (int Status, object Body)> _handler;
    /// <summary>
    /// Concurrent because the loop enqueues on a pool thread while the test reads the queue.
    /// </summary>
    public ConcurrentQueue<Request> Requests { get; } = new();
    public string Url { get; }

    public LocalServer(Func<Request, (int Status, object Body)> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener, GetContextAsync throws and the catch ends the
            // loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var request = new Request(ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, await reader.ReadToEndAsync(), ctx.Request.Headers["X-Soundy-Token"]);
            Requests.Enqueue(request);
            var (status, body) = _handler(request);
            var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(body?.ToString() ?? "");
            ctx.Response.ContentType = body is byte[] ? "application/octet-stream" : "application/json";
            var range = ctx.Request.Headers["Range"];
            if (body is byte[] && status == 200 && range != null && range.StartsWith("bytes="))
            {
                // Byte ranges, as an audio or file host answers them.
                var parts = range[6..].Split('-');
                // For "bytes=100-199" on 5000 bytes this gives from 100 and to 199, 100 bytes,
                // Content-Range bytes 100-199/5000 and status 206. An open end such as
                // "bytes=100-" runs to the last byte, and an end past the data is clamped.
                long from = long.Parse(parts[0]);
                long to = parts[1].Length > 0 ? Math.Min(long.Parse(parts[1]), bytes.Length - 1) : bytes.Length - 1;
                ctx.Response.Headers["Content-Range"] = $"bytes {from}-{to}/{bytes.Length}";
                bytes = bytes[(int)from..(int)(to + 1)];
                status = 206;
            }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
