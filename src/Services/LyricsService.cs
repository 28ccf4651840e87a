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
}
