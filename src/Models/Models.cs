/*
 * Defines the JSON shapes exchanged with the backend (tracks, playlists, user profiles and
 * accounts, history entries, alternate versions, search pages and service stats) and turns loosely
 * keyed payloads into single display values. Payloads spell the same field several ways, so each
 * spelling gets its own property, and derived JsonIgnore properties pick the first non-blank one
 * in a fixed priority order through Track.FirstNonEmpty, which UserAccount also reuses. Track also
 * derives an accent colour palette by hashing its text fields into HSL and blending that colour
 * toward white or black. UserAccount can be matched against another account or a profile, and
 * filled from a profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using Windows.UI;

namespace SoundyNative.Models;

public partial class Track
{
    [JsonPropertyName("subtitle")] public string? Subtitle { get; set; }
    [JsonPropertyName("cover")] public string? Cover { get; set; }
    [JsonPropertyName("thumbnail")] public string? Thumbnail { get; set; }
    [JsonPropertyName("sourceLabel")] public string? SourceLabel { get; set; }
    [JsonPropertyName("isSoundy")] public bool IsSoundy { get; set; }
    [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("streamUrl")] public string? StreamUrl { get; set; }
    [JsonPropertyName("playbackUrl")] public string? PlaybackUrl { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>
    /// The snake_case and legacy keys below sit beside their camelCase twins because payloads
    /// differ in spelling; nothing merges them at parse time, and the Resolved* properties choose
    /// among them.
    /// </summary>
    [JsonPropertyName("track_url")] public string? TrackUrlSnake { get; set; }
    [JsonPropertyName("audio_url")] public string? AudioUrlSnake { get; set; }
    [JsonPropertyName("stream_url")] public string? StreamUrlSnake { get; set; }
    [JsonPropertyName("previewUrl")] public string? PreviewUrl { get; set; }
    [JsonPropertyName("preview_url")] public string? PreviewUrlSnake { get; set; }
    [JsonPropertyName("preview")] public string? Preview { get; set; }
    [JsonPropertyName("previewurl")] public string? PreviewUrlLegacy { get; set; }
    /// <summary>
    /// Two duration spellings; DisplayDurationMs takes the first positive one, camelCase first.
    /// </summary>
    [JsonPropertyName("duration_ms")] public long? DurationMsSnake { get; set; }
    [JsonPropertyName("durationMs")] public long? DurationMs { get; set; }
    [JsonPropertyName("spotify")] public bool Spotify { get; set; }
    /// <summary>
    /// JsonIgnore members are never read from or written to JSON, so they carry only values set in
    /// code and are lost on a serialize round trip.
    /// </summary>
    [JsonIgnore] public string? InternalSource { get; set; }
    [JsonIgnore] public bool IsAiAnalysis { get; set; }
    [JsonIgnore] public long? ExactDurationMilliseconds { get; set; }
    [JsonIgnore] public Stream? LocalFileStream { get; set; }

    /// <summary>
    /// Preview-only links in priority order, trimmed, or null when all four are blank.
    /// </summary>
    [JsonIgnore]
    public string? ResolvedPreviewUrl =>
        FirstNonEmpty(PreviewUrl, PreviewUrlSnake, Preview, PreviewUrlLegacy);

    /// <summary>
    /// Full-audio candidates for streaming: stream keys before audio, playback and track links,
    /// with the download and bare url keys last.
    /// </summary>
    [JsonIgnore]
    public string? ResolvedStreamUrl =>
        FirstNonEmpty(StreamUrl, StreamUrlSnake, AudioUrl, AudioUrlSnake, PlaybackUrl, TrackUrlSnake, DownloadUrl, Url);

    /// <summary>
    /// The same candidates as ResolvedStreamUrl, but with the download link promoted to first and
    /// the preview as a last resort, so a track that has only a preview still yields a URL.
    /// </summary>
    [JsonIgnore]
    public string? ResolvedFullUrl =>
        FirstNonEmpty(DownloadUrl, StreamUrl, StreamUrlSnake, AudioUrl, AudioUrlSnake, PlaybackUrl, TrackUrlSnake, Url, ResolvedPreviewUrl);

    /// <summary>
    /// HasPlaybackSource tests this value; a track with no non-blank URL key reports no source.
    /// </summary>
    [JsonIgnore]
    public string? PlaybackSource => ResolvedFullUrl ?? ResolvedPreviewUrl;

    /// <summary>
    /// Never blank: falls back to the subtitle or to the literal Unknown Artist, which
    /// CanOpenArtistPage then filters out.
    /// </summary>
    [JsonIgnore]
    public string DisplayArtist => ResolveArtistFromSubtitle(Artist, Subtitle);

    [JsonIgnore]
    public string DisplayAlbum => string.IsNullOrWhiteSpace(Album) ? "Single" : Album.Trim();

    [JsonIgnore]
    public string DisplayCover => FirstNonEmpty(Cover, CoverUrl, Thumbnail) ?? string.Empty;

    /// <summary>
    /// Example: DurationMs 0 and duration_ms 215000 give 215000, because zero is skipped; both
    /// missing or non-positive give 0.
    /// </summary>
    [JsonIgnore]
    public long DisplayDurationMs => ResolveDurationMs(DurationMs, DurationMsSnake);

    [JsonIgnore]
    public string SourceBadgeText => string.IsNullOrWhiteSpace(SourceLabel) ? "Playable" : SourceLabel!.Trim();

    /// <summary>
    /// Base colour for the cover placeholder; the three variants below blend it 72% toward white,
    /// 32% toward black and 32% toward white.
    /// </summary>
    [JsonIgnore]
    public Color CoverAccentColor => GetFallbackAccent();

    [JsonIgnore]
    public Color CoverAccentSoftColor => BlendWithWhite(CoverAccentColor, 0.72);

    [JsonIgnore]
    public Color CoverAccentDeepColor => BlendWithBlack(CoverAccentColor, 0.32);

    [JsonIgnore]
    public Color CoverAccentGlowColor => BlendWithWhite(CoverAccentColor, 0.32);

    /// <summary>
    /// Compares case-insensitively against the placeholder that DisplayArtist produces, so tracks
    /// without artist data get no artist link.
    /// </summary>
    [JsonIgnore]
    public bool CanOpenArtistPage =>
        !string.IsNullOrWhiteSpace(DisplayArtist) &&
        !string.Equals(DisplayArtist, "Unknown Artist", StringComparison.OrdinalIgnoreCase);

    public bool HasPlaybackSource() => !string.IsNullOrWhiteSpace(PlaybackSource);

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed; null when none
    /// qualifies or the array is empty.
    /// </summary>
    public static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
    }

    /// <summary>
    /// Picks the first value above zero. Null entries are skipped because a lifted comparison with
    /// null is false, and 0 comes back when nothing qualifies.
    /// </summary>
    public static long ResolveDurationMs(params long?[] values)
    {
        return values.FirstOrDefault(v => v > 0) ?? 0L;
    }

    /// <summary>
    /// Both inputs are trimmed first. With no subtitle the artist wins, or Unknown Artist if it is
    /// blank too. With a subtitle, an artist that is blank or starts with feat. yields the
    /// subtitle. Example: artist feat. Someone with subtitle Band gives Band; artist Band with
    /// subtitle Live gives Band.
    /// </summary>
    public static string ResolveArtistFromSubtitle(string? artist, string? subtitle)
    {
        var primary = (artist ?? string.Empty).Trim();
        var sub = (subtitle ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sub))
            return string.IsNullOrWhiteSpace(primary) ? "Unknown Artist" : primary;
        if (LooksLikeSubtitleOnly(primary))
            return sub;
        if (string.IsNullOrWhiteSpace(primary))
            return sub;
        return primary;
    }

    /// <summary>
    /// The prefix test runs on the trimmed value and ignores case, so leading spaces cannot hide
    /// the prefix; null or blank gives false.
    /// </summary>
    public static bool LooksLikeSubtitleOnly(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Trim().StartsWith("feat.", StringComparison.OrdinalIgnoreCase);

    public string BuildStandaloneTrackUrl()
    {
        string encodedArtist = Uri.EscapeDataString(DisplayArtist);
        string encodedTitle = Uri.EscapeDataString(Title ?? string.Empty);
        string encodedAlbum = Uri.EscapeDataString(Album ?? string.Empty);
        string encodedSubtitle = Uri.EscapeDataString(Subtitle ?? string.Empty);
        string encodedSource = Uri.EscapeDataString(SourceLabel ?? string.Empty);
        string encodedCover = Uri.EscapeDataString(DisplayCover);
        // The preview parameter takes the raw camelCase PreviewUrl, not ResolvedPreviewUrl, while
        // stream takes the resolved chain, which can fall back to the download or bare url.
        string encodedPreview = Uri.EscapeDataString(PreviewUrl ?? string.Empty);
        string encodedStream = Uri.EscapeDataString(ResolvedStreamUrl ?? string.Empty);
        string encodedDownload = Uri.EscapeDataString(DownloadUrl ?? string.Empty);
        string encodedId = Uri.EscapeDataString(Id ?? string.Empty);

        // The id parameter is emitted, and placed first, only when Id is non-blank; the remaining
        // parameters keep the same order in both forms.
        return string.IsNullOrWhiteSpace(Id)
            ? $"soundyplayer://play?artist={encodedArtist}&title={encodedTitle}&album={encodedAlbum}&subtitle={encodedSubtitle}&source={encodedSource}&cover={encodedCover}&preview={encodedPreview}&stream={encodedStream}&download={encodedDownload}"
            : $"soundyplayer://play?id={encodedId}&artist={encodedArtist}&title={encodedTitle}&album={encodedAlbum}&subtitle={encodedSubtitle}&source={encodedSource}&cover={encodedCover}&preview={encodedPreview}&stream={encodedStream}&download={encodedDownload}";
    }

    /// <summary>
    /// The seed is the first non-blank of album, id, title, artist and source label, lowercased so
    /// that case differences map to one colour; tracks from the same album therefore share a colour
    /// within a run.
    /// </summary>
    private Color GetFallbackAccent()
    {
        var seed = FirstNonEmpty(Album, Id, Title, DisplayArtist, SourceLabel) ?? "soundy-native";
        var hash = StringComparer.Ordinal.GetHashCode(seed.ToLowerInvariant());
        // Hue lands in 0..359, saturation in 56..69 and lightness in 38..47, which keeps colours
        // mid-toned. Example: hash 1000 gives hue 280; 1000/7 is 142 and 142%14 is 2, so
        // saturation is 58; 1000/13 is 76 and 76%10 is 6, so lightness is 44. Math.Abs only sees
        // remainders, so it cannot overflow.
        var hue = Math.Abs(hash % 360);
        var sat = 56 + Math.Abs(hash / 7 % 14);
        var light = 38 + Math.Abs(hash / 13 % 10);
        return HslToRgb(hue, sat, light);
    }

    private static Color BlendWithWhite(Color color, double ratio)
    {
        // Clamping the ratio keeps each channel within 0..255, so the byte cast cannot wrap.
        // Example at 0.72: a channel of 100 becomes 100 + 155 × 0.72 = 211.6, rounded to 212.
        // Alpha is forced opaque.
        ratio = Math.Max(0, Math.Min(1, ratio));
        byte Blend(byte c) => (byte)Math.Round(c + (255 - c) * ratio);
        return Windows.UI.Color.FromArgb(255, Blend(color.R), Blend(color.G), Blend(color.B));
    }

    private static Color BlendWithBlack(Color color, double ratio)
    {
        ratio = Math.Max(0, Math.Min(1, ratio));
        // Scales each channel by 1 - ratio; at 0.32 a channel of 100 becomes 68.
        byte Darken(byte c) => (byte)Math.Round(c - c * ratio);
        return Windows.UI.Color.FromArgb(255, Darken(color.R), Darken(color.G), Darken(color.B));
    }

    /// <summary>
    /// Standard HSL-to-RGB conversion, with hue in degrees and saturation and lightness in percent.
    /// </summary>
    private static Color HslToRgb(int hue, int saturation, int lightness)
    {
        double h = (hue % 360) / 360d;
        double s = saturation / 100d;
        double l = lightness / 100d;

        // Maps a hue offset t, wrapped into 0..1, onto one channel: it ramps from p toward q over
        // the first sixth, holds q up to one half, ramps back down until two thirds, then stays at
        // p.
        static double HueToChannel(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1d / 6d) return p + (q - p) * 6 * t;
            if (t < 1d / 2d) return q;
            if (t < 2d / 3d) return p + (q - p) * (2d / 3d - t) * 6;
            return p;
        }

        double r, g, b;
        // Zero saturation is pure grey, so every channel equals the lightness.
        if (s == 0)
        {
            r = g = b = l;
        }
        else
        {
            // Example: hue 0, saturation 50, lightness 40 gives q = 0.4 × 1.5 = 0.6 and p = 0.2.
            // Red at t = 1/3 is q, or 153; green at t = 0 is p, or 51; blue wraps from -1/3 to 2/3
            // and is p, or 51.
            var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            var p = 2 * l - q;
            r = HueToChannel(p, q, h + 1d / 3d);
            g = HueToChannel(p, q, h);
            b = HueToChannel(p, q, h - 1d / 3d);
        }

        return Windows.UI.Color.FromArgb(255, (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
    }
}

public class PlaylistDto
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("isPublic")] public bool IsPublic { get; set; }
}

public class UserProfile
{
    /// <summary>
    /// The JSON key user holds the display name, while userName holds the handle.
    /// </summary>
    [JsonPropertyName("user")] public string? Name { get; set; }
    [JsonPropertyName("userName")] public string? UserName { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("phoneNumber")] public string? PhoneNumber { get; set; }
    [JsonPropertyName("isAdmin")] public bool IsAdmin { get; set; }
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("roles")] public List<string>? Roles { get; set; }
    [JsonPropertyName("isBanned")] public bool IsBanned { get; set; }
    [JsonPropertyName("banned")] public bool BannedSnake { get; set; }
    [JsonPropertyName("banReason")] public string? BanReason { get; set; }
    [JsonPropertyName("permissions")] public List<string>? Permissions { get; set; }
    [JsonPropertyName("_id")] public string? IdUnderscore { get; set; }
    [JsonPropertyName("id")] public string? IdSnake { get; set; }
    [JsonPropertyName("userId")] public string? UserId { get; set; }

    /// <summary>
    /// Display falls back from name to user name to Local User; Handle falls back from user name to
    /// email to Local profile.
    /// </summary>
    [JsonIgnore] public string Display => string.IsNullOrWhiteSpace(Name) ? (string.IsNullOrWhiteSpace(UserName) ? "Local User" : UserName!) : Name!;
    [JsonIgnore] public string Handle => string.IsNullOrWhiteSpace(UserName) ? (string.IsNullOrWhiteSpace(Email) ? "Local profile" : Email!) : UserName!;
}

public class UserAccount
{
    [JsonPropertyName("_id")] public string? IdUnderscore { get; set; }
    [JsonPropertyName("id")] public string? IdSnake { get; set; }
    [JsonPropertyName("userId")] public string? UserId { get; set; }
    [JsonPropertyName("user")] public string? DisplayName { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("userName")] public string? UserName { get; set; }
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("phoneNumber")] public string? PhoneNumber { get; set; }
    [JsonPropertyName("isAdmin")] public bool IsAdmin { get; set; }
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("roles")] public List<string>? Roles { get; set; }
    [JsonPropertyName("isBanned")] public bool IsBanned { get; set; }
    [JsonPropertyName("banned")] public bool BannedSnake { get; set; }
    [JsonPropertyName("banReason")] public string? BanReason { get; set; }
    [JsonPropertyName("permissions")] public List<string>? Permissions { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    /// <summary>
    /// Alias over IdSnake, kept out of JSON so the id key is not written twice; reading it yields
    /// an empty string instead of null.
    /// </summary>
    [JsonIgnore] public string Id { get => IdSnake ?? string.Empty; set => IdSnake = value; }
    /// <summary>
    /// When a key is absent from the payload, these collections and strings default to empty values
    /// and CreatedAt to the current UTC time.
    /// </summary>
    [JsonPropertyName("badges")] public List<string> Badges { get; set; } = [];
    [JsonPropertyName("grantedBadges")] public List<string> GrantedBadges { get; set; } = [];
    [JsonPropertyName("bio")] public string Bio { get; set; } = string.Empty;
    [JsonPropertyName("avatarUrl")] public string AvatarUrl { get; set; } = string.Empty;
    [JsonPropertyName("bannerUrl")] public string BannerUrl { get; set; } = string.Empty;
    [JsonPropertyName("avatarFrame")] public string AvatarFrame { get; set; } = "none";
    [JsonPropertyName("presence")] public string Presence { get; set; } = "online";
    [JsonPropertyName("statusText")] public string StatusText { get; set; } = string.Empty;
    [JsonPropertyName("shareListening")] public bool ShareListening { get; set; } = true;
    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// First non-blank of _id, id and userId. Despite the string type, this is null when all three
    /// are blank, which SameAccount checks for.
    /// </summary>
    [JsonIgnore] public string PrimaryId => FirstNonEmpty(IdUnderscore, IdSnake, UserId);
    [JsonIgnore] public string DisplayLabel => FirstNonEmpty(DisplayName, Name, UserName, Username) ?? "Unknown";
    [JsonIgnore] public string DisplayEmail => Email?.Trim() ?? string.Empty;
    [JsonIgnore] public string DisplayState => IsBanned ? "Banned" : "Active";

    private static string? FirstNonEmpty(params string?[] values) => Track.FirstNonEmpty(values);

    /// <summary>
    /// Ids decide when both sides have one, compared ordinally. Otherwise the first non-blank of
    /// UserName, Username and Email is compared ignoring case. Example: with an id on only one side
    /// and user names Ann and ann, the result is true.
    /// </summary>
    public bool SameAccount(UserAccount? other)
    {
        if (other is null) return false;
        var mine = PrimaryId;
        var theirs = other.PrimaryId;
        if (!string.IsNullOrWhiteSpace(mine) && !string.IsNullOrWhiteSpace(theirs))
            return string.Equals(mine, theirs, StringComparison.Ordinal);
        return string.Equals(FirstNonEmpty(UserName, Username, Email), FirstNonEmpty(other.UserName, other.Username, other.Email), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same id-first rule as the account overload, reading the profile's three id keys.
    /// The fallback also accepts a case-insensitive match on email alone when this account has one,
    /// so differing handles with the same email still match.
    /// </summary>
    public bool SameAccount(UserProfile? profile)
    {
        if (profile is null) return false;
        var mine = PrimaryId;
        var theirs = FirstNonEmpty(profile.IdUnderscore, profile.IdSnake, profile.UserId);
        if (!string.IsNullOrWhiteSpace(mine) && !string.IsNullOrWhiteSpace(theirs))
            return string.Equals(mine, theirs, StringComparison.Ordinal);
        return string.Equals(FirstNonEmpty(UserName, Username, Email), FirstNonEmpty(profile.UserName, profile.UserName, profile.Email), StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(Email) && string.Equals(FirstNonEmpty(Email), FirstNonEmpty(profile.Email), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Overwrites the identity, role and ban fields from the profile, trimming strings and turning
    /// blank ones into null. Fields with no profile counterpart, such as badges, bio, avatar,
    /// presence and CreatedAt, keep their values. The profile must not be null.
    /// </summary>
    public void AssignProfile(UserProfile profile)
    {
        IdUnderscore = FirstNonEmpty(profile.IdUnderscore);
        IdSnake = FirstNonEmpty(profile.IdSnake);
        UserId = FirstNonEmpty(profile.UserId);
        // The profile has one name and one handle, so each is written into both account spellings.
        DisplayName = FirstNonEmpty(profile.Name);
        Name = FirstNonEmpty(profile.Name);
        UserName = FirstNonEmpty(profile.UserName);
        Username = FirstNonEmpty(profile.UserName);
        Email = FirstNonEmpty(profile.Email);
        PhoneNumber = FirstNonEmpty(profile.PhoneNumber);
        IsAdmin = profile.IsAdmin;
        Role = FirstNonEmpty(profile.Role);
        // The lists are copied, so later changes to the profile's lists do not show up in this
        // account.
        Roles = profile.Roles is null ? null : new List<string>(profile.Roles);
        // Either ban flag on the profile marks the account banned.
        IsBanned = profile.IsBanned || profile.BannedSnake;
        BannedSnake = profile.BannedSnake;
        BanReason = FirstNonEmpty(profile.BanReason);
        Permissions = profile.Permissions is null ? null : new List<string>(profile.Permissions);
    }
}

public class HistoryItemDto
{
    [JsonPropertyName("_id")] public string? IdUnderscore { get; set; }
    [JsonPropertyName("trackId")] public string? TrackId { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("artist")] public string? Artist { get; set; }
    [JsonPropertyName("subtitle")] public string? Subtitle { get; set; }
    [JsonPropertyName("album")] public string? Album { get; set; }
    [JsonPropertyName("cover")] public string? Cover { get; set; }
    [JsonPropertyName("coverUrl")] public string? CoverUrl { get; set; }
    [JsonPropertyName("thumbnail")] public string? Thumbnail { get; set; }
    [JsonPropertyName("sourceLabel")] public string? SourceLabel { get; set; }
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("isSoundy")] public bool IsSoundy { get; set; }
    [JsonPropertyName("previewUrl")] public string? PreviewUrl { get; set; }
    [JsonPropertyName("preview_url")] public string? PreviewUrlSnake { get; set; }
    [JsonPropertyName("preview")] public string? Preview { get; set; }
    [JsonPropertyName("previewurl")] public string? PreviewUrlLegacy { get; set; }
    [JsonPropertyName("streamUrl")] public string? StreamUrl { get; set; }
    [JsonPropertyName("stream_url")] public string? StreamUrlSnake { get; set; }
    [JsonPropertyName("audioUrl")] public string? AudioUrl { get; set; }
    [JsonPropertyName("audio_url")] public string? AudioUrlSnake { get; set; }
    [JsonPropertyName("playbackUrl")] public string? PlaybackUrl { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("track_url")] public string? TrackUrlSnake { get; set; }
    [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("duration_ms")] public long? DurationMsSnake { get; set; }
    [JsonPropertyName("durationMs")] public long? DurationMs { get; set; }
    [JsonPropertyName("spotify")] public bool Spotify { get; set; }
    [JsonPropertyName("favoritedAt")] public DateTime? FavoritedAt { get; set; }
    [JsonPropertyName("playedAt")] public DateTime? PlayedAt { get; set; }
    [JsonPropertyName("createdAt")] public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Key for telling entries apart: the _id when present, otherwise title|artist|album with
    /// missing parts left empty, for example Song||LP when the artist is absent.
    /// </summary>
    [JsonIgnore]
    public string Key => !string.IsNullOrWhiteSpace(IdUnderscore)
        ? IdUnderscore!
        : (Title ?? "") + "|" + (Artist ?? "") + "|" + (Album ?? "");

    /// <summary>
    /// Favourite time wins over play time, then creation time; entries with none sort as oldest
    /// through DateTime.MinValue.
    /// </summary>
    [JsonIgnore]
    public DateTime EffectiveTimestamp => FavoritedAt ?? PlayedAt ?? CreatedAt ?? DateTime.MinValue;
}

// Alternate version from the video4k API
// Used to show same songs where the selected cover art isn't available
public class AlternateVersion
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("artist")] public string? Artist { get; set; }
    [JsonPropertyName("deezer_url")] public string? DeezerUrl { get; set; }
    [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("ffmpeg_url")] public string? FfmpegUrl { get; set; }
    [JsonPropertyName("cover_url")] public string? CoverUrl { get; set; }
    [JsonPropertyName("duration_ms")] public long? DurationMs { get; set; }
}

// Response from backend /api/4kmusic/alternates
public class AlternateVersionsResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("count")] public int Count { get; set; }
    /// <summary>
    /// Count is taken as sent and is not checked against the length of the list.
    /// </summary>
    [JsonPropertyName("alternates")] public List<AlternateVersion>? Alternates { get; set; }
}

public class SearchResponse
{
    [JsonPropertyName("results")] public List<Track>? Results { get; set; }
    [JsonPropertyName("continuation")] public SearchContinuation? Continuation { get; set; }
}

/// <summary>
/// Paging cursor returned with search results; its values are taken as sent.
/// </summary>
public class SearchContinuation
{
    [JsonPropertyName("next")] public string? Next { get; set; }
    [JsonPropertyName("offset")] public int Offset { get; set; }
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("hasMore")] public bool HasMore { get; set; }
}

// /api/stats response: { success, backendUptimeSec, restarts, apiStatus[] }
public class StatsResponse
{
    [JsonPropertyName("success")]          public bool                        Success         { get; set; }
    [JsonPropertyName("backendUptimeSec")] public double                      BackendUptimeSec { get; set; }
    [JsonPropertyName("restarts")]         public int                         Restarts         { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a response without apiStatus can be iterated without a null
    /// check; an explicit JSON null still replaces it.
    /// </summary>
    [JsonPropertyName("apiStatus")]        public List<ApiStatusEntry>        ApiStatus       { get; set; } = new();
}

// UptimeRobot-style: name + online flag for the OK/ERROR chip rail.
public class ApiStatusEntry
{
    [JsonPropertyName("name")]   public string? Name   { get; set; }
    [JsonPropertyName("ok")]     public bool   Ok      { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
}
