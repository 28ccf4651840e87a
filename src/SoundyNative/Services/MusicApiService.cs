/*
 * Turns searches and artist, album, user and playlist lookups into HTTP calls against a
 * configurable backend and the Yandex Music API, then maps the JSON replies into the app's Track,
 * Playlist, Artist and page models. Most public methods try one source under a short timeout,
 * swallow failures and fall back to another source or to an empty result, so callers mostly see an
 * empty list or null instead of an exception. Track, playlist, artist and artist-page results are
 * kept in in-memory caches keyed by a normalized query, and entries expire by age. A static
 * constructor rebuilds the two shared HttpClients whenever proxy settings change. It also starts a
 * background loop that polls the backend health endpoint and publishes the result through Status
 * and StatusChanged.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SoundyNative.Models;

namespace SoundyNative.Services
{
    /// <summary>
    /// All state lives in static fields, so every caller in the app shares the same HTTP clients,
    /// caches and network status.
    /// </summary>
    public static class MusicApiService
    {
        // Публичный поиск-аудио бэкенд
        public static string BaseUrl { get; set; } = "https://music-backend.example";
        /// <summary>
        /// Root for every direct Yandex call. The paths appended in SearchYandexAsync and
        /// GetYandexJsonAsync begin with '/'.
        /// </summary>
        private const string YandexApi = "https://api.music.yandex.net";
        /// <summary>
        /// Artist page cache, keyed by name with case ignored, storing the time each page was
        /// written. It is a plain Dictionary, so GetArtistPageAsync wraps every read and write in a
        /// lock on it. Age is checked only on read and entries are never removed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (DateTime, ArtistPageData)> _artistPages = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Default client with a 25-second timeout for ordinary calls. It is not readonly because
        /// the proxy handler in the static constructor replaces it.
        /// </summary>
        private static HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(25));
        /// <summary>
        /// Client with a 150-second timeout for backend endpoints that may do heavy work: the
        /// artist page fallback, non-Yandex albums and playlist import.
        /// </summary>
        private static HttpClient _slowHttp = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(150));

        /// <summary>
        /// Runs once, on first use of the class. The proxy subscription and the network monitor
        /// begin at that point, not at app start.
        /// </summary>
        static MusicApiService()
        {
            // Rebuilding both clients makes later requests go through the new proxy. A request
            // already in flight keeps the client instance it read before the swap.
            NetworkService.ProxySettingsChanged += (s, e) =>
            {
                // If creating a client throws, the exception is swallowed. A field that was not
                // yet reassigned keeps its previous client, so the two fields can briefly use
                // different proxy settings.
                try
                {
                    _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(25));
                    _slowHttp = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(150));
                }
                catch { }
            };
            // Starts the polling loop. Status stays at its initial Connected value until the first
            // check completes.
            StartNetworkMonitor();
        }

        /// <summary>
        /// Goes through SendGetAsync so the bearer header is still attached when the long-timeout
        /// client is used.
        /// </summary>
        private static Task<HttpResponseMessage> SendSlowGetAsync(string url, System.Threading.CancellationToken ct = default)
            => SendGetAsync(url, ct, _slowHttp);

        /// <summary>
        /// Builds a fresh request each call and sets Authorization on that request, not on the
        /// shared client, because the clients are shared and replaced. The token is read at send
        /// time, so a login or logout affects the next request. When no client is passed, the
        /// 25-second client is used.
        /// </summary>
        private static async Task<HttpResponseMessage> SendGetAsync(
            string url, System.Threading.CancellationToken ct = default, HttpClient? client = null)
        {
            // Only the request message is disposed here. The returned response owns its content,
            // and callers dispose it with their own using.
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // An empty or missing token means the request goes out without an Authorization
            // header.
            var t = VkAuthService.Token;
            if (!string.IsNullOrEmpty(t))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", t);
            return await (client ?? _http).SendAsync(req, ct);
        }
        /// <summary>
        /// Case-insensitive matching lets the PascalCase properties of ApiPlaylist and
        /// ApiArtistSearchItem bind to camelCase JSON keys without attributes.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        // ── кэш поиска: запрос+источник → треки (избегаем повторных сетевых запросов) ──
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
            (DateTime when, List<Track> tracks)> _searchCache = new();
        /// <summary>
        /// Playlist search cache, keyed only by the trimmed, lower-cased query, with a 5-minute
        /// lifetime checked in SearchPlaylistsAsync.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
            (DateTime when, List<Playlist> items)> _playlistsSearchCache = new();
        /// <summary>
        /// Artist search cache with the same keying and 5-minute lifetime, used by
        /// SearchArtistsAsync.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
            (DateTime when, List<Artist> items)> _artistsSearchCache = new();

        /// <summary>
        /// Mixes results from several sources. Yandex and archive searches start first and run
        /// alongside the backend request. A non-empty backend answer is merged with them. If the
        /// backend fails or returns nothing, the YouTube and SoundCloud parsers run directly
        /// instead. Only non-empty results are cached, for 3 minutes.
        /// </summary>
        public static async Task<List<Track>> SearchAsync(string query, string source = "all")
        {
            if (string.IsNullOrWhiteSpace(query))
                return new List<Track>();

            // Normalized before it goes into the cache key and before every source comparison
            // below, so those checks all see the same form.
            source = MusicSource.Normalize(source);

            // 1. Проверяем кэш (3 минуты)
            var cacheKey = query.Trim().ToLowerInvariant() + "::" + source;
            // Example key: query " Some Band " with source "all" becomes "some band::all". An
            // expired entry is left in the dictionary until a fresh result overwrites it.
            if (_searchCache.TryGetValue(cacheKey, out var cached))
                if ((DateTime.UtcNow - cached.when).TotalMinutes < 3)
                    return cached.tracks;

            // The archive search starts only for "all" and runs while the backend request is
            // pending. Its task is awaited only in the merge steps.
            var archiveSearch = source == "all"
                ? InternetArchiveService.SearchAsync(query)
                : null;
            // The Yandex task starts only for "all" or "ym". SearchYandexAsync catches everything,
            // so awaiting it never throws.
            var yandexSearch = source == "all" || source == "ym" ? SearchYandexAsync(query) : null;

            // ── 1. Сначала быстрый сервер-поиск ──
            try
            {
                // The default completion option buffers the body inside SendAsync, so this
                // 8-second limit covers the whole backend reply. The Yandex task has its own
                // 8-second limit and is not bound by this one.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                // Both query and source are escaped, so spaces, '&' or '#' in a query cannot break
                // the URL.
                var handle = $"{BaseUrl}/api/search?q={Uri.EscapeDataString(query)}&src={Uri.EscapeDataString(source)}";
                using var resp = await SendGetAsync(handle, cts.Token);
                if (resp.IsSuccessStatusCode)
                {
                    var json = await resp.Content.ReadAsStringAsync();
                    var raw = JsonSerializer.Deserialize<List<ApiTrack>>(json, _jsonOpts);
                    // An empty backend list is treated like a failure, so control falls through to
                    // the direct parsers below.
                    if (raw != null && raw.Count > 0)
                    {
                        // Merge order sets the final order. Backend tracks come first, then Yandex
                        // tracks that match none already present, then archive FLAC tracks, which
                        // either replace a non-FLAC entry in place or are appended.
                        var tracks = MapApiTracks(raw);
                        if (yandexSearch != null)
                            AppendUnique(tracks, await yandexSearch);
                        if (source == "all" && archiveSearch != null)
                            AppendFlacTracks(tracks, await archiveSearch);
                        // An exception from awaiting the archive task skips this cache write and
                        // sends control to the fallback block.
                        _searchCache[cacheKey] = (DateTime.UtcNow, tracks);
                        return tracks;
                    }
                }
            }
            catch { /* сервер недоступен — fallback ниже */ }

            // ── 2. Fallback: прямой парсинг YouTube + SoundCloud при недоступном сервере ──
            try
            {
                // Runs only when the backend path produced nothing or threw.
                var tracks = new List<Track>();
                // The substring check means any normalized source that contains "yt" also triggers
                // the YouTube parser. The "all" case is listed on its own because it contains
                // neither code.
                bool wantYt = source == "all" || source == "yt" || source.Contains("yt");
                // The same substring rule selects the SoundCloud parser.
                bool wantSc = source == "all" || source == "sc" || source.Contains("sc");
                
                // Both parsers run in parallel. If either one throws, Task.WhenAll rethrows, the
                // catch below takes over and the method returns an empty list.
                var searchTasks = new List<Task<List<Track>>>();
                if (wantYt) searchTasks.Add(YouTubeParserService.SearchAsync(query));
                if (wantSc) searchTasks.Add(SoundCloudParserService.SearchAsync(query));
                
                // When no parser was selected, as for "ym" or "ia", the task list is empty and
                // WhenAll completes at once with no results.
                var results = await Task.WhenAll(searchTasks);
                foreach (var r in results) tracks.AddRange(r);

                if (yandexSearch != null)
                    AppendUnique(tracks, await yandexSearch);
                // An "ia" search starts its own archive query here, because archiveSearch was
                // created only for "all".
                if (source == "ia")
                    AppendFlacTracks(tracks, await InternetArchiveService.SearchAsync(query));
                else if (source == "all" && archiveSearch != null)
                    AppendFlacTracks(tracks, await archiveSearch);

                // An empty result is not cached, so the next identical search tries the network
                // again.
                if (tracks.Count > 0)
                {
                    _searchCache[cacheKey] = (DateTime.UtcNow, tracks);
                    return tracks;
                }
            }
            catch { }

            // Reached when both the backend path and the direct parsers gave nothing or threw.
            return new List<Track>();
        }

        /// <summary>
        /// Checks every incoming track against the whole target with Track.Matches, which costs
        /// target × incoming comparisons. Tracks added earlier in this loop are checked too, so
        /// duplicates inside incoming are also dropped.
        /// </summary>
        private static void AppendUnique(List<Track> target, IEnumerable<Track> incoming)
        {
            foreach (var track in incoming)
            {
                if (!target.Any(existing => existing.Matches(track)))
                    target.Add(track);
            }
        }

        /// <summary>
        /// Only incoming tracks with IsFlac set are used. A match needs equal trimmed title and
        /// artist with case ignored. Example: target holds a non-FLAC "Song" by "Band"; an incoming
        /// FLAC " song " by "BAND" takes its index, so list order is kept. An existing FLAC entry
        /// is never replaced, and unmatched FLAC tracks go to the end.
        /// </summary>
        private static void AppendFlacTracks(List<Track> target, IEnumerable<Track> incoming)
        {
            // Non-FLAC archive results are ignored entirely, even when they match nothing in the
            // target.
            foreach (var flacTrack in incoming.Where(track => track.IsFlac))
            {
                var existingIndex = target.FindIndex(existing =>
                    string.Equals(existing.Title?.Trim(), flacTrack.Title?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.Artist?.Trim(), flacTrack.Artist?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (existingIndex < 0)
                    target.Add(flacTrack);
                else if (!target[existingIndex].IsFlac)
                    target[existingIndex] = flacTrack;
            }
        }

        /// <summary>
        /// Calls _http directly instead of SendGetAsync, so no bearer header reaches Yandex. Any
        /// failure, including the 8-second timeout, returns an empty list, so callers can await it
        /// without a try.
        /// </summary>
        private static async Task<List<Track>> SearchYandexAsync(string query)
        {
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                var url = YandexApi + "/search?text=" + Uri.EscapeDataString(query) + "&type=track&page=0";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.UserAgent.ParseAdd("Soundy/1.0");
                using var response = await _http.SendAsync(request, cts.Token);
                if (!response.IsSuccessStatusCode)
                    return new List<Track>();

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // Yandex nests results inside `result`.
                if (!doc.RootElement.TryGetProperty("result", out var result) ||
                    !result.TryGetProperty("tracks", out var tracksElement))
                    return new List<Track>();

                // Accepts both reply shapes: result.tracks as a bare array, or as an object whose
                // "results" member holds the array.
                if (tracksElement.ValueKind == JsonValueKind.Object &&
                    tracksElement.TryGetProperty("results", out var nestedResults))
                    tracksElement = nestedResults;
                if (tracksElement.ValueKind != JsonValueKind.Array)
                    return new List<Track>();

                var tracks = new List<Track>();
                // Caps the mapped tracks at 35 per search.
                foreach (var entry in tracksElement.EnumerateArray().Take(35))
                {
                    // Entries may wrap the track object in a "track" member. Otherwise the entry
                    // itself is the track.
                    var trackElement = entry.ValueKind == JsonValueKind.Object &&
                        entry.TryGetProperty("track", out var wrapped) ? wrapped : entry;
                    var title = JsonString(trackElement, "title");
                    if (string.IsNullOrWhiteSpace(title)) continue;

                    // Artists without a name are skipped. Multiple names are joined with ", ".
                    var artist = new List<string>();
                    if (trackElement.TryGetProperty("artists", out var artists) &&
                        artists.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var a in artists.EnumerateArray())
                            if (!string.IsNullOrWhiteSpace(JsonString(a, "name")))
                                artist.Add(JsonString(a, "name"));
                    }
                    var artistName = artist.Count > 0 ? string.Join(", ", artist) : "Неизвестный исполнитель";

                    // With no albums array, firstAlbum stays a default element of kind Undefined.
                    // JsonString returns "" for it, so album and cover simply come out empty.
                    JsonElement firstAlbum = default;
                    if (trackElement.TryGetProperty("albums", out var albums) &&
                        albums.ValueKind == JsonValueKind.Array && albums.GetArrayLength() > 0)
                        firstAlbum = albums[0];
                    var album = JsonString(firstAlbum, "title");

                    // The album cover is preferred. The track's own coverUri is used only when the
                    // album has none.
                    var cover = JsonString(firstAlbum, "coverUri");
                    if (string.IsNullOrWhiteSpace(cover))
                        cover = JsonString(trackElement, "coverUri");
                    if (!string.IsNullOrWhiteSpace(cover))
                    {
                        cover = cover.Replace("%%", "400x400", StringComparison.Ordinal);
                        if (!cover.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            cover = "https://" + cover;
                    }
                    // A missing or non-numeric durationMs leaves ms at 0.
                    long ms = 0;
                    if (trackElement.TryGetProperty("durationMs", out var d) && d.ValueKind == JsonValueKind.Number)
                        d.TryGetInt64(out ms);
                    // The clamp keeps the int cast in range. Example: 215000 ms gives 215 seconds
                    // and "3:35". At 0 seconds, Duration becomes the 200-second default, while
                    // DurationStr still shows "0:00".
                    var seconds = (int)Math.Clamp(ms / 1000, 0, int.MaxValue);
                    // ToString covers both numeric and string ids. A missing id gets a random
                    // GUID, so that track gets a different Id on each search.
                    var idStr = trackElement.TryGetProperty("id", out var idEl) ? idEl.ToString() : Guid.NewGuid().ToString("N");

                    // AudioUrl points at the backend stream endpoint with an "artist title" text
                    // query, so playback goes through the backend, not through Yandex.
                    tracks.Add(new Track
                    {
                        Id = "ym:" + idStr,
                        Title = title,
                        Artist = artistName,
                        Album = album,
                        CoverUrl = cover,
                        Duration = TimeSpan.FromSeconds(seconds > 0 ? seconds : 200),
                        DurationStr = FormatTime(seconds),
                        Quality = "Яндекс Музыка",
                        Genre = "Яндекс Музыка",
                        Color = "#ffcc00",
                        Source = "ym",
                        AudioUrl = BaseUrl + "/api/stream/yt?q=" + Uri.EscapeDataString((artistName + " " + title).Trim())
                    });
                }

                return tracks;
            }
            catch
            {
                return new List<Track>();
            }
        }

        /// <summary>
        /// Returns "" when the element is not an object, lacks the property, or holds a non-string
        /// value. This lets callers pass default elements without checking them first.
        /// </summary>
        private static string JsonString(JsonElement element, string property)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(property, out var value) ||
                value.ValueKind != JsonValueKind.String)
                return "";
            return value.GetString() ?? "";
        }

        /// <summary>
        /// Skips the network when the monitor reports Offline; a Limited status still tries. Falls
        /// back to matching local playlists by title, and caches any non-empty result for 5
        /// minutes.
        /// </summary>
        public static async Task<List<Playlist>> SearchPlaylistsAsync(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return new List<Playlist>();

            // Кэш поиска плейлистов (5 минут)
            var cacheKey = query.Trim().ToLowerInvariant();
            // The key ignores case and surrounding spaces, so " Rock " and "rock" share one entry.
            if (_playlistsSearchCache.TryGetValue(cacheKey, out var cached))
                if ((DateTime.UtcNow - cached.when).TotalMinutes < 5)
                    return cached.items;

            var results = new List<Playlist>();
            // Status comes from the background monitor, so it can lag the real connection by up to
            // one polling interval.
            if (Status != NetworkStatus.Offline)
            {
                try
                {
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                    using var resp = await SendGetAsync(
                        $"{BaseUrl}/api/playlists/search?q={Uri.EscapeDataString(query)}", cts.Token);
                    if (resp.IsSuccessStatusCode)
                    {
                        var json = await resp.Content.ReadAsStringAsync();
                        var raw = JsonSerializer.Deserialize<List<ApiPlaylist>>(json, _jsonOpts);
                        // Null fields get defaults: an empty Id, URL, author and source, and a
                        // generic title.
                        if (raw != null && raw.Count > 0)
                        {
                            foreach (var r in raw)
                            {
                                results.Add(new Playlist
                                {
                                    Id = r.Id ?? "",
                                    Title = r.Title ?? "Плейлист",
                                    CoverUrl = r.CoverUrl ?? "",
                                    TrackCount = r.TrackCount,
                                    ExternalUrl = r.Url ?? "",
                                    Author = r.Author ?? "",
                                    Source = r.Source ?? ""
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            // Reached when the network was skipped, failed or returned nothing. Built-in mock
            // playlists and the user's own playlists are searched by title with case ignored.
            if (results.Count == 0)
            {
                var localMatches = MockDataService.InitialPlaylists.Concat(ViewModels.MainViewModel.Instance.MyPlaylists)
                                             .Where(p => p.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
                                             .ToList();
                results.AddRange(localMatches);
            }

            // Local matches are cached too, so a backend that comes back online is not asked again
            // for the same query until the 5 minutes pass.
            if (results.Count > 0)
                _playlistsSearchCache[cacheKey] = (DateTime.UtcNow, results);
            return results;
        }

        /// <summary>
        /// Same flow as SearchPlaylistsAsync, but with a 6-second network limit and mock artists as
        /// the local fallback. Entries without a name are dropped.
        /// </summary>
        public static async Task<List<Artist>> SearchArtistsAsync(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return new List<Artist>();

            var cacheKey = query.Trim().ToLowerInvariant();
            if (_artistsSearchCache.TryGetValue(cacheKey, out var cached))
                if ((DateTime.UtcNow - cached.when).TotalMinutes < 5)
                    return cached.items;

            var results = new List<Artist>();
            if (Status != NetworkStatus.Offline)
            {
                try
                {
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
                    using var resp = await SendGetAsync(
                        $"{BaseUrl}/api/artists/search?q={Uri.EscapeDataString(query)}", cts.Token);
                    if (resp.IsSuccessStatusCode)
                    {
                        var json = await resp.Content.ReadAsStringAsync();
                        var raw = JsonSerializer.Deserialize<List<ApiArtistSearchItem>>(json, _jsonOpts);
                        if (raw != null && raw.Count > 0)
                        {
                            foreach (var r in raw)
                            {
                                // A blank name would leave nothing to show or match, so the entry
                                // is skipped.
                                if (string.IsNullOrWhiteSpace(r.Name)) continue;
                                results.Add(new Artist
                                {
                                    Id = r.Id ?? "",
                                    Name = r.Name,
                                    Username = r.Username ?? "",
                                    AvatarUrl = r.Img ?? "",
                                    Bio = r.Bio ?? "",
                                    Source = r.Source ?? "",
                                    ProfileUrl = r.ProfileUrl ?? "",
                                    Fans = r.Fans,
                                    Tags = r.Tags ?? new List<string>(),
                                    Followers = r.Fans > 0 ? FormatArtistFans(r.Fans, r.Source) : string.Empty,
                                    TracksCount = Math.Max(0, r.TrackCount)
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            if (results.Count == 0)
            {
                // Local fallback matches mock artists whose name contains the query, with case
                // ignored.
                var localMatches = MockDataService.Artists
                                             .Where(a => a.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                                             .ToList();
                results.AddRange(localMatches);
            }

            if (results.Count > 0)
            {
                _artistsSearchCache[cacheKey] = (DateTime.UtcNow, results);
            }
            return results;
        }

        /// <summary>
        /// Picks the Russian plural form from the last two digits. For "sc" sources it uses the
        /// subscriber words; for all others, the fan words. Examples: 21 gives the singular (mod10
        /// 1, mod100 21); 23 gives the few form; 12 and 111 give the many form, since 11 to 14 are
        /// excluded. The number is grouped in ru-RU style.
        /// </summary>
        private static string FormatArtistFans(long count, string? source)
        {
            var normalized = MusicSource.Normalize(source);
            var singular = normalized == "sc" ? "подписчик" : "фанат";
            var few = normalized == "sc" ? "подписчика" : "фаната";
            var many = normalized == "sc" ? "подписчиков" : "фанатов";
            var mod100 = count % 100;
            var mod10 = count % 10;
            var label = mod10 == 1 && mod100 != 11
                ? singular
                : (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14) ? few : many);

            return count.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " " + label;
        }

        /// <summary>
        /// A path starting with '/' is made absolute with BaseUrl. An absolute localhost:3000 URL
        /// is rewritten to BaseUrl when BaseUrl is different. Example: "/api/stream/x" becomes
        /// BaseUrl + "/api/stream/x". Null becomes "", and any other value is returned unchanged.
        /// </summary>
        internal static string ResolveAudioUrl(string? url)
        {
            var u = url ?? "";
            if (u.StartsWith("/"))
                u = BaseUrl + u;
            else if (u.StartsWith("http://localhost:3000") && BaseUrl != "http://localhost:3000")
                u = u.Replace("http://localhost:3000", BaseUrl);
            return u;
        }

        // ---------- Статус сети ----------
        public enum NetworkStatus { Connected, Limited, Offline }
        /// <summary>
        /// Starts as Connected, so searches made before the first health check still try the
        /// network.
        /// </summary>
        public static NetworkStatus Status { get; private set; } = NetworkStatus.Connected;
        /// <summary>
        /// Raised only when the value changes. When raised from the monitor it runs on a
        /// thread-pool thread, so UI handlers must marshal to their own thread.
        /// </summary>
        public static event Action<NetworkStatus>? StatusChanged;

        /// <summary>
        /// Bound through the case-insensitive options. A missing TrackCount deserializes as 0.
        /// </summary>
        private class ApiPlaylist
        {
            public string? Id { get; set; }
            public string? Title { get; set; }
            public string? Author { get; set; }
            public string? CoverUrl { get; set; }
            public int TrackCount { get; set; }
            public string? Url { get; set; }
            public string? Source { get; set; }
        }
        /// <summary>
        /// Fans and TrackCount default to 0 when absent. SearchArtistsAsync uses a Fans value of 0
        /// to leave Followers empty.
        /// </summary>
        private class ApiArtistSearchItem
        {
            public string? Id { get; set; }
            public string? Name { get; set; }
            public string? Username { get; set; }
            public string? Img { get; set; }
            public string? Bio { get; set; }
            public string? ProfileUrl { get; set; }
            public string? Source { get; set; }
            public List<string>? Tags { get; set; }
            public long Fans { get; set; }
            public int TrackCount { get; set; }
        }
        // ---------- API модели ----------
        private class ApiTrack
        {
            /// <summary>
            /// Tags may come as the "tags" array or as the single "tag_list" string. MapApiTracks
            /// parses tag_list only when the array is missing or empty.
            /// </summary>
            [JsonPropertyName("id")] public string? id { get; set; }
            [JsonPropertyName("title")] public string? title { get; set; }
            [JsonPropertyName("artist")] public string? artist { get; set; }
            [JsonPropertyName("album")] public string? album { get; set; }
            [JsonPropertyName("img")] public string? img { get; set; }
            [JsonPropertyName("url")] public string? url { get; set; }
            [JsonPropertyName("color")] public string? color { get; set; }
            /// <summary>
            /// Whole seconds. A value of 0 or below is treated as unknown and becomes 200 in
            /// MapApiTracks.
            /// </summary>
            [JsonPropertyName("duration")] public int duration { get; set; }
            [JsonPropertyName("durationStr")] public string? durationStr { get; set; }
            [JsonPropertyName("quality")] public string? quality { get; set; }
            [JsonPropertyName("releaseDate")] public string? releaseDate { get; set; }
            [JsonPropertyName("genre")] public string? genre { get; set; }
            [JsonPropertyName("source")] public string? source { get; set; }
            [JsonPropertyName("tags")] public List<string>? tags { get; set; }
            [JsonPropertyName("tag_list")] public string? tag_list { get; set; }
        }

        // ---------- Статус сети ----------
        static void StartNetworkMonitor()
        {
            // Fire-and-forget loop that checks once at start, then waits 10 seconds after each
            // check finishes. The real spacing is therefore 10 seconds plus up to 4 seconds of
            // check time. The loop has no exit condition.
            Task.Run(async () =>
            {
                await CheckStatusAsync();
                while (true)
                {
                    await Task.Delay(10000);
                    await CheckStatusAsync();
                }
            });
        }
        /// <summary>
        /// Maps reachability and latency to a status. Example: a success after 3.5 s gives Limited,
        /// and a 4-second timeout gives Offline. Limited can therefore only appear for replies
        /// between 3 and 4 seconds.
        /// </summary>
        public static async Task CheckStatusAsync()
        {
            var sw = Stopwatch.StartNew();
            var reachable = await IsBackendReachableAsync();
            sw.Stop();

            var newStatus = !reachable ? NetworkStatus.Offline :
                            sw.ElapsedMilliseconds > 3000 ? NetworkStatus.Limited : NetworkStatus.Connected;

            // Listeners are notified only on a transition, not on every poll.
            if (newStatus != Status)
            {
                Status = newStatus;
                StatusChanged?.Invoke(Status);
            }
        }
        /// <summary>
        /// Maps each status to a display label. Any value other than Connected or Limited shows the
        /// offline label.
        /// </summary>
        public static string StatusText => Status switch
        {
            NetworkStatus.Connected => "ПОДКЛЮЧЕНО",
            NetworkStatus.Limited => "ОГРАНИЧЕНО",
            _ => "ОФЛАЙН",
        };

        // ---------- Релизы артистов с SoundCloud + YouTube (неделя / месяц) ----------
        public static async Task<List<Track>> GetArtistReleasesAsync(IEnumerable<string> artists)
        {
            try
            {
                // Names are joined with '|', and any '|' inside a name becomes a space so it
                // cannot split a name. Blank names are dropped. Example: ["A|B", "C", " "] becomes
                // "A B|C".
                var names = string.Join("|", artists.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Replace("|", " ")));
                if (names.Length == 0) return new List<Track>();

                // The backend gets 25 seconds. A timeout, a failed status or bad JSON all end in
                // an empty list through the catch.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(25));
                using var resp = await SendGetAsync($"{BaseUrl}/api/releases?artists={Uri.EscapeDataString(names)}", cts.Token);
                if (!resp.IsSuccessStatusCode) return new List<Track>();

                var json = await resp.Content.ReadAsStringAsync();
                var raw = JsonSerializer.Deserialize<List<ApiTrack>>(json, _jsonOpts);
                return raw != null && raw.Count > 0 ? MapApiTracks(raw) : new List<Track>();
            }
            catch { return new List<Track>(); }
        }

        /// <summary>
        /// Uses the same keys as ApiTrack, so TrackFromWire can read the dictionary back. Duration
        /// is truncated to whole seconds, and Genre and Tags are not written.
        /// </summary>
        public static Dictionary<string, object?> TrackToWire(Track t) => new()
        {
            ["id"] = t.Id, ["title"] = t.Title, ["artist"] = t.Artist,
            ["album"] = t.Album, ["img"] = t.CoverUrl, ["url"] = t.AudioUrl,
            ["duration"] = (int)t.Duration.TotalSeconds, ["durationStr"] = t.DurationStr,
            ["source"] = t.Source, ["color"] = t.Color, ["releaseDate"] = t.ReleaseDate,
            ["quality"] = t.Quality
        };

        /// <summary>JSON трека из того же формата ленты → Track (null, если не то).</summary>
        public static Track? TrackFromWire(System.Text.Json.JsonElement e)
        {
            // Any parse failure returns null. A successful parse goes through MapApiTracks, so the
            // same defaults apply, such as a new GUID for a missing id and 200 seconds for a
            // missing duration.
            try
            {
                var api = System.Text.Json.JsonSerializer.Deserialize<ApiTrack>(e.GetRawText(), _jsonOpts);
                if (api == null) return null;
                return MapApiTracks(new List<ApiTrack> { api }).FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// Has no catch, so network and parse errors reach the caller's own try. Returns null for a
        /// failed status or a non-null "error" member. Otherwise returns "result" if present, else
        /// the root.
        /// </summary>
        private static async Task<System.Text.Json.JsonElement?> GetYandexJsonAsync(
            string path,
            System.Threading.CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, YandexApi + path);
            request.Headers.UserAgent.ParseAdd("Soundy/1.0");
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await _http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;
            // The document is disposed when the method exits. Cloning copies the element out so it
            // stays readable afterwards.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = document.RootElement;
            if (root.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
                return null;
            return root.TryGetProperty("result", out var result) ? result.Clone() : root.Clone();
        }

        /// <summary>
        /// Tries each name in order, first as given and then with its first letter lower-cased, and
        /// the first hit wins. Example: "Artist" tries "Artist", then "artist". A non-object
        /// element yields false and a default value of kind Undefined.
        /// </summary>
        private static bool TryProperty(
            JsonElement element,
            out JsonElement value,
            params string[] names)
        {
            foreach (var name in names)
            {
                if (element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty(name, out value)) return true;
                var camelName = char.ToLowerInvariant(name[0]) + name[1..];
                if (element.ValueKind == JsonValueKind.Object &&
                    element.TryGetProperty(camelName, out value)) return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Strings are trimmed and numbers come back as raw text, which lets numeric ids be read as
        /// strings. An object is searched for a text, plainText or value member. Any other kind, or
        /// a missing property, gives "".
        /// </summary>
        private static string YandexText(JsonElement element, params string[] names)
        {
            if (!TryProperty(element, out var value, names)) return "";
            if (value.ValueKind == JsonValueKind.String) return value.GetString()?.Trim() ?? "";
            if (value.ValueKind == JsonValueKind.Number) return value.ToString();
            if (value.ValueKind == JsonValueKind.Object &&
                TryProperty(value, out var nested, "text", "plainText", "value"))
                return nested.ValueKind == JsonValueKind.String ? nested.GetString()?.Trim() ?? "" : "";
            return "";
        }

        /// <summary>
        /// Reads a number or a numeric string, clamping negatives to 0. Example: "12" gives 12. A
        /// number too large for int fails TryGetInt32, then fails int.TryParse, and ends as 0.
        /// </summary>
        private static int YandexInt(JsonElement element, params string[] names)
        {
            if (!TryProperty(element, out var value, names)) return 0;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
                return Math.Max(0, number);
            return int.TryParse(value.ToString(), out number) ? Math.Max(0, number) : 0;
        }

        /// <summary>
        /// Same as YandexInt for 64-bit values. A missing, negative or unparsable value gives 0.
        /// </summary>
        private static long YandexLong(JsonElement element, params string[] names)
        {
            if (!TryProperty(element, out var value, names)) return 0;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
                return Math.Max(0, number);
            return long.TryParse(value.ToString(), out number) ? Math.Max(0, number) : 0;
        }

        /// <summary>
        /// Accepts a bare array, or an object that wraps the array under one of the common list
        /// keys. The list is built eagerly, so callers can enumerate it more than once.
        /// </summary>
        private static IEnumerable<JsonElement> YandexArray(JsonElement element, params string[] names)
        {
            if (!TryProperty(element, out var value, names)) return Enumerable.Empty<JsonElement>();
            if (value.ValueKind == JsonValueKind.Array) return value.EnumerateArray().ToList();
            if (value.ValueKind == JsonValueKind.Object &&
                TryProperty(value, out var nested, "results", "items", "albums", "tracks", "artists") &&
                nested.ValueKind == JsonValueKind.Array)
                return nested.EnumerateArray().ToList();
            return Enumerable.Empty<JsonElement>();
        }

        private static string YandexCover(JsonElement element, params string[] names)
        {
            var cover = YandexText(element, names);
            if (cover.Length == 0 && TryProperty(element, out var coverElement, "cover") &&
                coverElement.ValueKind == JsonValueKind.Object)
                cover = YandexText(coverElement, "uri", "url", "ogImage");
            if (cover.Length == 0) return "";
            cover = cover.Replace("%%", "1000x1000", StringComparison.Ordinal);
            return cover.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? cover
                : "https://" + cover.TrimStart('/');
        }

        /// <summary>
        /// Joins artist names with ", ", skipping empty names and case-insensitive repeats. The
        /// result is "" when there are no artists.
        /// </summary>
        private static string YandexArtistNames(JsonElement element)
        {
            var names = YandexArray(element, "artists")
                .Select(artist => YandexText(artist, "name"))
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return string.Join(", ", names);
        }

        /// <summary>
        /// Lower-cases the name and keeps only letters and digits, so punctuation and spacing
        /// differences still match. Example: " Foo-Bar 2 " becomes "foobar2".
        /// </summary>
        private static string NormalizeArtistSearchName(string? value)
        {
            return new string((value ?? "").Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Searches Yandex for the artist and accepts only an exact normalized match on the name or
        /// an alias. It then fetches brief info, direct albums and similar artists together and
        /// assembles a page. If there are no popular tracks, it fetches the artist's track list
        /// instead. Returns null when there is no confident match or anything fails, which lets the
        /// backend page be used.
        /// </summary>
        private static async Task<ArtistPageData?> GetYandexArtistPageAsync(
            string name,
            System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                using var cts = System.Threading.CancellationTokenSource
                    .CreateLinkedTokenSource(cancellationToken);
                // The linked source ends on the caller's cancel or after 18 seconds, whichever
                // comes first. Every Yandex call below shares this one budget.
                cts.CancelAfter(TimeSpan.FromSeconds(18));
                var result = await GetYandexJsonAsync(
                    "/search?text=" + Uri.EscapeDataString(name) + "&type=artist&page=0",
                    cts.Token);
                if (!result.HasValue) return null;

                // Search results live in result.artists.results.
                var artistsContainer = TryProperty(result.Value, out var artists, "artists")
                    ? artists : default;
                // A missing "artists" member leaves a default element, which produces an empty
                // list and a null result below.
                var artistResults = YandexArray(artistsContainer, "results").ToList();
                var exactName = NormalizeArtistSearchName(name);
                // Only an exact normalized match counts, so a search that returns a different top
                // artist is rejected. FirstOrDefault on the struct gives a default element of kind
                // Undefined, which the next check catches.
                var candidate = artistResults.FirstOrDefault(artist =>
                    NormalizeArtistSearchName(YandexText(artist, "name")) == exactName ||
                    YandexArray(artist, "aliases", "dbAliases")
                        .Any(alias => NormalizeArtistSearchName(alias.ToString()) == exactName));
                if (candidate.ValueKind != JsonValueKind.Object)
                    return null;

                // Ids are often numbers; YandexText turns them into text.
                var artistId = YandexText(candidate, "id");
                if (artistId.Length == 0) return null;
                var encodedId = Uri.EscapeDataString(artistId);

                // These are independent of each other, so they are started together.
                var briefTask = GetYandexJsonAsync(
                    $"/artists/{encodedId}/brief-info", cts.Token);
                var albumsTask = GetYandexJsonAsync(
                    $"/artists/{encodedId}/direct-albums?page=0&page-size=100&sort-by=year", cts.Token);
                var similarTask = GetYandexJsonAsync(
                    $"/artists/{encodedId}/similar", cts.Token);
                // If any of the three calls throws, WhenAll rethrows and the catch returns null
                // for the whole page. A call that returns null is turned into a default element by
                // GetValueOrDefault, which the helpers treat as missing.
                await Task.WhenAll(briefTask, albumsTask, similarTask);
                var brief = (await briefTask).GetValueOrDefault();
                var albumsResult = (await albumsTask).GetValueOrDefault();
                var similarResult = (await similarTask).GetValueOrDefault();

                // Prefers the artist object from brief info. Falls back to the search hit when
                // that object is missing or not an object.
                var info = TryProperty(brief, out var briefArtist, "artist")
                    ? briefArtist : candidate;
                if (info.ValueKind != JsonValueKind.Object) info = candidate;

                // Tries the Open Graph-style images first, then the "cover" object.
                var image = YandexCover(info, "ogImage", "opImage");
                if (image.Length == 0) image = YandexCover(info, "cover");
                // A missing "counts" leaves a default element, so both counts below come out as 0.
                var counts = TryProperty(info, out var countsElement, "counts") ? countsElement : default;
                var genres = YandexArray(info, "genres")
                    .Select(value => value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() ?? "" : "")
                    .Where(value => value.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(10)
                    .ToList();
                // A hand-written description is preferred over the plain one.
                var bio = YandexText(info, "handMadeDescription");
                if (bio.Length == 0) bio = YandexText(info, "description");
                // Keeps only the first four characters, so a value shaped like YYYY-MM-DD becomes
                // YYYY.
                var careerStart = YandexText(info, "initDate");
                if (careerStart.Length > 4) careerStart = careerStart[..4];
                // At most two distinct countries or regions, later joined with " · ".
                var regions = YandexArray(info, "countries", "regions")
                    .Select(value => value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() ?? "" : "")
                    .Where(value => value.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(2)
                    .ToList();

                // If Yandex gives no name, the name that was searched is shown instead.
                var page = new ArtistPageData
                {
                    Id = "ym:" + artistId,
                    Name = YandexText(info, "name") is { Length: > 0 } realName ? realName : name,
                    Img = image,
                    Avatar = image,
                    TrackCount = YandexInt(counts, "tracks"),
                    AlbumCount = YandexInt(counts, "directAlbums", "albums"),
                    Bio = bio,
                    CareerStart = careerStart,
                    Country = string.Join(" · ", regions),
                    Source = "ym",
                    Tags = genres,
                    TopKind = "popular"
                };

                // Used as the artist for tracks that carry no artists list of their own.
                var artistNameForTracks = YandexText(info, "name");
                // Popular tracks come from brief info first, then from the artist object.
                // Unmappable entries are dropped and the list is capped at 20.
                var popularTracks = YandexArray(brief, "popularTracks").ToList();
                if (popularTracks.Count == 0) popularTracks = YandexArray(info, "popularTracks").ToList();
                page.Top = popularTracks
                    .Select(track => MapYandexTrack(track, artistNameForTracks))
                    .Where(track => track != null)
                    .Select(track => track!)
                    .Take(20)
                    .ToList();

                // Direct albums are preferred. The albums from brief info are used only when the
                // direct list is empty.
                var albums = YandexArray(albumsResult, "albums", "results", "items").ToList();
                if (albums.Count == 0) albums = YandexArray(brief, "albums").ToList();
                // Brief/direct album endpoints expose complementary data. Combine
                // them, then remove duplicates by id instead of trusting one shape.
                albums = YandexArray(brief, "lastReleases")
                    .Concat(albums)
                    .GroupBy(album => YandexText(album, "id"), StringComparer.OrdinalIgnoreCase)
                    .Where(group => group.Key.Length > 0)
                    .Select(group => group.First())
                    .ToList();
                // Entries without an id or title are skipped. Known release types get a localized
                // label; unknown types show their raw value.
                foreach (var album in albums)
                {
                    var albumId = YandexText(album, "id");
                    var title = YandexText(album, "title");
                    if (albumId.Length == 0 || title.Length == 0) continue;
                    var type = YandexText(album, "type");
                    page.Releases.Add(new ArtistRelease
                    {
                        Id = "ym:" + albumId,
                        Title = title,
                        Img = YandexCover(album, "coverUri", "ogImage"),
                        Date = YandexText(album, "releaseDate", "year", "originalReleaseYear"),
                        Type = type,
                        TypeLabel = type.ToLowerInvariant() switch
                        {
                            "single" => "Сингл",
                            "ep" => "EP",
                            "compilation" => "Сборник",
                            "album" => "Альбом",
                            _ => type
                        },
                        Source = "ym"
                    });
                }

                // Similar artists come from brief info first, else from the separate similar call,
                // capped at 12. An entry without a name is kept with an empty Name.
                var similarArtists = YandexArray(brief, "similarArtists").ToList();
                if (similarArtists.Count == 0) similarArtists = YandexArray(similarResult, "artists").ToList();
                foreach (var artist in similarArtists.Take(12))
                {
                    var relatedImage = YandexCover(artist, "ogImage", "opImage");
                    if (relatedImage.Length == 0) relatedImage = YandexCover(artist, "cover");
                    page.Related.Add(new RelatedArtist
                    {
                        Name = YandexText(artist, "name"),
                        Img = relatedImage
                    });
                }

                // With no popular tracks, the artist's own track list is fetched within the same
                // 18-second budget, and TopKind is set to mark it as a latest list instead of a
                // popular one.
                if (page.Top.Count == 0)
                {
                    var tracksResult = await GetYandexJsonAsync(
                        $"/artists/{encodedId}/tracks?page=0&page-size=30", cts.Token);
                    var fallbackTracks = tracksResult == null
                        ? Enumerable.Empty<JsonElement>()
                        : YandexArray(tracksResult.Value, "tracks", "results", "items");
                    page.Top = fallbackTracks
                        .Select(track => MapYandexTrack(track, artistNameForTracks))
                        .Where(track => track != null)
                        .Select(track => track!)
                        .Take(20)
                        .ToList();
                    page.TopKind = "latest";
                }

                return page;
            }
            catch (Exception ex)
            {
                // Cancellations land here too. The error is logged and null is returned, so
                // GetArtistPageAsync moves to the backend page.
                App.AppLog($"Yandex artist metadata unavailable ({name}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Unwraps an optional "track" member. Requires both a title and an id, and returns null
        /// otherwise. Artists fall back to fallbackArtist. A zero duration becomes 200 seconds, so
        /// DurationStr reads "3:20". AudioUrl uses the raw artist text, which may be empty, so the
        /// query is trimmed.
        /// </summary>
        private static Track? MapYandexTrack(JsonElement entry, string fallbackArtist = "")
        {
            var track = TryProperty(entry, out var wrapped, "track") ? wrapped : entry;
            if (track.ValueKind != JsonValueKind.Object) return null;
            var title = YandexText(track, "title", "name");
            if (title.Length == 0) return null;
            var artist = YandexArtistNames(track);
            if (artist.Length == 0) artist = fallbackArtist;
            var albumObject = YandexArray(track, "albums").FirstOrDefault();
            var album = YandexText(albumObject, "title");
            var cover = YandexCover(albumObject, "coverUri", "ogImage");
            if (cover.Length == 0) cover = YandexCover(track, "coverUri", "ogImage");
            var seconds = (int)Math.Clamp(YandexLong(track, "durationMs", "duration_ms") / 1000, 0, int.MaxValue);
            if (seconds == 0) seconds = 200;
            var id = YandexText(track, "id");
            if (id.Length == 0) return null;
            return new Track
            {
                Id = "ym:" + id,
                Title = title,
                Artist = artist.Length > 0 ? artist : "Неизвестный исполнитель",
                Album = album,
                CoverUrl = cover,
                Duration = TimeSpan.FromSeconds(seconds),
                DurationStr = FormatTime(seconds),
                Source = "ym",
                AudioUrl = BaseUrl + "/api/stream/yt?q=" + Uri.EscapeDataString(
                    (artist + " " + title).Trim())
            };
        }

        /// <summary>
        /// Fills defaults for missing fields: frame "none", presence "online", and shareListening
        /// true unless it is explicitly false. createdAt is read as Unix milliseconds in UTC;
        /// without it, the current time is used. Any exception makes the whole user null, for
        /// example a non-string badge, which makes GetString throw.
        /// </summary>
        private static PublicUser? ParsePublicUser(System.Text.Json.JsonElement e)
        {
            try
            {
                var user = new PublicUser
                {
                    Id = Str(e, "id"), Username = Str(e, "username"), Name = Str(e, "name"),
                    AvatarUrl = Str(e, "avatar").Length > 0
                        ? "https://music-backend.example" + Str(e, "avatar") : "",
                    Bio = Str(e, "bio"),
                    BannerUrl = Str(e, "banner").Length > 0
                        ? AuthService.ResolveAvatarUrl(Str(e, "banner")) : "",
                    AvatarFrame = Str(e, "avatarFrame").Length > 0 ? Str(e, "avatarFrame") : "none",
                    Presence = Str(e, "presence").Length > 0 ? Str(e, "presence") : "online",
                    StatusText = Str(e, "statusText"),
                    ShareListening = !e.TryGetProperty("shareListening", out var share) ||
                        share.ValueKind != System.Text.Json.JsonValueKind.False,
                    Badges = e.TryGetProperty("badges", out var badges) &&
                        badges.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? badges.EnumerateArray().Select(x => x.GetString() ?? "")
                            .Where(x => x.Length > 0).ToList()
                        : new System.Collections.Generic.List<string>(),
                    CreatedAt = e.TryGetProperty("createdAt", out var created) &&
                        created.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? DateTimeOffset.FromUnixTimeMilliseconds(created.GetInt64()).UtcDateTime
                        : DateTime.UtcNow
                };
                // Listening stats are read only when "music" is an object. Each stat is 0 or empty
                // unless it is present and numeric or an array.
                if (e.TryGetProperty("music", out var music) &&
                    music.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    user.TotalPlays = music.TryGetProperty("totalPlays", out var tp) &&
                        tp.ValueKind == System.Text.Json.JsonValueKind.Number ? tp.GetInt32() : 0;
                    user.UniqueTracks = music.TryGetProperty("uniqueTracks", out var ut) &&
                        ut.ValueKind == System.Text.Json.JsonValueKind.Number ? ut.GetInt32() : 0;
                    user.ListenedSeconds = music.TryGetProperty("listenedSeconds", out var ls) &&
                        ls.ValueKind == System.Text.Json.JsonValueKind.Number ? ls.GetDouble() : 0;
                    user.TopArtists = music.TryGetProperty("topArtists", out var arr) &&
                        arr.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? arr.EnumerateArray().Select(x => x.GetString() ?? "")
                            .Where(x => x.Length > 0).ToList()
                        : new System.Collections.Generic.List<string>();
                }
                return user;
            }
            catch { return null; }
        }

        /// <summary>«Добавь в друзья: @user» — поиск аккаунтов по имени-нику.</summary>
        public static async Task<List<PublicUser>> SearchUsersAsync(string query)
        {
            // Leading '@' and spaces are removed before the length check. Example: "@a" becomes
            // "a", so no request is sent and the result is empty.
            var q = (query ?? "").Trim().TrimStart('@');
            if (q.Length < 2) return new List<PublicUser>();
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                // 8-second limit. A failed status, a non-array reply or any exception gives an
                // empty list.
                using var resp = await SendGetAsync($"{BaseUrl}/api/users/search?q={Uri.EscapeDataString(q)}", cts.Token);
                if (!resp.IsSuccessStatusCode) return new List<PublicUser>();
                using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // Результат — массив профилей.
                return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array
                    ? doc.RootElement.EnumerateArray()
                        .Select(ParsePublicUser).Where(u => u != null).Select(u => u!).ToList()
                    : new List<PublicUser>();
            }
            catch { return new List<PublicUser>(); }
        }

        /// <summary>Профиль пользователя по имени-нику для экрана /u/&lt;ник&gt;.</summary>
        public static async Task<PublicUser?> GetUserAsync(string username)
        {
            // Expects a reply of the form {"user": {...}}. A missing "user" member, a failed
            // status or any exception, including a null username, returns null.
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var resp = await SendGetAsync($"{BaseUrl}/api/user/{Uri.EscapeDataString(username.TrimStart('@'))}", cts.Token);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                if (!doc.RootElement.TryGetProperty("user", out var u)) return null;
                return ParsePublicUser(u);
            }
            catch { return null; }
        }

        /// <summary>Страница артиста: сначала Яндекс Музыка, иначе бэкенд. Кэш 30 мин.</summary>
        public static async Task<ArtistPageData?> GetArtistPageAsync(string name)
        {
            // Races Yandex against the backend. When Yandex finishes first, its page wins and the
            // backend call is cancelled. When the backend finishes first with a page, Yandex gets
            // up to 2 more seconds to replace it. When the backend finishes first with null,
            // Yandex is awaited in full. Every non-null winner is cached for 30 minutes under the
            // untrimmed name.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // The lock covers only dictionary access and is never held across an await, since
            // continuations on other threads may write the cache.
            lock (_artistPages)
                if (_artistPages.TryGetValue(name, out var cached) &&
                    DateTime.UtcNow - cached.Item1 < TimeSpan.FromMinutes(30))
                    return cached.Item2;
            // Separate sources let either lookup be cancelled without touching the other.
            using var yandexCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(18));
            using var fallbackCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(40));
            var yandexTask = GetYandexArtistPageAsync(name.Trim(), yandexCts.Token);
            var fallbackTask = GetFallbackArtistPageAsync(name, fallbackCts.Token);

            // Whichever task finishes first decides the branch below.
            var first = await Task.WhenAny(yandexTask, fallbackTask);
            ArtistPageData? yandexPage = null;
            if (first == fallbackTask)
            {
                var fallbackPage = await fallbackTask;
                // With no backend page, Yandex is the only hope, so it is awaited without the
                // 2-second limit; its own 18-second budget still applies.
                if (fallbackPage == null) yandexPage = await yandexTask;
                else if (yandexTask.IsCompleted ||
                         await Task.WhenAny(yandexTask, Task.Delay(TimeSpan.FromSeconds(2))) == yandexTask)
                    yandexPage = await yandexTask;
                // Yandex is authoritative: covers, real counts and artist identity.
                // Only an empty Yandex response becomes a fallback to the old parser.
                if (yandexPage == null)
                {
                    // Stops a Yandex lookup that overran the 2-second grace period. Its eventual
                    // null result is discarded.
                    yandexCts.Cancel();
                    if (fallbackPage != null)
                        lock (_artistPages) _artistPages[name] = (DateTime.UtcNow, fallbackPage);
                    return fallbackPage;
                }
            }
            else yandexPage = await yandexTask;

            if (yandexPage != null)
            {
                // The backend call's catch turns this cancellation into a null result that nothing
                // reads.
                fallbackCts.Cancel();
                lock (_artistPages) _artistPages[name] = (DateTime.UtcNow, yandexPage);
                return yandexPage;
            }

            // Yandex failed or returned no confident artist: only then use the
            // backend parser.
            var fallback = await fallbackTask;
            // Null results are not cached, so the next request tries both sources again.
            if (fallback != null)
                lock (_artistPages) _artistPages[name] = (DateTime.UtcNow, fallback);
            return fallback;
        }

        /// <summary>
        /// Calls the backend artist page endpoint on the 150-second client, with a 40-second limit
        /// linked to the caller's token. The "info" object fills the header fields. Top tracks,
        /// more tracks, tags, releases and related artists come from the root.
        /// </summary>
        private static async Task<ArtistPageData?> GetFallbackArtistPageAsync(
            string name,
            System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // The backend lookup may take up to 40 s.
                using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source ends on the caller's cancel or after 40 seconds, whichever
                // comes first.
                cts.CancelAfter(TimeSpan.FromSeconds(40));
                using var resp = await SendSlowGetAsync($"{BaseUrl}/api/artist/page?name={Uri.EscapeDataString(name)}", cts.Token);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                // Without an "info" object there is nothing to show, so null is returned.
                if (!root.TryGetProperty("info", out var inf) || inf.ValueKind != JsonValueKind.Object)
                    return null;

                var page = new ArtistPageData
                {
                    Id = Str(inf, "id"), Name = Str(inf, "name"), Img = Str(inf, "img"), Banner = Str(inf, "banner"),
                    Avatar = Str(inf, "avatar")
                };
                // Each count is read only when numeric and defaults to 0. Here "albums" holds a
                // number, the album count.
                page.Fans = inf.TryGetProperty("fans", out var fa) && fa.ValueKind == JsonValueKind.Number ? fa.GetInt64() : 0;
                page.TrackCount = inf.TryGetProperty("trackCount", out var tc) && tc.ValueKind == JsonValueKind.Number ? tc.GetInt32() : 0;
                page.AlbumCount = inf.TryGetProperty("albums", out var al) && al.ValueKind == JsonValueKind.Number ? al.GetInt32() : 0;
                page.Bio = Str(inf, "bio");
                page.ProfileUrl = Str(inf, "profileUrl");
                page.Source = Str(inf, "source");
                // Tags come from the root, not from "info". They are de-duplicated with case
                // ignored and capped at 10.
                page.Tags = root.TryGetProperty("tags", out var tagsEl) && tagsEl.ValueKind == JsonValueKind.Array
                    ? tagsEl.EnumerateArray().Select(x => x.GetString() ?? "")
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(10)
                        .ToList()
                    : new List<string>();
                // A missing or empty topKind is reported as "popular".
                page.TopKind = Str(root, "topKind") is { Length: > 0 } topKind ? topKind : "popular";
                // "top" is deserialized whatever its kind. A non-array value makes deserialization
                // throw, and the catch returns null for the whole page.
                page.Top = root.TryGetProperty("top", out var topEl)
                    ? MapApiTracks(JsonSerializer.Deserialize<List<ApiTrack>>(topEl.GetRawText(), _jsonOpts) ?? new List<ApiTrack>())
                    : new List<Track>();
                page.More = root.TryGetProperty("more", out var moreEl) && moreEl.ValueKind == JsonValueKind.Array
                    ? MapApiTracks(JsonSerializer.Deserialize<List<ApiTrack>>(moreEl.GetRawText(), _jsonOpts) ?? new List<ApiTrack>())
                    : new List<Track>();

                // Refers to the same object as page, so the changes below affect the returned
                // page.
                var pages = page;
                // For SoundCloud pages without an "avatar" key, the image is treated as an avatar
                // and the banner image is cleared. The check tests only whether the key exists, so
                // an empty "avatar" string still prevents the swap.
                if (!inf.TryGetProperty("avatar", out _) &&
                    string.Equals(pages.Source, "sc", StringComparison.OrdinalIgnoreCase))
                {
                    pages.Avatar = pages.Img;
                    pages.Img = "";
                }
                // Release fields default to ""; a missing or empty source is labelled "Deezer".
                if (root.TryGetProperty("releases", out var relEl) && relEl.ValueKind == JsonValueKind.Array)
                    foreach (var r in relEl.EnumerateArray())
                        pages.Releases.Add(new ArtistRelease
                        {
                            Id = Str(r, "id"), Title = Str(r, "title"), Img = Str(r, "img"), Date = Str(r, "date"),
                            Type = Str(r, "type"), TypeLabel = Str(r, "typeLabel"), Source = Str(r, "source") is { Length: > 0 } s ? s : "Deezer"
                        });
                // A related artist's fan count is 0 unless the value is numeric.
                if (root.TryGetProperty("related", out var relEl2) && relEl2.ValueKind == JsonValueKind.Array)
                    foreach (var r in relEl2.EnumerateArray())
                        pages.Related.Add(new RelatedArtist
                        {
                            Name = Str(r, "name"), Img = Str(r, "img"),
                            Fans = r.TryGetProperty("fans", out var rf) && rf.ValueKind == JsonValueKind.Number ? rf.GetInt64() : 0
                        });
                return pages;
            }
            catch { return null; }
        }

        /// <summary>Альбом/сингл со страницы артиста для экрана /al/&lt;id&gt;.</summary>
        public static async Task<AlbumData?> GetAlbumAsync(string id)
        {
            // An id with the "ym:" prefix, case ignored, goes to Yandex with the prefix removed.
            // Example: "ym:123" calls GetYandexAlbumAsync("123"). Other ids go to the backend on
            // the slow client with a 60-second limit.
            if (string.IsNullOrWhiteSpace(id)) return null;
            if (id.StartsWith("ym:", StringComparison.OrdinalIgnoreCase))
                return await GetYandexAlbumAsync(id[3..]);
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
                using var resp = await SendSlowGetAsync($"{BaseUrl}/api/album/{Uri.EscapeDataString(id)}", cts.Token);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                // Album fields default to "". A "tracks" value that is not an array makes
                // deserialization throw, and the catch returns null.
                return new AlbumData
                {
                    Id = Str(root, "id"), Title = Str(root, "title"), Artist = Str(root, "artist"),
                    Img = Str(root, "img"), Date = Str(root, "date"), TypeLabel = Str(root, "typeLabel"),
                    Tracks = root.TryGetProperty("tracks", out var el)
                        ? MapApiTracks(JsonSerializer.Deserialize<List<ApiTrack>>(el.GetRawText(), _jsonOpts) ?? new List<ApiTrack>())
                        : new List<Track>()
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Fetches the album together with its tracks within 12 seconds. Tracks are taken from
        /// "volumes", an array of arrays flattened in order, or from a flat "tracks" list when
        /// volumes give nothing. Each track's Album is set to the album title.
        /// </summary>
        private static async Task<AlbumData?> GetYandexAlbumAsync(string id)
        {
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(12));
                var result = await GetYandexJsonAsync(
                    $"/albums/{Uri.EscapeDataString(id)}/with-tracks", cts.Token);
                if (!result.HasValue) return null;
                var album = result.Value;

                var tracks = new List<Track>();
                foreach (var volume in YandexArray(album, "volumes"))
                {
                    // Volumes that are not arrays are skipped.
                    if (volume.ValueKind == JsonValueKind.Array)
                        tracks.AddRange(volume.EnumerateArray()
                            .Select(track => MapYandexTrack(track, YandexArtistNames(album)))
                            .Where(track => track != null)
                            .Select(track =>
                            {
                                track!.Album = YandexText(album, "title");
                                return track!;
                            }));
                }
                // Only used when the volumes produced no tracks.
                if (tracks.Count == 0)
                    tracks.AddRange(YandexArray(album, "tracks")
                        .Select(track => MapYandexTrack(track, YandexArtistNames(album)))
                        .Where(track => track != null)
                        .Select(track =>
                        {
                            track!.Album = YandexText(album, "title");
                            return track!;
                        }));

                // Type matching here is exact and case-sensitive. Any unknown or missing type gets
                // the generic release label instead of its raw value.
                var type = YandexText(album, "type");
                return new AlbumData
                {
                    Id = "ym:" + id,
                    Title = YandexText(album, "title"),
                    Artist = YandexArtistNames(album),
                    Img = YandexCover(album, "coverUri", "ogImage"),
                    Date = YandexText(album, "releaseDate", "year"),
                    TypeLabel = type switch
                    {
                        "single" => "Сингл",
                        "ep" => "EP",
                        "album" => "Альбом",
                        "compilation" => "Сборник",
                        _ => "Релиз"
                    },
                    Tracks = tracks
                };
            }
            catch (Exception ex)
            {
                // The error is logged and null is returned, so the album screen shows nothing
                // instead of failing.
                App.AppLog($"Yandex album unavailable ({id}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns "" for a missing or non-string property. TryGetProperty throws when e is not an
        /// object, and callers rely on their surrounding catch for that case.
        /// </summary>
        private static string Str(System.Text.Json.JsonElement e, string name)
        {
            return e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                ? v.GetString() ?? "" : "";
        }

        /// <summary>Фоны карточек артистов одним запросом (имя → обложка).</summary>
        public static async Task<List<ArtistCardInfo>> GetArtistCardsAsync(IEnumerable<string> names)
        {
            // Sends all names in one request, joined with '|' after replacing any '|' inside a
            // name. Unlike GetArtistReleasesAsync, blank names are kept, so the joined text is
            // empty only for no names or a single empty one. Result is returned after the catch,
            // so cards parsed before an error are kept.
            var result = new List<ArtistCardInfo>();
            try
            {
                var joined = string.Join("|", names.Select(n => n.Replace("|", " ")));
                if (joined.Length == 0) return result;
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var resp = await SendGetAsync($"{BaseUrl}/api/artists?names={Uri.EscapeDataString(joined)}", cts.Token);
                if (!resp.IsSuccessStatusCode) return result;
                using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // A root that is not an array throws here, which gives an empty list. A bad
                // element further along stops the loop but keeps the earlier cards.
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var item = new ArtistCardInfo
                    {
                        Name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                        Img = el.TryGetProperty("img", out var im) ? im.GetString() ?? "" : "",
                        Fans = el.TryGetProperty("fans", out var f) && f.ValueKind == System.Text.Json.JsonValueKind.Number
                            ? f.GetInt64() : 0
                    };
                    // The optional latest release fills title, date, type and a playable track
                    // when "latest" is an object.
                    if (el.TryGetProperty("latest", out var le) && le.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        item.LatestTitle = le.TryGetProperty("title", out var lt) ? lt.GetString() : null;
                        item.LatestDate = le.TryGetProperty("date", out var ld) ? ld.GetString() : null;
                        item.LatestType = le.TryGetProperty("type", out var lty) ? lty.GetString() : null;
                        if (le.TryGetProperty("track", out var lp) && lp.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            var api = System.Text.Json.JsonSerializer.Deserialize<ApiTrack>(lp.GetRawText(), _jsonOpts);
                            if (api != null) item.LatestTrack = MapApiTracks(new List<ApiTrack> { api }).FirstOrDefault();
                        }
                    }
                    // Cards without a name are dropped.
                    if (!string.IsNullOrWhiteSpace(item.Name)) result.Add(item);
                }
            }
            catch { /* пусто — UI просто не рисует фоны */ }
            return result;
        }

        // ---------- Чарт ----------
        public static async Task<List<Track>> GetTrendingReleasesAsync()
        {
            // 1. Бэкенд — приоритетный источник.
            try
            {
                // The backend gets 6 seconds. A non-empty list is returned as is, while an empty
                // list or any failure moves on to the parsers.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
                using var resp = await SendGetAsync($"{BaseUrl}/api/trending", cts.Token);
                if (resp.IsSuccessStatusCode)
                {
                    var json = await resp.Content.ReadAsStringAsync();
                    var raw = JsonSerializer.Deserialize<List<ApiTrack>>(json, _jsonOpts);
                    if (raw != null && raw.Count > 0)
                        return MapApiTracks(raw);
                }
            }
            catch { /* сервер недоступен — fallback ниже */ }

            // 2. Fallback при недоступности сервера — прямые парсеры бесплатных API.
            try
            {
                // Fallback order is SoundCloud first, then YouTube, each with a fixed chart query.
                // The first non-empty result wins.
                var parsed = await SoundCloudParserService.SearchAsync("чарт хиты 2026");
                if (parsed.Count > 0) return parsed;
            }
            catch { }

            try
            {
                var yt = await YouTubeParserService.SearchAsync("чарт хиты 2026");
                if (yt.Count > 0) return yt;
            }
            catch { }

            return new List<Track>();
        }

        // ---------- Импорт плейлиста ----------
        public static async Task<ImportPlaylistResult?> ImportPlaylistAsync(string playlistUrl)
        {
            // Yandex Music links are read directly first. A Yandex result with no tracks, or a
            // null one, falls through to the backend importer. Backend error replies become an
            // InvalidOperationException carrying the server's message for the caller. Any other
            // failure returns null.
            if (string.IsNullOrWhiteSpace(playlistUrl)) return null;
            var yandexPath = GetYandexPlaylistApiPath(playlistUrl);
            if (yandexPath != null)
            {
                var yandexImport = await ImportYandexPlaylistAsync(yandexPath);
                if (yandexImport?.Tracks is { Count: > 0 }) return yandexImport;
            }
            try
            {
                // No token is passed, so only the slow client's 150-second timeout limits this
                // call.
                using var resp = await SendSlowGetAsync($"{BaseUrl}/api/playlist/import?url={Uri.EscapeDataString(playlistUrl)}");
                // The body is read before the status check so that an error reply's JSON can
                // supply the message.
                var json = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    var message = "Сервис не смог прочитать эту ссылку.";
                    try
                    {
                        using var errorDoc = JsonDocument.Parse(json);
                        if (errorDoc.RootElement.TryGetProperty("error", out var errorElement) &&
                            errorElement.ValueKind == JsonValueKind.String)
                            message = errorElement.GetString() ?? message;
                    }
                    catch { }
                    // Thrown inside the try but let through by the first catch, which rethrows it.
                    // The generic catch would otherwise turn it into null.
                    throw new InvalidOperationException(message);
                }

                var raw = JsonSerializer.Deserialize<ApiPlaylistImport>(json, _jsonOpts);
                if (raw == null) return null;

                // A null tracks list maps to an empty list of tracks.
                var tracks = MapApiTracks(raw.tracks ?? new List<ApiTrack>());

                // When the backend omits source, title or cover, they fall back to YouTube, a
                // generic title and an empty cover. A track count of 0 or less falls back to the
                // number of mapped tracks.
                return new ImportPlaylistResult
                {
                    Source = raw.source ?? "YouTube",
                    Title = raw.title ?? "Импортированный плейлист",
                    CoverUrl = raw.coverUrl ?? "",
                    TrackCount = raw.trackCount > 0 ? raw.trackCount : tracks.Count,
                    Tracks = tracks
                };
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns a Yandex API path for a music.yandex host on one of the listed domains, or any
        /// subdomain of one, and null for anything else. Example: "/playlists/abc" maps to
        /// "/playlist/abc", and "/users/u/playlists/5" keeps its shape. The path is unescaped, then
        /// each segment is escaped again. A relative or malformed URL throws in the Uri
        /// constructor, and the catch returns null.
        /// </summary>
        private static string? GetYandexPlaylistApiPath(string playlistUrl)
        {
            try
            {
                var uri = new Uri(playlistUrl);
                var host = uri.Host.ToLowerInvariant();
                if (!System.Text.RegularExpressions.Regex.IsMatch(host,
                        @"(^|\.)music\.yandex\.(ru|com|by|kz|uz|am)$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return null;

                var path = Uri.UnescapeDataString(uri.AbsolutePath);
                var sharedPlaylist = System.Text.RegularExpressions.Regex.Match(path,
                    @"^/playlists/([^/]+)(?:/|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (sharedPlaylist.Success)
                    return "/playlist/" + Uri.EscapeDataString(sharedPlaylist.Groups[1].Value);

                var userPlaylist = System.Text.RegularExpressions.Regex.Match(path,
                    @"^/users/([^/]+)/playlists/([^/]+)(?:/|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (userPlaylist.Success)
                    return "/users/" + Uri.EscapeDataString(userPlaylist.Groups[1].Value) +
                           "/playlists/" + Uri.EscapeDataString(userPlaylist.Groups[2].Value);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Takes 20 seconds at most. Unwraps an optional "playlist" member and maps tracks with no
        /// fallback artist. Returns null when no track maps, so the backend importer runs. The
        /// cover falls back to the first track's cover, and the count is the larger of the reported
        /// and mapped numbers.
        /// </summary>
        private static async Task<ImportPlaylistResult?> ImportYandexPlaylistAsync(string apiPath)
        {
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                var result = await GetYandexJsonAsync(apiPath, cts.Token);
                if (!result.HasValue) return null;
                var playlist = result.Value;
                if (TryProperty(playlist, out var nested, "playlist") &&
                    nested.ValueKind == JsonValueKind.Object)
                    playlist = nested;

                var tracks = YandexArray(playlist, "tracks")
                    .Select(entry => MapYandexTrack(entry))
                    .Where(track => track != null)
                    .Select(track => track!)
                    .ToList();
                if (tracks.Count == 0) return null;

                var count = YandexInt(playlist, "trackCount", "track_count");
                return new ImportPlaylistResult
                {
                    Source = "Яндекс Музыка",
                    Title = YandexText(playlist, "title") is { Length: > 0 } title
                        ? title : "Плейлист Яндекс Музыки",
                    CoverUrl = YandexCover(playlist, "cover", "ogImage") is { Length: > 0 } cover
                        ? cover : tracks[0].CoverUrl,
                    TrackCount = Math.Max(count, tracks.Count),
                    Tracks = tracks
                };
            }
            catch (Exception ex)
            {
                App.AppLog($"Yandex playlist import unavailable: {ex.Message}");
                return null;
            }
        }

        // ---------- VK «Моя музыка» ----------
        public static async Task<List<Track>> GetVkMyMusicAsync(int limit = 100, int offset = 0)
        {
            // Without a VK token no request is made. SendGetAsync attaches the token as a bearer
            // header, and only the 25-second client timeout applies.
            if (string.IsNullOrEmpty(VkAuthService.Token)) return new List<Track>();
            try
            {
                using var resp = await SendGetAsync($"{BaseUrl}/api/vk/my?limit={limit}&offset={offset}");
                if (!resp.IsSuccessStatusCode) return new List<Track>();
                var json = await resp.Content.ReadAsStringAsync();
                var raw = JsonSerializer.Deserialize<List<ApiTrack>>(json, _jsonOpts);
                return raw == null ? new List<Track>() : MapApiTracks(raw);
            }
            catch { return new List<Track>(); }
        }

        // ---------- Общий маппер треков ----------
        private static List<Track> MapApiTracks(List<ApiTrack> raw)
        {
            // Fills defaults for each raw track. A missing id gets a new GUID on every mapping. A
            // duration of 0 or less becomes 200, and a missing durationStr then gives "3:20". A
            // blank album shows the quality. A null url becomes "" through ResolveAudioUrl. A
            // blank color falls back to a fixed blue.
            return raw.Select(r => {
                var dur = r.duration > 0 ? r.duration : 200;
                return new Track
                {
                    Id         = r.id ?? Guid.NewGuid().ToString(),
                    Title      = r.title ?? "",
                    Artist     = r.artist ?? "",
                    // Пустой альбом — fallback на качество.
                    Album      = string.IsNullOrWhiteSpace(r.album) ? (r.quality ?? "") : r.album!,
                    CoverUrl   = r.img  ?? string.Empty,
                    AudioUrl   = ResolveAudioUrl(r.url!),
                    Duration   = TimeSpan.FromSeconds(dur),
                    DurationStr = !string.IsNullOrWhiteSpace(r.durationStr) ? r.durationStr! : FormatTime(dur),
                    Quality    = r.quality ?? "",
                    ReleaseDate = r.releaseDate ?? "",
                    Genre      = r.genre ?? "",
                    Tags       = r.tags is { Count: > 0 } ? r.tags! : ParseTrackTags(r.tag_list),
                    Color      = !string.IsNullOrWhiteSpace(r.color) ? r.color! : "#3b82f6",
                    Source     = r.source  ?? ""
                };
            }).ToList();
        }

        // ---------- Backend reachability ----------
        public static async Task<bool> IsBackendReachableAsync()
        {
            // Calls _http directly, so no bearer header is sent. The limit is 4 seconds, and any
            // non-success status counts as unreachable, the same as a timeout.
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4));
                using var resp = await _http.GetAsync($"{BaseUrl}/api/health", cts.Token);
                if (resp.IsSuccessStatusCode) return true;
            }
            catch { /* лёг запрос — считаем офлайн */ }
            return false;
        }

        /// <summary>
        /// Minutes are not wrapped into hours. Example: 200 gives "3:20", and 3725 gives "62:05".
        /// </summary>
        private static string FormatTime(int totalSeconds)
        {
            var m = totalSeconds / 60;
            var s = totalSeconds % 60;
            return $"{m}:{s:00}";
        }

        /// <summary>
        /// Quoted phrases become one tag and everything else splits on whitespace. Duplicates are
        /// removed with case ignored, and the first spelling is kept. Example: rock "hip hop" Rock
        /// gives ["rock", "hip hop"].
        /// </summary>
        private static List<string> ParseTrackTags(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return new List<string>();
            return System.Text.RegularExpressions.Regex.Matches(value, "\"([^\"]+)\"|(\\S+)")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                .Where(tag => !string.IsNullOrWhiteSpace(tag))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Курированные/тематические плейлисты SoundCloud с бэкенда.</summary>
        public static async Task<List<Playlist>> GetCuratedSoundCloudPlaylistsAsync()
        {
            // Only the client's 25-second timeout applies. A missing id gets a new GUID, and a
            // count of 0 falls back to the number of included tracks.
            try
            {
                using var resp = await SendGetAsync($"{BaseUrl}/api/soundcloud/curated-playlists");
                if (!resp.IsSuccessStatusCode) return new List<Playlist>();
                var json = await resp.Content.ReadAsStringAsync();
                var raw = JsonSerializer.Deserialize<List<ApiCuratedPlaylist>>(json, _jsonOpts);
                if (raw == null) return new List<Playlist>();
                return raw.Select(p => new Playlist
                {
                    Id = p.id ?? Guid.NewGuid().ToString("N"),
                    Title = p.title ?? "Плейлист",
                    CoverUrl = p.coverUrl ?? "",
                    TrackCount = p.trackCount > 0 ? p.trackCount : (p.tracks?.Count ?? 0),
                    Tracks = MapApiTracks(p.tracks ?? new List<ApiTrack>())
                }).ToList();
            }
            catch { return new List<Playlist>(); }
        }

        /// <summary>
        /// Shared by the curated and search playlist endpoints. trackCount is 0 when absent.
        /// </summary>
        private class ApiCuratedPlaylist
        {
            [JsonPropertyName("id")] public string? id { get; set; }
            [JsonPropertyName("title")] public string? title { get; set; }
            [JsonPropertyName("subtitle")] public string? subtitle { get; set; }
            [JsonPropertyName("coverUrl")] public string? coverUrl { get; set; }
            [JsonPropertyName("trackCount")] public int trackCount { get; set; }
            [JsonPropertyName("tracks")] public List<ApiTrack>? tracks { get; set; }
        }

        /// <summary>SoundCloud playlist search via the backend — returns Playlist objects without tracks.</summary>
        public static async Task<List<Playlist>> SearchSoundCloudPlaylistsAsync(string query)
        {
            // Nothing is cached here, and every call hits the backend. Tracks are never mapped,
            // even if the reply includes them, so TrackCount is all the caller gets, and it may be
            // 0.
            if (string.IsNullOrWhiteSpace(query)) return new List<Playlist>();
            try
            {
                using var resp = await SendGetAsync($"{BaseUrl}/api/soundcloud/playlists?q={Uri.EscapeDataString(query)}");
                if (!resp.IsSuccessStatusCode) return new List<Playlist>();
                var json = await resp.Content.ReadAsStringAsync();
                var raw = JsonSerializer.Deserialize<List<ApiCuratedPlaylist>>(json, _jsonOpts);
                if (raw == null) return new List<Playlist>();
                return raw.Select(p => new Playlist
                {
                    Id = p.id ?? Guid.NewGuid().ToString("N"),
                    Title = p.title ?? "Плейлист",
                    CoverUrl = p.coverUrl ?? "",
                    TrackCount = p.trackCount,
                    Tracks = new List<Track>()
                }).ToList();
            }
            catch { return new List<Playlist>(); }
        }

        // --- API модели для импорта ---
        private class ApiPlaylistImport
        {
            /// <summary>
            /// A missing trackCount deserializes as 0, and ImportPlaylistAsync then uses the number
            /// of mapped tracks.
            /// </summary>
            [JsonPropertyName("source")] public string? source { get; set; }
            [JsonPropertyName("title")] public string? title { get; set; }
            [JsonPropertyName("coverUrl")] public string? coverUrl { get; set; }
            [JsonPropertyName("trackCount")] public int trackCount { get; set; }
            [JsonPropertyName("tracks")] public List<ApiTrack>? tracks { get; set; }
        }
    }
}
