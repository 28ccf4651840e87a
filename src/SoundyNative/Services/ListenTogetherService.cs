/*
 * Wraps the listening-room HTTP endpoints in static calls that all go through one SendAsync, which
 * returns an (Ok, Error, Room) triple instead of throwing. The host calls CreateRoomAsync, then
 * calls PublishStateAsync repeatedly with the track, play state, position and queue. Guests call
 * JoinRoomAsync and GetRoomAsync to read that same state as a ListenRoomState. Code normalises
 * room codes before they enter any path, so a typed code and a server-issued one reach the same
 * URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using SoundyNative.Models;

namespace SoundyNative.Services;

/// <summary>
/// «Слушать вместе»: комната на бэкенде Soundy, которую ведущий обновляет, а гости опрашивают.
/// POST /api/listen/rooms, POST /api/listen/rooms/{code}/join, GET /api/listen/rooms/{code},
/// POST /api/listen/rooms/{code}/leave, PUT /api/listen/rooms/{code}/state. Ответ — { room } или { message }.
/// </summary>
public static class ListenTogetherService
{
    /// <summary>
    /// One participant as the server lists it; both fields default to empty, so a missing JSON
    /// property never leaves null.
    /// </summary>
    public sealed class Member
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("username")] public string Username { get; set; } = "";
    }

    public sealed class ListenTrackSnapshot
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("artist")] public string Artist { get; set; } = "";
        [JsonPropertyName("source")] public string Source { get; set; } = "";
        [JsonPropertyName("durationSeconds")] public double DurationSeconds { get; set; }

        /// <summary>
        /// Copies only the fields a guest needs to find and time the same track; the duration is
        /// sent as fractional seconds.
        /// </summary>
        public static ListenTrackSnapshot From(Track t) => new()
        {
            Id = t.Id, Title = t.Title, Artist = t.Artist, Source = t.Source, DurationSeconds = t.Duration.TotalSeconds,
        };
    }

    public sealed class ListenRoomState
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("hostId")] public string HostId { get; set; } = "";
        [JsonPropertyName("members")] public List<Member> Members { get; set; } = [];
        [JsonPropertyName("playing")] public bool Playing { get; set; }
        /// <summary>Позиция ведущего, секунды.</summary>
        [JsonPropertyName("position")] public double Position { get; set; }
        [JsonPropertyName("track")] public ListenTrackSnapshot? Track { get; set; }
        [JsonPropertyName("queue")] public List<ListenTrackSnapshot>? Queue { get; set; }
    }

    /// <summary>
    /// One shared client with a 10-second timeout serves every room call.
    /// </summary>
    private static readonly HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(10));

    private static async Task<(bool Ok, string? Error, ListenRoomState? Room)> SendAsync(HttpMethod method, string path, object? body = null)
    {
        try
        {
            // The document is read even for error statuses, because a failed response may still
            // carry a message; the using disposes it on every return path.
            var (ok, status, doc) = await BackendJson.SendAsync(_http, method, "/api/listen/rooms" + path, body);
            using var _ = doc;
            ListenRoomState? room = null;
            // The room is read only when "room" is a JSON object, so a null or missing room leaves
            // Room null even on success.
            if (doc != null && doc.RootElement.TryGetProperty("room", out var r) && r.ValueKind == JsonValueKind.Object)
                room = r.Deserialize<ListenRoomState>();
            if (ok) return (true, null, room);
            var message = doc != null && doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
            // The server's message wins; without one, a 404 becomes the room-not-found text and
            // any other failure becomes the generic unavailable text.
            return (false, message ?? (status == System.Net.HttpStatusCode.NotFound
                ? "Комната не найдена или уже закрыта." : "Сервер комнаты недоступен."), null);
        }
        catch (Exception ex)
        {
            App.AppLog("ListenTogether: " + ex.Message);
            // Exceptions, timeouts included, are logged and turned into a connection-error result,
            // so callers only need to check Ok.
            return (false, "Нет связи с сервером Soundy.", null);
        }
    }

    /// <summary>
    /// Trims, upper-cases and URL-escapes the code, so " ab12 " becomes "/AB12"; a null code yields
    /// just "/".
    /// </summary>
    private static string Code(string code) => "/" + Uri.EscapeDataString((code ?? "").Trim().ToUpperInvariant());

    public static Task<(bool Ok, string? Error, ListenRoomState? Room)> CreateRoomAsync() => SendAsync(HttpMethod.Post, "");

    public static Task<(bool Ok, string? Error, ListenRoomState? Room)> JoinRoomAsync(string code) => SendAsync(HttpMethod.Post, Code(code) + "/join");

    public static Task<(bool Ok, string? Error, ListenRoomState? Room)> GetRoomAsync(string code) => SendAsync(HttpMethod.Get, Code(code));

    /// <summary>
    /// The result triple is dropped, so the caller learns neither success nor the error message.
    /// </summary>
    public static Task LeaveRoomAsync(string code) => SendAsync(HttpMethod.Post, Code(code) + "/leave");

    /// <summary>Ведущий публикует трек, паузу, позицию и ближайшую очередь.</summary>
    public static async Task<bool> PublishStateAsync(string code, Track? track, bool playing, double positionSeconds, List<Track> queue)
        => (await SendAsync(HttpMethod.Put, Code(code) + "/state", new
        {
            track = track == null ? null : ListenTrackSnapshot.From(track),
            playing,
            position = positionSeconds,
            queue = (queue ?? new List<Track>()).Select(ListenTrackSnapshot.From).ToList(),
        })).Ok;
}
