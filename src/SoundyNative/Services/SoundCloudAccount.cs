/*
 * Links a SoundCloud account to the signed-in backend account and imports its likes and playlists
 * into the library view model. Linking runs in order: StartLinkAsync gets a sign-in URL from the
 * backend and opens it in the browser. WaitForLinkAsync then polls GetStatusAsync until the
 * account shows as linked or time runs out. ImportAsync pulls the data after that. Every request
 * goes through SendAsync, which turns exceptions into a failed result, and each caller disposes
 * the returned JSON document.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace SoundyNative.Services;

/// <summary>
/// Свой аккаунт SoundCloud, привязанный к аккаунту Soundy на бэкенде: /api/soundcloud/account (статус, отвязка),
/// /api/soundcloud/link (ссылка на вход в браузере), /api/soundcloud/import (лайки и плейлисты в Медиатеку).
/// </summary>
public static class SoundCloudAccount
{
    public sealed class Status
    {
        public bool Linked { get; set; }
        public string Username { get; set; } = "";
    }

    /// <summary>
    /// Shared by all account calls, each limited to 60 seconds.
    /// </summary>
    private static readonly HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(60));
    /// <summary>
    /// Internal and assignable, so the polling pace and total wait can be changed; with the
    /// defaults the loop checks about every 2 seconds for 3 minutes, at most about 90 status
    /// requests.
    /// </summary>
    internal static TimeSpan LinkPollInterval = TimeSpan.FromSeconds(2);
    internal static TimeSpan LinkTimeout = TimeSpan.FromMinutes(3);

    private static async Task<(bool Ok, JsonDocument? Body)> SendAsync(HttpMethod method, string path)
    {
        try
        {
            var (ok, _, body) = await BackendJson.SendAsync(_http, method, "/api/soundcloud" + path);
            return (ok, body);
        }
        catch (Exception ex)
        {
            App.AppLog("SoundCloud account: " + ex.Message);
            return (false, null);
        }
    }

    /// <summary>
    /// Returns the property only when it is a JSON string; a null document, a missing property or
    /// any other value kind gives "" rather than null.
    /// </summary>
    private static string Str(JsonDocument? doc, string name)
        => doc?.RootElement.TryGetProperty(name, out var v) == true && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    public static async Task<Status> GetStatusAsync()
    {
        var (ok, body) = await SendAsync(HttpMethod.Get, "/account");
        using (body)
            return new Status
            {
                Linked = ok && body?.RootElement.TryGetProperty("linked", out var l) == true && l.ValueKind == JsonValueKind.True,
                Username = Str(body, "username"),
            };
    }

    /// <summary>Открывает в браузере вход SoundCloud, который выдал бэкенд.</summary>
    public static async Task<(bool started, string? err)> StartLinkAsync()
    {
        var (ok, body) = await SendAsync(HttpMethod.Post, "/link");
        using (body)
        {
            var url = Str(body, "url");
            // A response without an absolute URL is a failure even when the request succeeded; the
            // server's message is preferred over the default text.
            if (!ok || !Uri.TryCreate(url, UriKind.Absolute, out _))
                return (false, Str(body, "message") is { Length: > 0 } m ? m : "Сервер не выдал ссылку для входа soundcloud");
            // UseShellExecute hands the URL to the system's default handler, normally the browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { return (false, ex.Message); }
            return (true, null);
        }
    }

    /// <summary>Ждёт, пока вход в браузере завершится; null — не дождались.</summary>
    public static async Task<Status?> WaitForLinkAsync()
    {
        var deadline = DateTime.UtcNow + LinkTimeout;
        while (DateTime.UtcNow < deadline)
        {
            var status = await GetStatusAsync();
            // The deadline is checked only between passes, so a slow status request can run past
            // the timeout by up to one request.
            if (status.Linked) return status;
            await Task.Delay(LinkPollInterval);
        }
        return null;
    }

    public static async Task UnlinkAsync() => (await SendAsync(HttpMethod.Delete, "/account")).Body?.Dispose();

    /// <summary>Забирает лайки и плейлисты SoundCloud в Медиатеку: лайки — в любимые, плейлисты — в свои плейлисты.</summary>
    public static async Task<(int Liked, int Playlists, string? Error)> ImportAsync()
    {
        var vm = ViewModels.MainViewModel.Instance;
        if (vm == null) return (0, 0, "Медиатека ещё не готова");
        var (ok, body) = await SendAsync(HttpMethod.Post, "/import");
        using (body)
        {
            if (!ok || body == null)
                return (0, 0, Str(body, "message") is { Length: > 0 } m ? m : "Не удалось забрать лайки и плейлисты из soundcloud");

            var root = body.RootElement;
            int liked = 0, playlists = 0;
            if (root.TryGetProperty("likes", out var likes))
                foreach (var track in BackendJson.Tracks(likes).Where(t => !vm.LikedTracks.Any(l => l.Matches(t))))
                {
                    vm.ToggleLike(track);
                    liked++;
                }
            if (root.TryGetProperty("playlists", out var lists) && lists.ValueKind == JsonValueKind.Array)
                foreach (var item in lists.EnumerateArray())
                {
                    var title = item.TryGetProperty("title", out var t) ? t.GetString() : null;
                    // A blank or missing title falls back to "SoundCloud".
                    var playlist = vm.CreatePlaylistPersisted(string.IsNullOrWhiteSpace(title) ? "SoundCloud" : title!);
                    foreach (var track in BackendJson.Tracks(item)) vm.AddTrackToPlaylist(playlist, track);
                    playlists++;
                }
            // The counts are tracks newly liked and playlists created here, not the totals the
            // backend sent.
            return (liked, playlists, null);
        }
    }
}
