/*
 * Keeps a client-side copy of the global chat, the conversation list and per-peer direct-message
 * histories, and exchanges them with the Soundy backend over HTTP with JSON bodies. Callers read
 * snapshots through the properties and GetCachedDmMessages, and subscribe to the three events to
 * learn when a fetch or send has changed a store. Initialize must run once with the UI dispatcher
 * to start polling. SetDrawerOpen and SetActiveDmPeer then decide what each poll fetches. Every
 * fetch and send turns network, HTTP and parse failures into a cached result or an error tuple
 * instead of throwing.
 */
using Microsoft.UI.Dispatching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SoundyNative.Models;

namespace SoundyNative.Services;

public static class ChatService
{
    /// <summary>
    /// One shared client with a 10-second timeout serves every request here; a timeout surfaces as
    /// an exception that each method catches.
    /// </summary>
    private static readonly HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(10));
    private static readonly List<ChatMessage> _globalMessages = new();
    private static readonly List<ChatConversation> _conversations = new();
    /// <summary>
    /// Peer ids that differ only in letter case share one cache entry, so "Abc" and "abc" read and
    /// write the same history.
    /// </summary>
    private static readonly Dictionary<string, List<ChatMessage>> _dmCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a copy made under the lock, so callers can enumerate it while a fetch clears and
    /// refills the underlying list; the message objects themselves are shared, not copied.
    /// </summary>
    public static IReadOnlyList<ChatMessage> GlobalMessages
    {
        get
        {
            lock (_globalMessages)
            {
                return _globalMessages.ToList();
            }
        }
    }

    public static IReadOnlyList<ChatConversation> Conversations
    {
        get
        {
            lock (_conversations)
            {
                return _conversations.ToList();
            }
        }
    }

    public static event Action GlobalMessagesUpdated;
    public static event Action ConversationsUpdated;
    public static event Action<string> DmMessagesUpdated;

    /// <summary>
    /// Created on the dispatcher's thread by Initialize, so its Tick handler runs there.
    /// </summary>
    private static DispatcherQueueTimer _chatPollTimer;
    private static bool _isDrawerOpen = false;
    private static string _activeDmPeerId = null;

    /// <summary>
    /// Setup is enqueued rather than run inline so the timer belongs to the dispatcher. Any earlier
    /// timer is stopped first, so calling this again leaves only the newest one ticking.
    /// </summary>
    public static void Initialize(DispatcherQueue dispatcher)
    {
        dispatcher.TryEnqueue(() =>
        {
            _chatPollTimer?.Stop();
            _chatPollTimer = dispatcher.CreateTimer();
            _chatPollTimer.Interval = TimeSpan.FromSeconds(2.8); // Poll every 2.8 seconds
            _chatPollTimer.Tick += async (_, _) =>
            {
                // Polls do nothing while the drawer is closed. When it is open, each tick
                // refreshes the global chat and then exactly one of the two others: with an active
                // peer "x", it re-reads x's messages every 2.8 seconds and leaves the conversation
                // list alone until the peer is cleared.
                if (!_isDrawerOpen) return;

                // Refresh global messages
                await FetchGlobalMessagesAsync();

                // Refresh active conversation
                if (!string.IsNullOrEmpty(_activeDmPeerId))
                {
                    await FetchDmMessagesAsync(_activeDmPeerId);
                }
                else if (AuthService.IsSignedIn)
                {
                    await FetchConversationsAsync();
                }
            };
            _chatPollTimer.Start();
        });
    }

    /// <summary>
    /// Closing the drawer without a peer also clears the active peer, because the parameter
    /// defaults to null. Opening starts all relevant fetches at once without awaiting them, so the
    /// view fills before the first timer tick.
    /// </summary>
    public static void SetDrawerOpen(bool isOpen, string activePeerId = null)
    {
        _isDrawerOpen = isOpen;
        _activeDmPeerId = activePeerId;
        if (isOpen)
        {
            _ = FetchGlobalMessagesAsync();
            if (AuthService.IsSignedIn)
            {
                _ = FetchConversationsAsync();
            }
            if (!string.IsNullOrEmpty(activePeerId))
            {
                _ = FetchDmMessagesAsync(activePeerId);
            }
        }
    }

    /// <summary>
    /// A null or empty id returns the timer to refreshing the conversation list instead of a DM.
    /// </summary>
    public static void SetActiveDmPeer(string peerId)
    {
        _activeDmPeerId = peerId;
        if (!string.IsNullOrEmpty(peerId))
        {
            _ = FetchDmMessagesAsync(peerId);
        }
    }

    /// <summary>
    /// Returns a copy of the cached history, or a new empty list for a peer never fetched or sent
    /// to; it never touches the network.
    /// </summary>
    public static IReadOnlyList<ChatMessage> GetCachedDmMessages(string peerId)
    {
        lock (_dmCache)
        {
            if (_dmCache.TryGetValue(peerId, out var msgs))
            {
                return msgs.ToList();
            }
        }
        return new List<ChatMessage>();
    }

    /// <summary>
    /// On success the whole global list is replaced by the server's array and the event fires. A
    /// non-success status, a missing "messages" property or any exception leaves the store
    /// untouched and returns a snapshot of it.
    /// </summary>
    public static async Task<List<ChatMessage>> FetchGlobalMessagesAsync()
    {
        try
        {
            var url = MusicApiService.BaseUrl + "/api/chat/global";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            if (AuthService.IsSignedIn && !string.IsNullOrEmpty(AuthService.Token))
                req.Headers.Add("X-Soundy-Token", AuthService.Token);

            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return GlobalMessages.ToList();

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("messages", out var arr))
                return GlobalMessages.ToList();

            var list = JsonSerializer.Deserialize<List<ChatMessage>>(arr.GetRawText()) ?? new List<ChatMessage>();
            var myId = AuthService.Current?.Id;
            foreach (var m in list)
            {
                // A message counts as the user's own if either its user object id or its sender id
                // matches; when no one is signed in myId is empty and every message is marked as
                // not from me.
                m.IsFromMe = !string.IsNullOrEmpty(myId) && (m.User?.Id == myId || m.SenderId == myId);
            }

            lock (_globalMessages)
            {
                _globalMessages.Clear();
                _globalMessages.AddRange(list);
            }
            GlobalMessagesUpdated?.Invoke();
            return list;
        }
        catch
        {
            return GlobalMessages.ToList();
        }
    }

    /// <summary>
    /// Returns a tuple instead of throwing: (true, null, message) when the server echoes the new
    /// message, (true, null, null) when it does not, and (false, text, null) on rejection or
    /// failure.
    /// </summary>
    public static async Task<(bool success, string errorMessage, ChatMessage message)> SendGlobalMessageAsync(string text, Track track = null)
    {
        try
        {
            if (!AuthService.IsSignedIn || string.IsNullOrEmpty(AuthService.Token))
                return (false, "Для отправки сообщений войдите в аккаунт Soundy", null);

            // Whitespace-only text is accepted when a track is attached; the text is then sent as
            // an empty string.
            if (string.IsNullOrWhiteSpace(text) && track == null)
                return (false, "Сообщение не может быть пустым", null);

            var url = MusicApiService.BaseUrl + "/api/chat/global";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            req.Headers.Add("X-Soundy-Token", AuthService.Token);

            // Null track fields become empty strings, so the track object always carries all four
            // keys.
            var payload = new
            {
                text = (text ?? "").Trim(),
                track = track == null ? null : new
                {
                    id = track.Id ?? "",
                    title = track.Title ?? "",
                    artist = track.Artist ?? "",
                    cover = track.CoverUrl ?? ""
                }
            };

            var jsonBody = JsonSerializer.Serialize(payload);
            req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req);
            var respJson = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(respJson);
                // The echoed message is appended locally so it shows at once; the next global
                // fetch replaces the list with the server's copy anyway.
                if (doc.RootElement.TryGetProperty("message", out var msgEl))
                {
                    var m = JsonSerializer.Deserialize<ChatMessage>(msgEl.GetRawText());
                    if (m != null)
                    {
                        m.IsFromMe = true;
                        lock (_globalMessages)
                        {
                            _globalMessages.Add(m);
                        }
                        GlobalMessagesUpdated?.Invoke();
                        return (true, null, m);
                    }
                }
                // Refresh if missing
                await FetchGlobalMessagesAsync();
                // Without an echoed message the list was already refreshed from the server above,
                // so success is reported with no message object.
                return (true, null, null);
            }
            else
            {
                // Error bodies are expected to carry "message" as a string. If the body is not
                // JSON or that value is not a string, the inner catch swallows the parse error and
                // the status-code text is returned.
                try
                {
                    using var doc = JsonDocument.Parse(respJson);
                    if (doc.RootElement.TryGetProperty("message", out var msgEl))
                    {
                        return (false, msgEl.GetString(), null);
                    }
                }
                catch { }
                return (false, $"Ошибка сервера ({resp.StatusCode})", null);
            }
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and a malformed success body all end here, with the
            // exception's text as the error message.
            return (false, ex.Message, null);
        }
    }

    /// <summary>
    /// Signed-out callers get the cached list back without a request; a successful response
    /// replaces the whole list and raises ConversationsUpdated.
    /// </summary>
    public static async Task<List<ChatConversation>> FetchConversationsAsync()
    {
        try
        {
            if (!AuthService.IsSignedIn || string.IsNullOrEmpty(AuthService.Token))
                return Conversations.ToList();

            var url = MusicApiService.BaseUrl + "/api/chat/conversations";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            req.Headers.Add("X-Soundy-Token", AuthService.Token);

            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return Conversations.ToList();

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("conversations", out var arr))
                return Conversations.ToList();

            var list = JsonSerializer.Deserialize<List<ChatConversation>>(arr.GetRawText()) ?? new List<ChatConversation>();
            lock (_conversations)
            {
                _conversations.Clear();
                _conversations.AddRange(list);
            }
            ConversationsUpdated?.Invoke();
            return list;
        }
        catch
        {
            return Conversations.ToList();
        }
    }

    /// <summary>
    /// Follows the same pattern as the global fetch, but the result replaces only this peer's entry
    /// in the cache and the event carries the peer id so views can ignore other peers.
    /// </summary>
    public static async Task<List<ChatMessage>> FetchDmMessagesAsync(string peerId)
    {
        try
        {
            if (!AuthService.IsSignedIn || string.IsNullOrEmpty(AuthService.Token) || string.IsNullOrEmpty(peerId))
                return GetCachedDmMessages(peerId).ToList();

            // The peer id is escaped as one path segment, so an id such as "a/b" is sent as
            // "a%2Fb" and cannot change the route.
            var url = MusicApiService.BaseUrl + "/api/chat/dm/" + Uri.EscapeDataString(peerId);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            req.Headers.Add("X-Soundy-Token", AuthService.Token);

            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return GetCachedDmMessages(peerId).ToList();

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("messages", out var arr))
                return GetCachedDmMessages(peerId).ToList();

            var list = JsonSerializer.Deserialize<List<ChatMessage>>(arr.GetRawText()) ?? new List<ChatMessage>();
            var myId = AuthService.Current?.Id;
            foreach (var m in list)
            {
                // Applies the same rule as the global chat for marking the user's own messages.
                m.IsFromMe = !string.IsNullOrEmpty(myId) && (m.SenderId == myId || m.User?.Id == myId);
            }

            lock (_dmCache)
            {
                _dmCache[peerId] = list;
            }
            DmMessagesUpdated?.Invoke(peerId);
            return list;
        }
        catch
        {
            return GetCachedDmMessages(peerId).ToList();
        }
    }

    /// <summary>
    /// Mirrors SendGlobalMessageAsync, but the endpoint is peer-specific and the result lands in
    /// the DM cache.
    /// </summary>
    public static async Task<(bool success, string errorMessage, ChatMessage message)> SendDmMessageAsync(string peerId, string text, Track track = null)
    {
        try
        {
            if (!AuthService.IsSignedIn || string.IsNullOrEmpty(AuthService.Token))
                return (false, "Для отправки личных сообщений войдите в аккаунт", null);

            if (string.IsNullOrWhiteSpace(text) && track == null)
                return (false, "Сообщение не может быть пустым", null);

            var url = MusicApiService.BaseUrl + "/api/chat/dm/" + Uri.EscapeDataString(peerId);
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("User-Agent", "SoundyMusicApp/2.7");
            req.Headers.Add("X-Soundy-Token", AuthService.Token);

            var payload = new
            {
                text = (text ?? "").Trim(),
                track = track == null ? null : new
                {
                    id = track.Id ?? "",
                    title = track.Title ?? "",
                    artist = track.Artist ?? "",
                    cover = track.CoverUrl ?? ""
                }
            };

            var jsonBody = JsonSerializer.Serialize(payload);
            req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req);
            var respJson = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(respJson);
                if (doc.RootElement.TryGetProperty("message", out var msgEl))
                {
                    var m = JsonSerializer.Deserialize<ChatMessage>(msgEl.GetRawText());
                    if (m != null)
                    {
                        m.IsFromMe = true;
                        lock (_dmCache)
                        {
                            // A first message to a peer that was never fetched starts a new cache
                            // entry, so the send shows up even before any history has loaded.
                            if (!_dmCache.ContainsKey(peerId))
                                _dmCache[peerId] = new List<ChatMessage>();
                            _dmCache[peerId].Add(m);
                        }
                        DmMessagesUpdated?.Invoke(peerId);
                        // The conversation list is re-read without waiting, so the method returns
                        // as soon as the local cache is updated.
                        _ = FetchConversationsAsync();
                        return (true, null, m);
                    }
                }
                // With no echoed message, the peer's history is awaited from the server before
                // reporting success, so the cache already holds the sent message when the caller
                // resumes.
                await FetchDmMessagesAsync(peerId);
                _ = FetchConversationsAsync();
                return (true, null, null);
            }
            else
            {
                // Failures are parsed the same way as in the global send.
                try
                {
                    using var doc = JsonDocument.Parse(respJson);
                    if (doc.RootElement.TryGetProperty("message", out var msgEl))
                    {
                        return (false, msgEl.GetString(), null);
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
}
