/*
 * Searches SoundCloud and Internet Archive through the Soundy backend and resolves playable
 * SoundCloud links. BackendJson.SendAsync builds each request from MusicApiService.BaseUrl and the
 * session token. GetAsync turns any failure into null, and Tracks accepts either a bare array or
 * an object with a tracks array, mapping each element through MusicApiService.TrackFromWire and
 * dropping nulls. The two services then fill Source only on tracks that came back without one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SoundyNative.Models;

namespace SoundyNative.Services;

/// <summary>
/// Поиск SoundCloud через бэкенд Soundy: GET /api/soundcloud/search, /api/soundcloud/resolve.
/// Треки приходят в формате ленты (TrackFromWire).
/// </summary>
public static class SoundCloudParserService
{
    /// <summary>
    /// Each service keeps its own client; requests here give up after 12 seconds.
    /// </summary>
    private static readonly HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(12));

    public static Task<List<Track>> SearchAsync(string query) => SearchAsync(query, CancellationToken.None);

    private static async Task<List<Track>> SearchAsync(string query, CancellationToken ct)
    {
        // A null query is sent as an empty q parameter; the query is URL-escaped.
        var tracks = await BackendJson.GetTracksAsync(_http, "/api/soundcloud/search?q=" + Uri.EscapeDataString(query ?? ""), ct);
        // Tracks that already carry a source keep it; only empty ones are marked as SoundCloud.
        foreach (var t in tracks.Where(t => string.IsNullOrEmpty(t.Source))) t.Source = MusicSource.SoundCloud;
        return tracks;
    }

    /// <summary>Прямая ссылка на аудио (или .m3u8) трека SoundCloud по его id.</summary>
    public static async Task<string?> ResolveDirectAudioUrlAsync(string id, CancellationToken ct)
    {
        var doc = await BackendJson.GetAsync(_http, "/api/soundcloud/resolve?id=" + Uri.EscapeDataString(id ?? ""), ct);
        // A failed request or a body without a url property gives null.
        return doc?.RootElement.TryGetProperty("url", out var url) == true ? url.GetString() : null;
    }

    /// <summary>
    /// Ищет на SoundCloud трек чужого источника и возвращает его ссылку. <paramref name="toleranceSeconds"/> &gt; 0 —
    /// длительность должна совпадать с <paramref name="durationSeconds"/> с такой точностью; 0 — не сверять.
    /// </summary>
    public static async Task<string?> ResolveExternalTrackAudioAsync(string title, string artist, int durationSeconds, int toleranceSeconds, CancellationToken ct)
    {
        // The query is "artist title" trimmed, so an empty artist searches by title alone.
        var found = await SearchAsync((artist + " " + title).Trim(), ct);
        // The first result wins if its title contains the requested title and its length fits.
        // Example: duration 200 and tolerance 3 accept 202 seconds but not 204; a tolerance or
        // duration of 0 skips the check. An empty title is contained in every title, so the first
        // result always passes that test.
        var match = found.FirstOrDefault(t =>
            (t.Title ?? "").Contains((title ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            && (toleranceSeconds <= 0 || durationSeconds <= 0
                || Math.Abs(t.Duration.TotalSeconds - durationSeconds) <= toleranceSeconds));
        // No match, or a match with a blank AudioUrl, gives null.
        return string.IsNullOrWhiteSpace(match?.AudioUrl) ? null : match!.AudioUrl;
    }
}

/// <summary>FLAC из Internet Archive через бэкенд Soundy: GET /api/archive/search.</summary>
public static class InternetArchiveService
{
    private static readonly HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(10));

    public static async Task<List<Track>> SearchAsync(string query)
    {
        var tracks = await BackendJson.GetTracksAsync(_http, "/api/archive/search?q=" + Uri.EscapeDataString(query ?? ""), CancellationToken.None);
        foreach (var t in tracks.Where(t => string.IsNullOrEmpty(t.Source))) t.Source = MusicSource.InternetArchive;
        return tracks;
    }
}

internal static class BackendJson
{
    /// <summary>Запрос к бэкенду Soundy с токеном сессии: успех ответа, его код и JSON (null — пустой ответ).</summary>
    public static async Task<(bool Ok, System.Net.HttpStatusCode Status, JsonDocument? Body)> SendAsync(
        HttpClient http, HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        // The path is appended after trimming the base's trailing slash, so paths must start with
        // "/".
        using var req = new HttpRequestMessage(method, MusicApiService.BaseUrl.TrimEnd('/') + path);
        // The token header is sent only when a session token exists.
        if (!string.IsNullOrEmpty(AuthService.Token)) req.Headers.Add("X-Soundy-Token", AuthService.Token);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        using var resp = await http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        // The body is parsed whatever the status, so error JSON reaches the caller, and a blank
        // body gives null. Text that is not valid JSON throws. The caller owns and must dispose
        // the returned document.
        return (resp.IsSuccessStatusCode, resp.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text));
    }

    public static async Task<JsonDocument?> GetAsync(HttpClient http, string path, CancellationToken ct)
    {
        try
        {
            var (ok, _, doc) = await SendAsync(http, HttpMethod.Get, path, ct: ct);
            if (ok) return doc;
            // A non-success response's document is disposed here, since only null reaches the
            // caller.
            doc?.Dispose();
        }
        catch { }
        return null;
    }

    /// <summary>Список треков: массив или объект с полем tracks.</summary>
    public static async Task<List<Track>> GetTracksAsync(HttpClient http, string path, CancellationToken ct)
    {
        using var doc = await GetAsync(http, path, ct);
        return doc == null ? new() : Tracks(doc.RootElement);
    }

    public static List<Track> Tracks(JsonElement e)
    {
        // An object without a tracks property stays an object and so yields an empty list, as does
        // any other non-array value.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("tracks", out var inner)) e = inner;
        return e.ValueKind != JsonValueKind.Array ? new()
            : e.EnumerateArray().Select(MusicApiService.TrackFromWire).Where(t => t != null).Select(t => t!).ToList();
    }
}
