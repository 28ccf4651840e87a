/*
 * Turns a free-text query into playable Track objects by taking the first 20 video results from
 * YoutubeExplode and mapping each one. The shared client uses an HTTP client from NetworkService
 * with a 15-second timeout. Any failure is logged and gives an empty list, so callers never get an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SoundyNative.Models;
using YoutubeExplode;
using YoutubeExplode.Common;

namespace SoundyNative.Services;

/// <summary>Поиск YouTube без бэкенда, через YoutubeExplode. Воспроизведение идёт через /api/stream/yt.</summary>
public static class YouTubeParserService
{
    private static readonly YoutubeClient _youtube = new(NetworkService.CreateHttpClient(TimeSpan.FromSeconds(15)));

    public static Task<List<Track>> SearchAsync(string query) => SearchAsync(query, "tracks");

    /// <summary><paramref name="kind"/> "tracks": только видео (треки); результатов не больше 20.</summary>
    public static async Task<List<Track>> SearchAsync(string query, string kind)
    {
        // A blank or whitespace query skips the network call.
        if (string.IsNullOrWhiteSpace(query)) return new List<Track>();
        try
        {
            var videos = await _youtube.Search.GetVideosAsync(query).CollectAsync(20);
            return videos.Select(v =>
            {
                var duration = v.Duration ?? TimeSpan.Zero;
                return new Track
                {
                    Id = "yt:" + v.Id.Value,
                    Title = v.Title,
                    Artist = v.Author.ChannelTitle.Replace(" - Topic", "", StringComparison.OrdinalIgnoreCase),
                    CoverUrl = v.Thumbnails.OrderByDescending(t => t.Resolution.Area).FirstOrDefault()?.Url ?? "",
                    AudioUrl = MusicApiService.BaseUrl + "/api/stream/yt?id=" + v.Id.Value,
                    Duration = duration,
                    DurationStr = $"{(int)duration.TotalMinutes}:{duration.Seconds:00}",
                    Source = MusicSource.YouTube,
                };
            }).ToList();
        }
        catch (Exception ex)
        {
            App.AppLog("YouTube search failed: " + ex.Message);
            return new List<Track>();
        }
    }
}
