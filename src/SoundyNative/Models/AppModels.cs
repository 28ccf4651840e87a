/*
 * Holds the app's data models and the source lookup they share. MusicSource turns free-form source
 * labels and track id prefixes into short codes. Track.Source falls back to MusicSource.Infer when
 * no code was stored, so SourceName still resolves for tracks saved without one. Notification
 * items and comments map to JSON fields and derive display strings from them: relative time,
 * Russian plural counts and role badges. Track treats two tracks as equal when their ids or their
 * titles and artists match, and it returns one constant hash. AuthStore keeps a list of accounts
 * plus an active email, and its Account property picks and replaces entries by case-insensitive
 * email.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SoundyNative.Services;

namespace SoundyNative.Models;

/// <summary>
/// Музыкальные источники.
/// </summary>
public static class MusicSource
{
    /// <summary>
    /// These short codes are the canonical values that Normalize returns and that GetName and
    /// GetColorHex switch on; Infer returns one of them or an empty string.
    /// </summary>
    public const string YouTubeMusic = "ytm";
    public const string YouTube = "yt";
    public const string SoundCloud = "sc";
    public const string Vk = "vk";
    public const string Spotify = "sp";
    public const string YandexMusic = "ym";
    public const string InternetArchive = "ia";
    public const string Tidal = "td";
    public const string Qobuz = "qb";
    public const string Local = "local";

    /// <summary>
    /// Compares the trimmed input case-insensitively with each code and its aliases, so " YouTube
    /// Music " gives "ytm"; null or whitespace gives an empty string.
    /// </summary>
    public static string Normalize(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return "";
        }

        var value = source.Trim();
        if (value.Equals(YouTubeMusic, StringComparison.OrdinalIgnoreCase)
            || value.Equals("youtubemusic", StringComparison.OrdinalIgnoreCase)
            || value.Equals("youtube music", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yt_music", StringComparison.OrdinalIgnoreCase))
        {
            return YouTubeMusic;
        }
        if (value.Equals(YouTube, StringComparison.OrdinalIgnoreCase)
            || value.Equals("youtube", StringComparison.OrdinalIgnoreCase))
        {
            return YouTube;
        }
        if (value.Equals(SoundCloud, StringComparison.OrdinalIgnoreCase)
            || value.Equals("soundcloud", StringComparison.OrdinalIgnoreCase))
        {
            return SoundCloud;
        }
        if (value.Equals(Vk, StringComparison.OrdinalIgnoreCase)
            || value.Equals("vkmusic", StringComparison.OrdinalIgnoreCase)
            || value.Equals("vkontakte", StringComparison.OrdinalIgnoreCase)
            || value.Equals("vk_music", StringComparison.OrdinalIgnoreCase)
            || value.Equals("vk music", StringComparison.OrdinalIgnoreCase))
        {
            return Vk;
        }
        if (value.Equals(Spotify, StringComparison.OrdinalIgnoreCase)
            || value.Equals("spotify", StringComparison.OrdinalIgnoreCase))
        {
            return Spotify;
        }
        if (value.Equals(YandexMusic, StringComparison.OrdinalIgnoreCase)
            || value.Equals("yandex", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yandex music", StringComparison.OrdinalIgnoreCase)
            || value.Equals("яндекс музыка", StringComparison.OrdinalIgnoreCase))
        {
            return YandexMusic;
        }
        if (value.Equals(InternetArchive, StringComparison.OrdinalIgnoreCase)
            || value.Equals("archive", StringComparison.OrdinalIgnoreCase)
            || value.Equals("internet archive", StringComparison.OrdinalIgnoreCase))
        {
            return InternetArchive;
        }
        if (value.Equals(Tidal, StringComparison.OrdinalIgnoreCase)
            || value.Equals("tidal", StringComparison.OrdinalIgnoreCase))
        {
            return Tidal;
        }
        if (value.Equals(Qobuz, StringComparison.OrdinalIgnoreCase)
            || value.Equals("qobuz", StringComparison.OrdinalIgnoreCase))
        {
            return Qobuz;
        }
        if (value.Equals(Local, StringComparison.OrdinalIgnoreCase)
            || value.Equals("file", StringComparison.OrdinalIgnoreCase))
        {
            return Local;
        }

        // Unknown labels pass through rather than being rejected, so "Deezer " comes back as
        // "deezer" and callers can't assume the result is one of the constants.
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Normalizes first, so aliases such as "vkontakte" or "file" also get a display name; unknown
    /// or empty sources give an empty string.
    /// </summary>
    public static string GetName(string? source) => Normalize(source) switch
    {
        YouTubeMusic => "YouTube Music",
        YouTube => "YouTube",
        SoundCloud => "SoundCloud",
        Vk => "VK Музыка",
        Spotify => "Spotify",
        YandexMusic => "Яндекс Музыка",
        InternetArchive => "Internet Archive · FLAC",
        Tidal => "TIDAL",
        Qobuz => "Qobuz",
        Local => "Локальный файл",
        _ => ""
    };

    /// <summary>
    /// Values are ARGB hex with an FF alpha and no leading '#'; unknown sources share the grey used
    /// for Local.
    /// </summary>
    public static string GetColorHex(string? source) => Normalize(source) switch
    {
        YouTubeMusic => "FFFF0033",
        YouTube => "FFFF0000",
        SoundCloud => "FFFF5500",
        Vk => "FF0077FF",
        Spotify => "FF1DB954",
        YandexMusic => "FFFFCC00",
        InternetArchive => "FFEF7D32",
        Tidal => "FF00FFFF",
        Qobuz => "FF00B4D8",
        Local => "FF3A3A3C",
        _ => "FF3A3A3C"
    };

    /// <summary>
    /// Определяет источник по префиксу id, ссылке или качеству.
    /// </summary>
    public static string Infer(string? id, string? quality, string? audioUrl)
    {
        // Id prefixes are checked before the audio URL, so a "vk_" id stays VK even when its URL
        // points elsewhere.
        id ??= "";
        if (id.StartsWith("ytm:", StringComparison.OrdinalIgnoreCase))
        {
            return YouTubeMusic;
        }
        // Both YouTube flavors use "yt:" ids, so the quality label decides: quality "YouTube Music
        // 256k" gives "ytm", and a null or other label gives "yt".
        if (id.StartsWith("yt:", StringComparison.OrdinalIgnoreCase))
        {
            return (quality ?? "").Contains("YouTube Music", StringComparison.OrdinalIgnoreCase)
                ? YouTubeMusic
                : YouTube;
        }
        if (id.StartsWith("sc:", StringComparison.OrdinalIgnoreCase))
        {
            return SoundCloud;
        }
        if (id.StartsWith("vk:", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("vk_", StringComparison.OrdinalIgnoreCase))
        {
            return Vk;
        }
        if (id.StartsWith("sp:", StringComparison.OrdinalIgnoreCase))
        {
            return Spotify;
        }
        if (id.StartsWith("ym:", StringComparison.OrdinalIgnoreCase))
        {
            return YandexMusic;
        }
        if (id.StartsWith("ia:", StringComparison.OrdinalIgnoreCase))
        {
            return InternetArchive;
        }
        if (id.StartsWith("td:", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("tidal:", StringComparison.OrdinalIgnoreCase))
        {
            return Tidal;
        }
        if (id.StartsWith("qb:", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("qobuz:", StringComparison.OrdinalIgnoreCase))
        {
            return Qobuz;
        }
        // Reached only when no id prefix matched. A URL containing vk.com or vkuser means VK, a
        // string not starting with "http" (such as a file path) means Local, and an http URL from
        // any other host gives an empty string.
        if (!string.IsNullOrEmpty(audioUrl))
        {
            if (audioUrl.Contains("vk.com", StringComparison.OrdinalIgnoreCase)
                || audioUrl.Contains("vkuser", StringComparison.OrdinalIgnoreCase))
            {
                return Vk;
            }
            if (!audioUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return Local;
            }
        }
        return "";
    }
}

public class NotificationComment
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("notifId")] public string NotifId { get; set; } = "";
    [JsonPropertyName("userId")] public string UserId { get; set; } = "";
    [JsonPropertyName("author")] public string Author { get; set; } = "";
    [JsonPropertyName("authorAvatar")] public string AuthorAvatar { get; set; } = "";
    [JsonPropertyName("authorRole")] public string AuthorRole { get; set; } = "user";
    [JsonPropertyName("badges")] public List<string> Badges { get; set; } = [];
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    /// <summary>
    /// Unix milliseconds, as read by FromUnixTimeMilliseconds; zero or negative makes every time
    /// string of this comment empty.
    /// </summary>
    [JsonPropertyName("timestamp")] public long Timestamp { get; set; }

    [JsonIgnore]
    public string TimeAgo
    {
        get
        {
            if (Timestamp <= 0) return "";
            // Worked example: posted 90 minutes ago gives TotalMinutes 90, which is past the
            // minute branch; TotalHours is 1.5, so the result is "1 ч назад". Seven days or more
            // shows the local date. A timestamp in the future gives a negative diff and lands in
            // "Только что".
            var diff = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(Timestamp);
            if (diff.TotalMinutes < 1) return "Только что";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} мин назад";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} ч назад";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays} дн назад";
            return DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).ToLocalTime().ToString("dd.MM.yyyy");
        }
    }

    [JsonIgnore]
    public string FormattedTime
    {
        get
        {
            if (Timestamp <= 0) return "";
            try
            {
                // Under 12 hours shows only the local time, and older shows day and month with the
                // time. The catch covers FromUnixTimeMilliseconds throwing for values outside its
                // supported range.
                var date = DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).ToLocalTime();
                var diff = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(Timestamp);
                if (diff.TotalMinutes < 1) return "Только что";
                if (diff.TotalHours < 12) return date.ToString("HH:mm");
                return date.ToString("dd.MM HH:mm");
            }
            catch { return ""; }
        }
    }

    /// <summary>
    /// Lowercases the role and accepts English or Russian names. A null role or any other role
    /// gives no badge, unlike NotificationItem, which falls back to "SOUNDY".
    /// </summary>
    [JsonIgnore]
    public string RoleBadge => AuthorRole?.ToLowerInvariant() switch
    {
        "owner" or "владелец" => "СОЗДАТЕЛЬ",
        "admin" or "администратор" => "АДМИНИСТРАТОР",
        "moderator" or "модератор" => "МОДЕРАТОР",
        _ => ""
    };
}

/// <summary>
/// When fields are missing from the JSON, the defaults make an item authored by "Soundy" with the
/// owner role and IsBroadcast true.
/// </summary>
public class NotificationItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("author")] public string Author { get; set; } = "Soundy";
    [JsonPropertyName("authorId")] public string AuthorId { get; set; } = "";
    [JsonPropertyName("authorRole")] public string AuthorRole { get; set; } = "owner";
    [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    [JsonPropertyName("pinned")] public bool Pinned { get; set; }
    [JsonPropertyName("isBroadcast")] public bool IsBroadcast { get; set; } = true;
    [JsonPropertyName("edited")] public bool Edited { get; set; }
    [JsonPropertyName("editedAt")] public long EditedAt { get; set; }
    [JsonPropertyName("comments")] public List<NotificationComment> Comments { get; set; } = [];

    /// <summary>
    /// These aliases are JsonIgnore and write through to Text and Author, so they add no duplicate
    /// JSON keys.
    /// </summary>
    [JsonIgnore] public string Message { get => Text; set => Text = value; }
    [JsonIgnore] public string AuthorName { get => Author; set => Author = value; }

    /// <summary>
    /// Comments can be null after deserializing "comments": null, so the count treats null as zero.
    /// </summary>
    [JsonIgnore] public int CommentCount => Comments?.Count ?? 0;

    [JsonIgnore]
    public string CommentCountText
    {
        get
        {
            // Russian plural rule. For 11–19 in the last two digits, the word takes the many form;
            // otherwise a last digit of 1 takes the singular and 2–4 take the few form. So 21
            // gives "21 комментарий", 23 gives "23 комментария" and 112 (n = 12) gives "112
            // комментариев".
            var count = CommentCount;
            if (count == 0) return "Комментарии";
            var n = count % 100;
            var n1 = count % 10;
            if (n >= 11 && n <= 19) return $"{count} комментариев";
            if (n1 == 1) return $"{count} комментарий";
            if (n1 >= 2 && n1 <= 4) return $"{count} комментария";
            return $"{count} комментариев";
        }
    }

    [JsonIgnore]
    public string FormattedDate
    {
        get
        {
            if (Timestamp <= 0) return "";
            try
            {
                // Month names come from the ru-RU culture, and the year is left out when it
                // matches the current local year. If formatting throws, the catch falls back to
                // TimeAgo.
                var date = DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).ToLocalTime();
                var culture = new System.Globalization.CultureInfo("ru-RU");
                var now = DateTimeOffset.UtcNow.ToLocalTime();
                if (date.Year == now.Year) return date.ToString("d MMM", culture);
                return date.ToString("d MMM yyyy", culture);
            }
            catch { return TimeAgo; }
        }
    }

    [JsonIgnore]
    public string TimeAgo
    {
        get
        {
            if (Timestamp <= 0) return "";
            var diff = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(Timestamp);
            if (diff.TotalMinutes < 1) return "Только что";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} мин назад";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} ч назад";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays} дн назад";
            return DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).ToLocalTime().ToString("dd.MM.yyyy");
        }
    }

    [JsonIgnore]
    public string RoleBadge => AuthorRole?.ToLowerInvariant() switch
    {
        "owner" or "владелец" => "СОЗДАТЕЛЬ",
        "admin" or "администратор" => "АДМИНИСТРАТОР",
        "moderator" or "модератор" => "МОДЕРАТОР",
        _ => "SOUNDY"
    };
}

/// <summary>
/// CreatedAt defaults to the moment of construction in UTC, so a profile built without that value
/// shows the current time.
/// </summary>
public sealed class PublicUser
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string Name { get; set; } = "";
    public string Bio { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    public string BannerUrl { get; set; } = "";
    public string AvatarFrame { get; set; } = "none";
    public string Presence { get; set; } = "online";
    public string StatusText { get; set; } = "";
    public bool ShareListening { get; set; } = true;
    public List<string> Badges { get; set; } = [];
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int TotalPlays { get; set; }
    public int UniqueTracks { get; set; }
    public double ListenedSeconds { get; set; }
    public List<string> TopArtists { get; set; } = [];

    /// <summary>Имя под ником: свой псевдоним (Name) или сам ник.</summary>
    public string DisplayName
        => !string.IsNullOrWhiteSpace(Name) ? Name : (Username.Length > 0 ? Username : "Пользователь");
}

public partial class Track : IEquatable<Track>
{
    public bool Matches(Track? other)
    {
        // Equal when both ids are non-blank and match case-insensitively. Failing that, trimmed
        // title and artist must both match case-insensitively, and this needs only this track's
        // title and artist to be non-blank. For example, "yt:abc" and "sc:123" that are both
        // "Song" by "Band" count as the same track.
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        
        if (!string.IsNullOrWhiteSpace(Id) && !string.IsNullOrWhiteSpace(other.Id))
        {
            if (string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        
        if (!string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(Artist))
        {
            if (string.Equals(Title.Trim(), other.Title?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Artist.Trim(), other.Artist?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Equality goes through Matches, so List.Contains, IndexOf, Remove and Distinct all use this
    /// id-or-title-and-artist rule.
    /// </summary>
    public bool Equals(Track? other) => Matches(other);

    public override bool Equals(object? obj) => obj is Track track && Matches(track);

    // Matches сравнивает по id или по названию и исполнителю: у равных треков может не совпасть ни то, ни другое, поэтому хеш у всех один.
    public override int GetHashCode() => 0;

    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    /// <summary>
    /// The two duration defaults agree (200 s is 3:20), but DurationStr is a separate stored
    /// string, so setting one doesn't update the other.
    /// </summary>
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(200);
    public string DurationStr { get; set; } = "3:20";
    public string Quality { get; set; } = string.Empty;
    public string ReleaseDate { get; set; } = "2024";
    public string Genre { get; set; } = "Pop";
    public List<string> Tags { get; set; } = [];

    [JsonIgnore]
    public bool IsFlac
    {
        get
        {
            if (Quality?.Contains("flac", StringComparison.OrdinalIgnoreCase) == true) return true;
            var path = AudioUrl ?? string.Empty;
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && !uri.IsFile) path = uri.AbsolutePath;
            return string.Equals(Path.GetExtension(path), ".flac", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Matches whole phrases such as "AI cover", "made by AI" or "ии вокал", joined by spaces,
    /// underscores or hyphens. The lookarounds reject an adjacent letter or digit, so "Thai cover"
    /// does not match.
    /// </summary>
    private static readonly Regex ExplicitAiTitle = new(
        @"(?<![\p{L}\p{N}])(?:ai[\s_-]+(?:generated|cover|music|song|vocals?|voice)|(?:generated|made)[\s_-]+(?:with|by)[\s_-]+ai|ии[\s_-]+(?:кавер|музыка|трек|вокал|голос))(?![\p{L}\p{N}])",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static bool HasAiMarker(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Trims, removes every leading '#', lowercases and turns each run of whitespace, dots,
        // underscores or hyphens into one space. The whole value must then equal a listed marker:
        // "#AI_Generated" becomes "ai generated" and matches, and "A.I." becomes "a i" and
        // matches, but "pop ai" does not.
        var normalized = Regex.Replace(
            value.Trim().TrimStart('#').ToLowerInvariant(),
            @"[\s._-]+",
            " ").Trim();
        return normalized is "ai" or "ии" or "a i" or "ai generated" or "made with ai"
            or "stable audio" or "ai generated music" or "ai music" or "ai cover"
            or "ai voice" or "musicgen" or "ии кавер" or "ai song" or "suno ai"
            or "udio ai" or "ai vocals" or "riffusion" or "ии музыка"
            or "generated by ai" or "artificial intelligence" or "suno" or "udio"
            or "нейромузыка";
    }

    /// <summary>
    /// Genre and each tag must be an exact marker, while the title only has to contain a phrase. A
    /// title that is just "AI" therefore doesn't count, though a genre "AI" does.
    /// </summary>
    [JsonIgnore]
    public bool IsAiGenerated =>
        HasAiMarker(Genre)
        || (Tags?.Exists(HasAiMarker) ?? false)
        || ExplicitAiTitle.IsMatch(Title ?? string.Empty);

    private string _coverUrl = string.Empty;
    public string CoverUrl
    {
        // Blank values and URLs containing "cover1.jpg" read as empty, and any other value goes
        // through CoverCacheService.GetResolvingUrl. The raw value lives only in _coverUrl, and
        // JSON serialization writes the getter's result.
        get => string.IsNullOrWhiteSpace(_coverUrl)
               || _coverUrl.Contains("cover1.jpg", StringComparison.OrdinalIgnoreCase)
            ? string.Empty : CoverCacheService.GetResolvingUrl(_coverUrl);
        set => _coverUrl = value ?? string.Empty;
    }

    public string AudioUrl { get; set; } = string.Empty;
    public bool IsLiked { get; set; }
    public bool IsDownloaded { get; set; }
    public string Color { get; set; } = "#3b82f6";

    //Музыкальный источник. Пустое значение — выводится из id/ссылки.
    private string _source = string.Empty;
    public string Source
    {
        // A stored value wins as written, without being normalized. When it is empty, the source
        // is inferred from Id, Quality and AudioUrl on every read, and setting null stores an
        // empty string so inference resumes.
        get => !string.IsNullOrEmpty(_source)
            ? _source
            : MusicSource.Infer(Id, Quality, AudioUrl);
        set => _source = value ?? string.Empty;
    }

    [JsonIgnore]
    public string SourceName => MusicSource.GetName(Source);
}

public class UserActivity
{
    /// <summary>
    /// A new instance carries non-zero defaults (14 tracks, 8 artists, Progress 74), so an unset
    /// field shows these numbers rather than zero.
    /// </summary>
    public int Tracks { get; set; } = 14;
    public string Time { get; set; } = "1h 24m";
    public int Artists { get; set; } = 8;
    public Track? ContinueTrack { get; set; }
    public double Progress { get; set; } = 74;
}

public class AuthStore
{
    public string? ActiveUserEmail { get; set; }
    public string? SessionToken { get; set; }
    public DateTime? SessionExpires { get; set; }

    public UserAccount? Account
    {
        get
        {
            // Prefers the account whose email matches ActiveUserEmail case-insensitively. If none
            // matches, or no email is set, it returns the first account, and it returns null when
            // the list is empty.
            if (!string.IsNullOrWhiteSpace(ActiveUserEmail))
            {
                var current = Accounts.FirstOrDefault(a =>
                    string.Equals(a.Email, ActiveUserEmail, StringComparison.OrdinalIgnoreCase));
                if (current != null) return current;
            }

            return Accounts.FirstOrDefault();
        }
        set
        {
            // Null is ignored. Otherwise the first account with the same email (case-insensitive)
            // is removed and the new one is appended, so the updated account moves to the end of
            // the list and becomes active.
            if (value == null) return;
            var existing = Accounts.FirstOrDefault(a =>
                string.Equals(a.Email, value.Email, StringComparison.OrdinalIgnoreCase));
            if (existing != null) Accounts.Remove(existing);
            Accounts.Add(value);
            ActiveUserEmail = value.Email;
        }
    }

    public List<UserAccount> Accounts { get; set; } = [];
}
