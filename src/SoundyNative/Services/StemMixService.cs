/*
 * Mixes two audio files into one new WAV file in the music folder using a Windows AudioGraph, and
 * returns that file's path. The method checks its inputs, clamps and normalizes the two gains, and
 * creates a uniquely named target file. It then builds a graph in which two media-source input
 * nodes feed one file output node. A polling loop reports progress, honours cancellation and
 * enforces a timeout until both sources raise MediaSourceCompleted. On failure the target file is
 * deleted and the exception rethrown, and all nodes and the graph are disposed on every exit.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Audio;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Render;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace SoundyNative.Services;

/// <summary>
/// Сводит вокал и бас в один WAV-файл в папке музыки.
/// </summary>
public static class StemMixService
{
    /// <summary>
    /// Levels are gains from 0 to 1. While rendering, progress receives values from 0 to 0.99, and
    /// 1 only after the file is finalized.
    /// </summary>
    public static async Task<string> RenderToMusicFolderAsync(
        string vocalPath,
        string bassPath,
        double vocalLevel,
        double bassLevel,
        string outputName,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(vocalPath))
            throw new FileNotFoundException("Не найден файл вокала.", vocalPath);
        if (!File.Exists(bassPath))
            throw new FileNotFoundException("Не найден файл баса.", bassPath);
        // Comparing full paths without regard to case catches one file given in two forms, e.g.
        // "a.wav" and ".\A.WAV".
        if (string.Equals(Path.GetFullPath(vocalPath), Path.GetFullPath(bassPath),
                          StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Выбери два разных файла: отдельно вокал и бас.");

        // Levels are clamped, then scaled down only if their sum exceeds 1, which keeps their
        // ratio. For example, 0.8 and 0.6 give a total of 1.4, so they become about 0.571 and
        // 0.429, while 0.3 and 0.4 stay unchanged.
        vocalLevel = Math.Clamp(vocalLevel, 0d, 1d);
        bassLevel = Math.Clamp(bassLevel, 0d, 1d);
        double total = vocalLevel + bassLevel;
        if (total > 1d)
        {
            vocalLevel /= total;
            bassLevel /= total;
        }

        var folder = await StorageFolder.GetFolderFromPathAsync(LocalMusicService.MusicFolderPath);
        // Splitting on invalid filename characters and joining with spaces turns each run of them
        // into one space, e.g. "a/b:c" becomes "a b c". A null name uses the default.
        string safeBase = string.Join(" ", (outputName ?? "Вокал + бас")
            .Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (string.IsNullOrWhiteSpace(safeBase))
            safeBase = "Вокал + бас";
        // Strips a trailing ".wav" so the extension is not doubled, e.g. "Mix.wav" becomes "Mix".
        if (safeBase.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            safeBase = safeBase[..^4].TrimEnd();
        // GenerateUniqueName picks a new name rather than overwriting an existing file. The file
        // exists from here on, so the failure path has to delete it.
        StorageFile target = await folder.CreateFileAsync(safeBase + ".wav",
                                 CreationCollisionOption.GenerateUniqueName);

        // Declared before the try so the catch and finally blocks can stop, finalize and dispose
        // whatever was created before a failure.
        AudioGraph? graph = null;
        MediaSource? vocalSource = null;
        MediaSource? bassSource = null;
        MediaSourceAudioInputNode? vocalNode = null;
        MediaSourceAudioInputNode? bassNode = null;
        AudioFileOutputNode? outputNode = null;
        // Set only after a successful finalize, so the catch block does not finalize a second
        // time.
        bool outputFinalized = false;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var graphResult = await AudioGraph.CreateAsync(new AudioGraphSettings(AudioRenderCategory.Media)
            {
                QuantumSizeSelectionMode = QuantumSizeSelectionMode.LowestLatency
            });
            if (graphResult.Status != AudioGraphCreationStatus.Success || graphResult.Graph is null)
                throw new InvalidOperationException($"Не удалось создать аудиомикшер: {graphResult.Status}.");
            graph = graphResult.Graph;

            var outputResult = await graph.CreateFileOutputNodeAsync(
                target, MediaEncodingProfile.CreateWav(AudioEncodingQuality.High));
            if (outputResult.Status != AudioFileNodeCreationStatus.Success || outputResult.FileOutputNode is null)
                throw new InvalidOperationException($"Не удалось создать WAV-файл: {outputResult.Status}.");
            outputNode = outputResult.FileOutputNode;

            vocalSource = MediaSource.CreateFromUri(new Uri(vocalPath));
            bassSource = MediaSource.CreateFromUri(new Uri(bassPath));

            var vocalNodeResult = await graph.CreateMediaSourceAudioInputNodeAsync(vocalSource);
            if (vocalNodeResult.Status != MediaSourceAudioInputNodeCreationStatus.Success
                || vocalNodeResult.Node is null)
                throw new InvalidOperationException($"Не удалось прочитать вокал: {vocalNodeResult.Status}.");
            vocalNode = vocalNodeResult.Node;

            var bassNodeResult = await graph.CreateMediaSourceAudioInputNodeAsync(bassSource);
            if (bassNodeResult.Status != MediaSourceAudioInputNodeCreationStatus.Success
                || bassNodeResult.Node is null)
                throw new InvalidOperationException($"Не удалось прочитать бас: {bassNodeResult.Status}.");
            bassNode = bassNodeResult.Node;

            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that raises the completion event.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            int completedCount = 0;

            // Interlocked keeps the count correct if both sources finish at once on different
            // threads. The task completes on the second event, in either order.
            void OnSourceCompleted(MediaSourceAudioInputNode sender, object args)
            {
                if (Interlocked.Increment(ref completedCount) == 2)
                    completion.TrySetResult();
            }

            vocalNode.MediaSourceCompleted += OnSourceCompleted;
            bassNode.MediaSourceCompleted += OnSourceCompleted;

            // Уровни нормализованы выше, поэтому их сумма не превышает 1.
            vocalNode.AddOutgoingConnection(outputNode, vocalLevel);
            bassNode.AddOutgoingConnection(outputNode, bassLevel);

            // Cancellation also cancels the completion task, so the loop ends promptly. The
            // registration is removed when the method exits.
            using var cancellationRegistration = cancellationToken.Register(() =>
                completion.TrySetCanceled(cancellationToken));

            vocalNode.Start();
            bassNode.Start();
            outputNode.Start();
            graph.Start();

            // The longer duration drives both the timeout and the progress ratio. A comparison
            // with a null duration is false, so in that case the bass duration is used.
            TimeSpan? longestInput = vocalNode.MediaSource.Duration > bassNode.MediaSource.Duration
                ? vocalNode.MediaSource.Duration
                : bassNode.MediaSource.Duration;
            // For example, a 3-minute track gives a 4-minute timeout. Without a known positive
            // duration the limit is two hours.
            TimeSpan timeout = longestInput is { } duration && duration > TimeSpan.Zero
                ? duration + TimeSpan.FromMinutes(1)
                : TimeSpan.FromHours(2);
            var startedAt = DateTimeOffset.UtcNow;

            while (!completion.Task.IsCompleted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (DateTimeOffset.UtcNow - startedAt > timeout)
                    throw new TimeoutException("Сведение превысило ожидаемую длительность треков.");
                // Progress follows the input that is further along, e.g. 90 s into a 180 s track
                // reports 0.5.
                TimeSpan position = vocalNode.Position > bassNode.Position
                    ? vocalNode.Position
                    : bassNode.Position;
                if (longestInput is { } length && length > TimeSpan.Zero)
                    progress?.Report(Math.Clamp(position.TotalSeconds / length.TotalSeconds, 0d, 0.99));
                // Waits up to 150 ms or until completion. On cancellation the delay's cancellation
                // is absorbed by WhenAny, and the canceled completion task ends the loop.
                await Task.WhenAny(completion.Task, Task.Delay(150, cancellationToken));
            }
            // Throws TaskCanceledException here if completion was canceled rather than finished.
            await completion.Task;

            // Both the graph and the output node are stopped before FinalizeAsync completes the
            // WAV. Any reason other than None becomes an exception.
            graph.Stop();
            outputNode.Stop();
            TranscodeFailureReason finalizeResult = await outputNode.FinalizeAsync();
            if (finalizeResult != TranscodeFailureReason.None)
                throw new InvalidOperationException($"Не удалось завершить WAV-файл: {finalizeResult}.");
            outputFinalized = true;
            progress?.Report(1d);
            return target.Path;
        }
        catch
        {
            // Each cleanup step swallows its own errors so that the original exception is the one
            // that propagates.
            try { graph?.Stop(); } catch { }
            try { outputNode?.Stop(); } catch { }

            // An output that was never finalized is finalized before its file is deleted.
            if (outputNode is not null && !outputFinalized)
            {
                try
                {
                    await outputNode.FinalizeAsync();
                }
                catch
                {
                    // Пустой или неполный файл ниже удаляется.
                }
            }

            try { await target.DeleteAsync(); } catch { }
            throw;
        }
        finally
        {
            // Runs on success and on failure alike: nodes first, then their sources, and the graph
            // last.
            try { vocalNode?.Dispose(); } catch { }
            try { bassNode?.Dispose(); } catch { }
            try { vocalSource?.Dispose(); } catch { }
            try { bassSource?.Dispose(); } catch { }
            try { outputNode?.Dispose(); } catch { }
            try { graph?.Dispose(); } catch { }
        }
    }
}
