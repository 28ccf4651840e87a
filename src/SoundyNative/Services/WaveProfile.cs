/*
 * Holds one user's listening statistics as settable properties, each starting as an empty list or
 * dictionary, so a new or partly filled profile can be read and added to without null checks.
 * TrackPlayStat pairs a track with its play count and the time it was last played.
 */
using System;
using System.Collections.Generic;
using SoundyNative.Models;

namespace SoundyNative.Services;

/// <summary>Профиль вкуса для «Моей волны»: %LOCALAPPDATA%\Soundy\UserData\{user}_wave.json, синхронизируется с облаком.</summary>
public class WaveProfile
{
    public int TotalPlays { get; set; }
    public double ListenedSeconds { get; set; }
    public DateTime? ListenedSince { get; set; }
    public List<string> UniqueTrackIds { get; set; } = [];
    public List<string> LikedTrackIds { get; set; } = [];
    public List<string> RecentTrackTitles { get; set; } = [];
    public Dictionary<string, int> ArtistPlayCounts { get; set; } = new();
    public Dictionary<string, int> ArtistSkipCounts { get; set; } = new();
    public Dictionary<string, int> GenrePlayCounts { get; set; } = new();
    public Dictionary<string, int> TagAffinity { get; set; } = new();
    public Dictionary<string, int> TrackListenRewardTiers { get; set; } = new();
    public Dictionary<string, double> TrackListenSeconds { get; set; } = new();
    /// <summary>
    /// Each value carries the whole Track next to its counter, not just an id.
    /// </summary>
    public Dictionary<string, TrackPlayStat> TrackPlays { get; set; } = new();
}

public class TrackPlayStat
{
    public Track Track { get; set; } = new();
    public int Count { get; set; }
    public DateTime LastPlayed { get; set; }
}
