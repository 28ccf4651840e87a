/*
 * Plain data holders for playlists, artists, albums, an artist's page and its releases, plus
 * NavEntry, the immutable step stored in the window's back and forward lists; only
 * ArtistRelease.Year computes a value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SoundyNative.Models;

/// <summary>
/// Плейлист пользователя, найденный плейлист или альбом, открытый как плейлист.
/// </summary>
public class Playlist
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string CoverUrl { get; set; } = string.Empty;
    /// <summary>
    /// Kept apart from Tracks, and nothing here makes it equal Tracks.Count.
    /// </summary>
    public int TrackCount { get; set; }
    public List<Track> Tracks { get; set; } = [];
    public string Author { get; set; } = string.Empty;
    /// <summary>
    /// Source and ExternalUrl start empty and are only filled by whoever builds the playlist.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    public string ExternalUrl { get; set; } = string.Empty;
    /// <summary>Артист альбома; пусто — обычный плейлист.</summary>
    public string AlbumArtist { get; set; } = string.Empty;
    /// <summary>
    /// Free-form text next to AlbumArtist; the class attaches no format to it.
    /// </summary>
    public string AlbumMeta { get; set; } = string.Empty;
}

public class Artist
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
    public string Bio { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string ProfileUrl { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = [];
    /// <summary>
    /// Fans is a raw count and Followers is display text; nothing here derives one from the other.
    /// </summary>
    public long Fans { get; set; }
    /// <summary>Подписчики, уже отформатированные для показа.</summary>
    public string Followers { get; set; } = string.Empty;
    public int TracksCount { get; set; }
    /// <summary>
    /// A mutable flag set by callers; the model itself never changes it.
    /// </summary>
    public bool IsFollowed { get; set; }
}

public class Album
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string CoverUrl { get; set; } = string.Empty;
    public int TrackCount { get; set; }
    public string Year { get; set; } = string.Empty;
}

/// <summary>
/// Страница артиста: профиль, популярные треки, релизы и похожие артисты.
/// </summary>
public class ArtistPageData
{
    /// <summary>
    /// Img, Avatar and Banner are separate image addresses, each empty until filled.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Img { get; set; } = string.Empty;
    public string Avatar { get; set; } = string.Empty;
    public string Banner { get; set; } = string.Empty;
    public string Bio { get; set; } = string.Empty;
    public string CareerStart { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    /// <summary>"popular" или "latest": что лежит в <see cref="Top"/>.</summary>
    public string TopKind { get; set; } = "popular";
    public string ProfileUrl { get; set; } = string.Empty;
    public long Fans { get; set; }
    public int TrackCount { get; set; }
    public int AlbumCount { get; set; }
    public List<string> Tags { get; set; } = [];
    /// <summary>
    /// Top, More and Featured are separate lists and start empty, never null, unless replaced.
    /// </summary>
    public List<Track> Top { get; set; } = [];
    public List<Track> More { get; set; } = [];
    public List<Track> Featured { get; set; } = [];
    public List<ArtistRelease> Releases { get; set; } = [];
    public List<RelatedArtist> Related { get; set; } = [];
}

public class ArtistRelease
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Img { get; set; } = string.Empty;
    /// <summary>Дата выхода: "2024-05-17" или просто год.</summary>
    public string Date { get; set; } = string.Empty;
    /// <summary>
    /// Takes the first four characters: "2024-05-17" gives "2024", while a shorter value such as
    /// "99" or an empty string is returned whole. JsonIgnore keeps it out of serialized output.
    /// </summary>
    [JsonIgnore] public string Year => Date.Length >= 4 ? Date[..4] : Date;
    public string Type { get; set; } = string.Empty;
    public string TypeLabel { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Deezer" unless the creator sets another source.
    /// </summary>
    public string Source { get; set; } = "Deezer";
}

public class RelatedArtist
{
    public string Name { get; set; } = string.Empty;
    public string Img { get; set; } = string.Empty;
    public long Fans { get; set; }
}

public class AlbumData
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Img { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string TypeLabel { get; set; } = string.Empty;
    public List<Track> Tracks { get; set; } = [];
}

public class LostMediaItem
{
    /// <summary>
    /// Nullable, so readers must allow an item without a track.
    /// </summary>
    public Track? Track { get; set; }
}

public class ForYouMix
{
    /// <summary>
    /// Nullable, so readers must allow a mix without a primary track.
    /// </summary>
    public Track? PrimaryTrack { get; set; }
}

/// <summary>Шаг истории навигации: страница, её параметр и артист (для страницы артиста).</summary>
public sealed record NavEntry(string Page, object? Parameter, string? Artist);
