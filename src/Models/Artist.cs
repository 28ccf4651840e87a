using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Windows.UI;

namespace SoundyNative.Models;

// Avatar + banner blob returned by /api/media/artist. Backend tries the
// stored avatarUrl first and falls back to fresh Wikipedia / Last.fm
// lookups so the card has SOMETHING to show even when the DB row is empty.
public class ArtistMediaResponse
{
    [JsonPropertyName("artist")]  public string? Artist  { get; set; }
    [JsonPropertyName("avatar")]  public string? Avatar  { get; set; }
    [JsonPropertyName("banner")]  public string? Banner  { get; set; }
}

// Top-tracks entry from /api/search/artist-tracks?tab=tracks. The shape
// is the Track view model shared with the rest of the app (Cover field,
// PreviewUrl, SourceLabel etc.) so the artist card's list view can
// reuse the same add/play/favourite code paths as the search page.
public class ArtistTrack : Track
{
    // Mirror of ArtistTracksResponse from /api/search/artist-tracks. We
    // also use it for player chips when streaming artist avatar videos —
    // we ignore the extra fields there, but Video4Kit lives here too so
    // both code paths share a single deserialiser-friendly shape.
    [JsonPropertyName("videoUrl")]   public string? VideoUrl   { get; set; }
    /// <summary>
    /// The snake_case manifest key binds here. When it holds any non-blank text, BestVideoUrl
    /// returns it ahead of every other field.
    /// </summary>
    [JsonPropertyName("video_manifest_url")] public string? VideoFallback { get; set; }
    [JsonPropertyName("video4kUrl")] public string? Video4KitUrl { get; set; }
    /// <summary>
    /// The two spellings of the 4K field bind to separate properties, so a payload may fill either
    /// one or both.
    /// </summary>
    [JsonPropertyName("video4Kit")]  public string? Video4KitAlt { get; set; }

    /// <summary>
    /// Order is VideoFallback if non-blank, then the first non-null of VideoUrl, Video4KitAlt and
    /// Video4KitUrl. The result is null when all four are null.
    /// </summary>
    [JsonIgnore]
    public string? BestVideoUrl =>
        !string.IsNullOrWhiteSpace(VideoFallback) ? VideoFallback : (VideoUrl ?? Video4KitAlt ?? Video4KitUrl);
}

public class ArtistTracksResponse
{
    [JsonPropertyName("query")]    public string?                Query    { get; set; }
    [JsonPropertyName("artist")]   public string?                Artist   { get; set; }
    /// <summary>
    /// Every block is nullable, so a response without profile, releases, media, stats or tracks
    /// still deserialises. Callers must null-check each one.
    /// </summary>
    [JsonPropertyName("profile")]  public JsonArtistProfile?     Profile  { get; set; }
    [JsonPropertyName("releases")] public List<JsonArtistRelease>? Releases { get; set; }
    [JsonPropertyName("media")]    public JsonArtistMedia?       Media    { get; set; }
    // Preview/streaming metrics block. Distinct from the canonical Deezer
    // identity in `profile` — backends fall back to Last.fm popularity /
    // YouTube when Deezer has no fan data.
    [JsonPropertyName("stats")]    public JsonArtistStats?       Stats    { get; set; }
    [JsonPropertyName("similarArtists")] public List<JsonSimilarArtist>? SimilarArtists { get; set; }
    [JsonPropertyName("tracks")]   public List<ArtistTrack>?     Tracks   { get; set; }
}

// JSON shape for similar artists: { name, image?, url?, listeners? }.
// Different keys from the album-suggestions block — that one comes back from
// /suggestions/artists with title/cover/artist.
public class JsonSimilarArtist
{
    [JsonPropertyName("name")]      public string? Name      { get; set; }
    [JsonPropertyName("image")]     public string? Image     { get; set; }
    [JsonPropertyName("url")]       public string? Url       { get; set; }
    /// <summary>
    /// The listener count stays as text and is not parsed here.
    /// </summary>
    [JsonPropertyName("listeners")] public string? Listeners { get; set; }
}

// Artist profile: { name, avatarUrl, bannerUrl, totalReleases, fans, appearances? }.
public class JsonArtistProfile
{
    [JsonPropertyName("name")]          public string? Name          { get; set; }
    [JsonPropertyName("avatarUrl")]     public string? AvatarUrl     { get; set; }
    [JsonPropertyName("bannerUrl")]     public string? BannerUrl     { get; set; }
    /// <summary>
    /// Nullable numbers keep an absent field distinct from a real zero.
    /// </summary>
    [JsonPropertyName("totalReleases")] public int?    TotalReleases { get; set; }
    [JsonPropertyName("fans")]          public long?   Fans          { get; set; }
    [JsonPropertyName("appearances")]   public int?    Appearances   { get; set; }
}

// Stats from /tracks → map to the stripped artist view (tabs/listens/online).
public class JsonArtistStats
{
    [JsonPropertyName("totalListens")]  public long?   TotalListens { get; set; }
    [JsonPropertyName("secondary")]     public string? Secondary    { get; set; }
}

public class JsonArtistRelease
{
    [JsonPropertyName("id")]              public string? Id              { get; set; }
    [JsonPropertyName("title")]           public string? Title           { get; set; }
    [JsonPropertyName("releaseDate")]     public string? ReleaseDate     { get; set; }
    [JsonPropertyName("coverUrl")]        public string? CoverUrl        { get; set; }
    [JsonPropertyName("type")]            public string? Type            { get; set; }             // album | single
    [JsonPropertyName("trackCount")]      public int?    TrackCount      { get; set; }
    [JsonPropertyName("isExplicit")]      public bool?   IsExplicit      { get; set; }
    [JsonPropertyName("label")]           public string? Label           { get; set; }
    [JsonPropertyName("accentColorHex")]  public string? AccentColorHex  { get; set; }

    /// <summary>
    /// The serializer ignores this, so it is never filled from the response and must be set in
    /// code.
    /// </summary>
    [JsonIgnore] public string? Title2  { get; set; }
}

public class JsonArtistMedia
{
    [JsonPropertyName("videos")]    public List<JsonArtistVideo>?        Videos      { get; set; }
}

public class JsonArtistVideo
{
    [JsonPropertyName("url")]        public string? Url        { get; set; }
    /// <summary>
    /// In BestUrl, video4Kit wins over video4kUrl. Url is the last resort and is returned as is,
    /// even when null.
    /// </summary>
    [JsonPropertyName("video4kUrl")] public string? Video4KitUrl { get; set; }
    [JsonPropertyName("video4Kit")]  public string? Video4KitAlt { get; set; }

    // Prefer the 4kit source when the metadata service has one cached —
    // it's the higher-fidelity rendition. Falls back to the plain `url`
    // when 4kit isn't available so neither pathway can produce a blank tile.
    [JsonIgnore]
    public string? BestUrl =>
        !string.IsNullOrWhiteSpace(Video4KitAlt) ? Video4KitAlt :
        !string.IsNullOrWhiteSpace(Video4KitUrl) ? Video4KitUrl :
        Url;
}
