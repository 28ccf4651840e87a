/*
 * Finds lyrics for a track and converts LRC text into timed lines. GetLyricsAsync caches one load
 * task per track, so concurrent callers share a single lookup. The load prefers a .lrc or .txt
 * file beside a local audio file and otherwise asks the backend, whose synced text goes through
 * the same ParseLrc used for files.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace SoundyNative.Services
{
    public class LyricLine
    {
        public TimeSpan Time { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// IsSynced depends on parsed Lines, not on SyncedLyrics, so raw synced text yielding no
    /// timestamps counts as unsynced.
    /// </summary>
    public class LyricsResult
    {
        public string PlainLyrics { get; set; } = string.Empty;
        public string SyncedLyrics { get; set; } = string.Empty;
        public List<LyricLine> Lines { get; set; } = new List<LyricLine>();
        public bool HasLyrics => Lines.Count > 0 || !string.IsNullOrWhiteSpace(PlainLyrics);
        public bool IsSynced => Lines.Count > 0;
        public string Source { get; set; } = string.Empty;
        public string GeniusUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// Тексты песен: у локального файла — лежащий рядом .lrc/.txt (их сохраняет LocalMusicService),
    /// иначе бэкенд Soundy (GET /api/lyrics). Синхронные строки разбираются из меток LRC [мм:сс.xx].
    /// </summary>
    public static class LyricsService
    {
        private static readonly HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(12));
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<LyricsResult>> _cache = new();
        /// <summary>
        /// Matches timestamps such as [1:05], [01:05.20] or [01:05,200]; metadata tags like
        /// [ar:Name] do not match because minutes must be digits.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Stamp = new(@"\[(\d{1,3}):(\d{1,2}(?:[.,]\d{1,3})?)\]");
        private static readonly System.Text.RegularExpressions.Regex Tag = new(@"^\s*\[[^\]]*\]\s*$");

        /// <summary>
        /// Tracks without an id are keyed by artist and title. Empty results are evicted only once
        /// finished: the call that finds a completed empty task still returns it but removes it, so
        /// the next call starts a new load.
        /// </summary>
        public static Task<LyricsResult> GetLyricsAsync(Models.Track track)
        {
            if (track == null) return Task.FromResult(new LyricsResult());
            var key = string.IsNullOrEmpty(track.Id) ? track.Artist + "|" + track.Title : track.Id;
            var task = _cache.GetOrAdd(key, _ => LoadAsync(track));
            if (task.IsCompleted && !task.Result.HasLyrics) _cache.TryRemove(key, out _); // не найдено — спросим снова в следующий раз
            return task;
        }

        public static Task PreloadLyricsAsync(Models.Track track) => GetLyricsAsync(track);

        /// <summary>
        /// An existing sidecar, even an empty one, prevents the backend request. Lines from the
        /// backend are replaced by parsing SyncedLyrics, and any failure is logged and returned as
        /// an empty result.
        /// </summary>
        private static async Task<LyricsResult> LoadAsync(Models.Track track)
        {
            var local = FromSidecar(track.AudioUrl);
            if (local != null) return local;
            try
            {
                var url = MusicApiService.BaseUrl.TrimEnd('/') + "/api/lyrics?artist=" + Uri.EscapeDataString(track.Artist ?? "")
                    + "&title=" + Uri.EscapeDataString(track.Title ?? "") + "&duration=" + (int)track.Duration.TotalSeconds;
                var result = await _http.GetFromJsonAsync<LyricsResult>(url) ?? new LyricsResult();
                result.Lines = ParseLrc(result.SyncedLyrics);
                return result;
            }
            catch (Exception ex)
            {
                App.AppLog("Lyrics fetch failed: " + ex.Message);
                return new LyricsResult();
            }
        }

        private static LyricsResult? FromSidecar(string? audioPath)
        {
            // Paths starting with "http" are treated as remote. A .lrc wins over a .txt, and read
            // errors give null.
            if (string.IsNullOrWhiteSpace(audioPath) || audioPath.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                var lrc = System.IO.Path.ChangeExtension(audioPath, ".lrc");
                if (System.IO.File.Exists(lrc))
                {
                    var text = System.IO.File.ReadAllText(lrc);
                    return new LyricsResult { SyncedLyrics = text, PlainLyrics = CleanPlainLyrics(text), Lines = ParseLrc(text), Source = "LRC" };
                }
                var txt = System.IO.Path.ChangeExtension(audioPath, ".txt");
                if (System.IO.File.Exists(txt))
                    return new LyricsResult { PlainLyrics = System.IO.File.ReadAllText(txt), Source = "TXT" };
            }
            catch { }
            return null;
        }

        /// <summary>Строки LRC с метками времени, по порядку; строка с несколькими метками повторяется для каждой.</summary>
        public static List<LyricLine> ParseLrc(string? lrc)
        {
            var lines = new List<LyricLine>();
            // For "[00:12.50][01:40.00]Hello" the text "Hello" is added twice, at 12.5 s and 100
            // s. Lines without a timestamp are dropped, and a timestamp with no text gives an
            // empty line.
            foreach (var raw in (lrc ?? "").Split('\n'))
            {
                var stamps = Stamp.Matches(raw);
                if (stamps.Count == 0) continue;
                var text = Stamp.Replace(raw, "").Trim();
                foreach (System.Text.RegularExpressions.Match m in stamps)
                {
                    var seconds = double.Parse(m.Groups[2].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                    lines.Add(new LyricLine { Time = TimeSpan.FromMinutes(int.Parse(m.Groups[1].Value)) + TimeSpan.FromSeconds(seconds), Text = text });
                }
            }
            // Sorting places repeated lines by time rather than in file order.
            lines.Sort((a, b) => a.Time.CompareTo(b.Time));
            return lines;
        }

        /// <summary>Текст без меток LRC, служебных строк вида [Chorus] и лишних пустых строк.</summary>
        public static string CleanPlainLyrics(string? text)
        {
            var kept = new List<string>();
            foreach (var raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                // Lines made of a single bracket tag like [Chorus] are dropped, unless the tag is
                // a timestamp, which leaves an empty line instead. Leading blank lines are
                // skipped, runs of blanks collapse to one, and trailing blanks are removed
                // afterwards.
                if (Tag.IsMatch(raw) && !Stamp.IsMatch(raw)) continue;
                var line = Stamp.Replace(raw, "").Trim();
                if (line.Length == 0 && (kept.Count == 0 || kept[^1].Length == 0)) continue;
                kept.Add(line);
            }
            while (kept.Count > 0 && kept[^1].Length == 0) kept.RemoveAt(kept.Count - 1);
            return string.Join("\n", kept);
        }
    }
}
