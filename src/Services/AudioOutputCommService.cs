/*
 * Runs a named-pipe server that accepts one client and exchanges newline-delimited JSON
 * CommandEnvelope messages with it. The pipe name carries the current process id. StartServer runs
 * ServerLoop on a background task. Once a client connects, the loop creates the shared writer
 * under _sendLock and raises Connected. It then turns incoming opened, completed and error lines
 * into events until the stream ends, and raises Disconnected. The Send helpers write one envelope
 * per line and drop messages while no writer exists; WaitForClientAsync polls for that writer.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Windows.Media.Core;

namespace SoundyNative.Services;

/// <summary>
/// Loopback-канал Main ↔ AudioOutput. Main шлёт источник и состояние, AudioOutput
/// шлёт события плеера (Opened/Completed/ошибка).
/// </summary>
public static class AudioOutputCommService
{
    private static NamedPipeServerStream? _server;
    private static StreamWriter? _writer;
    private static Task? _serverTask;
    private static CancellationTokenSource? _cts;
    /// <summary>
    /// Guards creation of _writer and each Send, so concurrent senders never interleave partial
    /// JSON lines on the pipe.
    /// </summary>
    private static readonly object _sendLock = new();

    /// <summary>
    /// Appending the process id gives each running instance its own pipe name, so two instances
    /// never compete for one pipe.
    /// </summary>
    public static string PipeName =>
        "SoundyAudioOutput_" + Environment.ProcessId;

    public static event Action? Connected;
    public static event Action<CommandState>? StateReceived;
    public static event Action<string?>? Opened;
    public static event Action? Completed;
    public static event Action? Disconnected;

    public static void StartServer()
    {
        // Repeated calls are ignored once a server task exists.
        if (_serverTask is not null) return;
        _cts = new CancellationTokenSource();
        _serverTask = Task.Run(() => ServerLoop(_cts.Token));
    }

    public static void StopServer()
    {
        try
        {
            _cts?.Cancel();
            _writer?.Dispose();
            _server?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Polls every 50 ms for the writer that ServerLoop creates on connection and returns false
    /// once the deadline passes; a zero timeout returns false without checking.
    /// </summary>
    public static async Task<bool> WaitForClientAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (_writer is not null)
                return true;
            await Task.Delay(50);
        }
        return false;
    }

    public static void SendLoad(
        Uri uri,
        CommandState state,
        bool autoStart = true,
        bool rawProcessing = false)
    {
        Send(new CommandEnvelope
        {
            Kind = "load",
            State = state,
            Load = new CommandLoadPayload
            {
                Uri = uri.ToString(),
                AutoStart = autoStart,
                RawProcessing = rawProcessing
            }
        });
    }

    public static void SendState(CommandState state) =>
        Send(new CommandEnvelope { Kind = "state", State = state });

    /// <summary>
    /// Sends only the kind string, with no State or Load attached.
    /// </summary>
    public static void SendApply(string kind) =>
        Send(new CommandEnvelope { Kind = kind });

    public static void Disconnect() => StopServer();

    private static void Send(CommandEnvelope env)
    {
        lock (_sendLock)
        {
            try
            {
                // Before a client connects there is no writer, so messages are dropped rather than
                // queued.
                if (_writer is null) return;
                _writer.WriteLine(JsonSerializer.Serialize(env));
            }
            catch (Exception ex) { App.AppLog("AudioOutputComm.Send: " + ex.Message); }
        }
    }

    private static async Task ServerLoop(CancellationToken ct)
    {
        // Only one instance of this pipe name is allowed; byte mode means message boundaries come
        // only from the newline framing of WriteLine and ReadLineAsync.
        _server = new NamedPipeServerStream(
            PipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);

        await _server.WaitForConnectionAsync(ct).ConfigureAwait(false);

        // UTF-8 without a BOM keeps the first line free of a byte-order mark; AutoFlush pushes
        // each line out immediately.
        lock (_sendLock)
            _writer = new StreamWriter(_server, new UTF8Encoding(false)) { AutoFlush = true };
        Connected?.Invoke();

        using var reader = new StreamReader(_server, Encoding.UTF8);
        while (!ct.IsCancellationRequested)
        {
            // No token is passed here, so cancellation is noticed only after the next line arrives
            // or the pipe closes.
            var line = await reader.ReadLineAsync().ConfigureAwait(false);
            // Null means the client closed its end.
            if (line is null) break;

            try
            {
                var env = JsonSerializer
                    .Deserialize<CommandEnvelope>(line);
                if (env is null) continue;

                switch (env.Kind)
                {
                    case "opened":
                        Opened?.Invoke(env.Error);
                        break;
                    case "completed":
                        Completed?.Invoke();
                        break;
                    // Errors reuse the Opened event, so listeners get the error text through the
                    // same callback as a successful open.
                    case "error":
                        Opened?.Invoke(env.Error);
                        break;
                }
            }
            catch { /* пропустить битую строку */ }
        }

        Disconnected?.Invoke();
    }
}
