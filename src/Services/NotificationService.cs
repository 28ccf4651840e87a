/*
 * Keeps an in-memory cache of server notifications, a persisted read mark, and the authenticated
 * calls that create, edit, pin and delete notifications and their comments. Initialize loads the
 * read mark from a text file, starts one fetch and schedules a 25-second dispatcher timer that
 * repeats RefreshAsync. RefreshAsync replaces the whole cache from the server, raises
 * NotificationsUpdated, then raises NewNotificationReceived once per item it judges new. An item
 * is unread when its Timestamp is greater than the stored mark, which MarkAllAsRead advances and
 * writes back. The write methods check input locally, return every failure as a (false, message)
 * result instead of throwing, and on success resync through RefreshAsync, except
 * DeleteNotificationAsync, which edits the cache directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace SoundyNative.Services;

/// <summary>
/// Fetches and manages server notifications.
/// </summary>
public static class NotificationService
{
    /// <summary>
    /// One shared client with a 10-second timeout; a timeout or network failure surfaces as an
    /// exception, which RefreshAsync swallows and the write methods return as ErrorMessage.
    /// </summary>
    private static readonly HttpClient _http =
        SoundyNative.Services.NetworkService.CreateHttpClient(TimeSpan.FromSeconds(10));

    /// <summary>
    /// The list object doubles as the lock guarding the cache, and readers only ever get copies or
    /// counts from it, never the list itself.
    /// </summary>
    private static readonly List<Models.NotificationItem> _notifications = new();
    private static DispatcherQueueTimer? _pollTimer;
    /// <summary>
    /// Read mark in the same units as NotificationItem.Timestamp; it stays 0 until LoadSeen finds a
    /// stored value, so with no saved file every item counts as unread.
    /// </summary>
    private static long _lastSeenTimestamp = 0;
    /// <summary>
    /// False until the first successful RefreshAsync, so the backlog returned by that first fetch
    /// is never announced through NewNotificationReceived.
    /// </summary>
    private static bool _hasCompletedInitialLoad = false;
    private static readonly string _seenFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Soundy", "seen_notif.txt");

    /// <summary>Fired when the list changes.</summary>
    public static event Action? NotificationsUpdated;
    
    /// <summary>Fired when a NEW notification is detected after the initial load. Passes the notification item.</summary>
    public static event Action<Models.NotificationItem>? NewNotificationReceived;

    public static IReadOnlyList<Models.NotificationItem> Notifications
    {
        get
        {
            // Returns a copy, so callers can enumerate it while a poll clears and refills the
            // cache.
            lock (_notifications)
                return _notifications.ToList();
        }
    }

    public static int UnreadCount
    {
        get
        {
            // With a mark of 100 and timestamps 90, 120 and 150, this yields 2.
            lock (_notifications)
                return _notifications.Count(n => n.Timestamp > _lastSeenTimestamp);
        }
    }

    public static bool HasUnread => UnreadCount > 0;

    public static bool IsUnread(Models.NotificationItem item)
    {
        lock (_notifications)
        {
            return item.Timestamp > _lastSeenTimestamp;
        }
    }

    /// <summary>
    /// LoadSeen runs before the first fetch so the initial unread count already uses the saved
    /// mark.
    /// </summary>
    public static void Initialize(DispatcherQueue dispatcher)
    {
        LoadSeen();
        // Initial fetch (fire-and-forget)
        _ = RefreshAsync();

        // Poll every 25 s
        dispatcher.TryEnqueue(() =>
        {
            // The timer is created on the dispatcher's thread; a repeated Initialize stops the
            // previous timer before replacing it, so only one keeps polling.
            _pollTimer?.Stop();
            _pollTimer = dispatcher.CreateTimer();
            _pollTimer.Interval = TimeSpan.FromSeconds(25);
            // RefreshAsync catches its own exceptions, so a failed poll never breaks the timer and
            // the next tick simply tries again.
            _pollTimer.Tick += async (_, _) => await RefreshAsync();
            _pollTimer.Start();
        });
    }

    private static void LoadSeen()
    {
        try
        {
            // A missing, unreadable or non-numeric file leaves the mark unchanged; every error
            // here is ignored.
            if (File.Exists(_seenFile) &&
                long.TryParse(File.ReadAllText(_seenFile).Trim(), out long ts))
                _lastSeenTimestamp = ts;
        }
        catch { }
    }

    private static void SaveSeen()
    {
        try
        {
            var dir = Path.GetDirectoryName(_seenFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Stored as plain decimal text, the format LoadSeen parses back; a failed write keeps
            // the new mark in memory for this session only.
            File.WriteAllText(_seenFile, _lastSeenTimestamp.ToString());
        }
        catch { }
    }

    public static void MarkAllAsRead()
    {
        lock (_notifications)
        {
            if (_notifications.Count > 0)
            {
                // Math.Max keeps the mark from moving backwards: with a mark of 200 and newest
                // item at 150, it stays 200. An empty cache saves nothing.
                _lastSeenTimestamp = Math.Max(_lastSeenTimestamp, _notifications.Max(n => n.Timestamp));
                SaveSeen();
            }
        }
        // Raised even when nothing changed, and only after the lock is released.
        NotificationsUpdated?.Invoke();
    }

    public static async Task RefreshAsync()
    {
        try
        {
            var endpoint = MusicApiService.BaseUrl + "/api/notifications";
            using var req = new HttpRequestMessage(HttpMethod.Get, endpoint);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            // The token is sent only when signed in; otherwise the list is requested without it.
            if (AuthService.IsSignedIn && !string.IsNullOrEmpty(AuthService.Token)) {
                req.Headers.Add("X-Soundy-Token", AuthService.Token);
            }
            using var resp = await _http.SendAsync(req);
            // A failed status keeps the current cache and raises no event.
            if (!resp.IsSuccessStatusCode) 
                return;

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // A body without a "notifications" array is ignored the same way, leaving the cache as
            // it was.
            if (!doc.RootElement.TryGetProperty("notifications", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
            {
                return;
            }
            var items = JsonSerializer.Deserialize<List<Models.NotificationItem>>(arr.GetRawText())
                        ?? new List<Models.NotificationItem>();

            var newlyArrived = new List<Models.NotificationItem>();

            lock (_notifications)
            {
                // Filter out notifications that are already in our cached list to find newly arrived ones
                var existingIds = new HashSet<string>(_notifications.Select(n => n.Id));
                // An item is new only if its Id was not cached before and it is past the read
                // mark: cached {a, b}, mark 100, server sends a, b, c at 120, d at 90, and only c
                // is announced.
                if (_hasCompletedInitialLoad)
                {
                    foreach (var item in items)
                    {
                        if (!existingIds.Contains(item.Id) && item.Timestamp > _lastSeenTimestamp)
                        {
                            newlyArrived.Add(item);
                        }
                    }
                }
                
                // The cache is replaced wholesale, so items the server no longer returns
                // disappear; pinned items come first, then newest first.
                _notifications.Clear();
                _notifications.AddRange(items
                    .OrderByDescending(n => n.Pinned)
                    .ThenByDescending(n => n.Timestamp));
                    
                _hasCompletedInitialLoad = true;
            }

            // Subscribers see the refreshed list before the per-item events fire, and both fire
            // outside the lock.
            NotificationsUpdated?.Invoke();
            
            // Notify listeners that new notifications arrived
            foreach (var newItem in newlyArrived)
            {
                NewNotificationReceived?.Invoke(newItem);
            }
        }
        catch { }
    }

    public static async Task<(bool Success, string? ErrorMessage)> BroadcastNotificationAsync(string title, string text, bool pinned = false)
    {
        try
        {
            // Input is checked before sign-in, so a blank title is reported even when signed out.
            if (string.IsNullOrWhiteSpace(title)) return (false, "Введите заголовок объявления");
            if (string.IsNullOrWhiteSpace(text)) return (false, "Введите текст объявления");

            if (!AuthService.IsSignedIn || string.IsNullOrEmpty(AuthService.Token))
            {
                return (false, "Требуется авторизация");
            }

            var endpoint = MusicApiService.BaseUrl + "/api/notifications/broadcast";
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            req.Headers.Add("X-Soundy-Token", AuthService.Token);
            
            // Title and text are trimmed before sending.
            var payload = new { title = title.Trim(), text = text.Trim(), pinned = pinned };
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req);
            var content = await resp.Content.ReadAsStringAsync();

            if (resp.IsSuccessStatusCode)
            {
                // After the initial load, this refresh can announce the just-broadcast item
                // through NewNotificationReceived if its timestamp is past the read mark.
                await RefreshAsync();
                return (true, null);
            }
            else
            {
                // A server "message" field is preferred; a non-JSON body, or one whose root is not
                // an object, falls through to the generic status text.
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(content);
                    if (doc.RootElement.TryGetProperty("message", out var msgNode))
                    {
                        return (false, msgNode.GetString());
                    }
                }
                catch { /* not a JSON message */ }
                return (false, $"Ошибка сервера ({resp.StatusCode})");
            }
        }
        catch (Exception ex)
        {
            // Network errors and timeouts end here, returned as the exception's message instead of
            // thrown.
            return (false, ex.Message);
        }
    }

    public static async Task<(bool Success, string? ErrorMessage)> EditNotificationAsync(string id, string title, string text, bool? pinned = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(id)) return (false, "ID не указан");
            if (string.IsNullOrWhiteSpace(title)) return (false, "Заголовок не может быть пустым");
            if (string.IsNullOrWhiteSpace(text)) return (false, "Текст не может быть пустым");

            if (!AuthService.IsSignedIn || string.IsNullOrEmpty(AuthService.Token))
            {
                return (false, "Требуется авторизация");
            }

            // The id is escaped so it stays a single path segment.
            var endpoint = MusicApiService.BaseUrl + "/api/notifications/" + Uri.EscapeDataString(id);
            using var req = new HttpRequestMessage(HttpMethod.Put, endpoint);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            req.Headers.Add("X-Soundy-Token", AuthService.Token);

            object payload;
            // With no pinned value, the field is left out of the body entirely rather than sent as
            // null.
            if (pinned.HasValue)
            {
                payload = new { title = title.Trim(), text = text.Trim(), pinned = pinned.Value };
            }
            else
            {
                payload = new { title = title.Trim(), text = text.Trim() };
            }

            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req);
            var content = await resp.Content.ReadAsStringAsync();

            if (resp.IsSuccessStatusCode)
            {
                await RefreshAsync();
                return (true, null);
            }
            else
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(content);
                    if (doc.RootElement.TryGetProperty("message", out var msgNode))
                    {
                        return (false, msgNode.GetString());
                    }
                }
                catch { }
                return (false, $"Ошибка сервера ({resp.StatusCode})");
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public static async Task<(bool Success, string? ErrorMessage)> DeleteNotificationAsync(string id)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(id)) return (false, "ID не указан");

            if (!AuthService.IsSignedIn || string.IsNullOrEmpty(AuthService.Token))
            {
                return (false, "Требуется авторизация");
            }

            var endpoint = MusicApiService.BaseUrl + "/api/notifications/" + Uri.EscapeDataString(id);
            using var req = new HttpRequestMessage(HttpMethod.Delete, endpoint);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            req.Headers.Add("X-Soundy-Token", AuthService.Token);

            using var resp = await _http.SendAsync(req);
            var content = await resp.Content.ReadAsStringAsync();

            if (resp.IsSuccessStatusCode)
            {
                // Only the cached copy with that id is removed; no refetch is made.
                lock (_notifications)
                {
                    _notifications.RemoveAll(n => n.Id == id);
                }
                NotificationsUpdated?.Invoke();
                return (true, null);
            }
            else
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(content);
                    if (doc.RootElement.TryGetProperty("message", out var msgNode))
                    {
                        return (false, msgNode.GetString());
                    }
                }
                catch { }
                return (false, $"Ошибка сервера ({resp.StatusCode})");
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public static async Task<(bool Success, string? ErrorMessage)> TogglePinAsync(string id, bool pinned)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(id)) return (false, "ID не указан");

            if (!AuthService.IsSignedIn || string.IsNullOrEmpty(AuthService.Token))
            {
                return (false, "Требуется авторизация");
            }

            var endpoint = MusicApiService.BaseUrl + "/api/notifications/" + Uri.EscapeDataString(id) + "/pin";
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            req.Headers.Add("X-Soundy-Token", AuthService.Token);

            var payload = new { pinned = pinned };
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req);
            // The response body is not read here, so any server message is replaced by one fixed
            // failure text.
            if (resp.IsSuccessStatusCode)
            {
                await RefreshAsync();
                return (true, null);
            }
            else
            {
                return (false, "Не удалось изменить закрепление");
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public static async Task<(bool Success, string? ErrorMessage, Models.NotificationComment? Comment)> AddCommentAsync(string notifId, string text)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(notifId)) return (false, "ID новости не указан", null);
            if (string.IsNullOrWhiteSpace(text)) return (false, "Текст комментария пуст", null);

            if (!AuthService.IsSignedIn || string.IsNullOrEmpty(AuthService.Token))
            {
                return (false, "Требуется авторизация для отправки комментариев", null);
            }

            var endpoint = MusicApiService.BaseUrl + "/api/notifications/" + Uri.EscapeDataString(notifId) + "/comments";
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            req.Headers.Add("X-Soundy-Token", AuthService.Token);

            var payload = new { text = text.Trim() };
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req);
            var respBody = await resp.Content.ReadAsStringAsync();

            if (resp.IsSuccessStatusCode)
            {
                using var doc = System.Text.Json.JsonDocument.Parse(respBody);
                Models.NotificationComment? comment = null;
                // A success body without a "comment" property still returns success, with a null
                // Comment.
                if (doc.RootElement.TryGetProperty("comment", out var commentNode))
                {
                    comment = System.Text.Json.JsonSerializer.Deserialize<Models.NotificationComment>(commentNode.GetRawText());
                }
                // Refreshes after the comment is parsed so the cached notification picks up the
                // new comment.
                await RefreshAsync();
                return (true, null, comment);
            }
            else
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(respBody);
                    if (doc.RootElement.TryGetProperty("message", out var msgNode))
                    {
                        return (false, msgNode.GetString(), null);
                    }
                }
                catch { }
                return (false, $"Ошибка сервера ({resp.StatusCode})", null);
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message, null);
        }
    }

    public static async Task<(bool Success, string? ErrorMessage)> DeleteCommentAsync(string notifId, string commentId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(notifId) || string.IsNullOrWhiteSpace(commentId)) 
                return (false, "Параметры не указаны");

            if (!AuthService.IsSignedIn || string.IsNullOrEmpty(AuthService.Token))
            {
                return (false, "Требуется авторизация");
            }

            // Both ids are escaped separately so each stays its own path segment.
            var endpoint = $"{MusicApiService.BaseUrl}/api/notifications/{Uri.EscapeDataString(notifId)}/comments/{Uri.EscapeDataString(commentId)}";
            using var req = new HttpRequestMessage(HttpMethod.Delete, endpoint);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            req.Headers.Add("X-Soundy-Token", AuthService.Token);

            using var resp = await _http.SendAsync(req);
            var content = await resp.Content.ReadAsStringAsync();

            if (resp.IsSuccessStatusCode)
            {
                await RefreshAsync(); // Update local list
                return (true, null);
            }
            else
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(content);
                    if (doc.RootElement.TryGetProperty("message", out var msgNode))
                    {
                        return (false, msgNode.GetString());
                    }
                }
                catch { }
                return (false, $"Ошибка сервера ({resp.StatusCode})");
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
