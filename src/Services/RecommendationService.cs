/*
 * Fetches similar artists and tracks from the app's music API and maps them into Track and Artist
 * models for the player and the main view model. FetchSimilarTracksAsync and
 * FetchStationTracksAsync return mapped tracks directly and return an empty list on any failure.
 * UpdateRecommendationsForTrackAsync instead pushes its results into MainViewModel through
 * ApplyToViewModel, and falls back to Last.fm similar artists when the API call does not succeed.
 * All of these share one HttpClient, one response shape and the same mapping defaults.
 * GetPersonalizedReleasesAsync picks up to three seed artists, searches their singles in parallel
 * and refreshes the new-releases list, touching view-model collections only inside dispatcher
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SoundyNative.Models;
using SoundyNative.ViewModels;
using Microsoft.UI.Dispatching;

namespace SoundyNative.Services
{
    public static class RecommendationService
    {
        /// <summary>
        /// One client is shared by every request in this class, created with a ten-second TimeSpan.
        /// </summary>
        private static readonly HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(10));

        /// <summary>
        /// Holds the trimmed artist of the last recommendation request, so repeated calls for the
        /// same artist (compared ignoring case) are skipped.
        /// </summary>
        private static string _lastRecommendedArtist = null;

        /// <summary>
        /// Raised on the UI dispatcher after ApplyToViewModel runs, even when neither list was
        /// changed.
        /// </summary>
        public static event Action? RecommendationsUpdated;

        /// <summary>
        /// Response shape shared by the /api/similar and /api/station endpoints. The station path
        /// reads only Tracks.
        /// </summary>
        private class ApiSimilarResponse
        {
            [JsonPropertyName("artists")]
            public List<ApiSimilarArtist>? Artists { get; set; }

            [JsonPropertyName("tracks")]
            public List<ApiSimilarTrack>? Tracks { get; set; }
        }

        private class ApiSimilarArtist
        {
            [JsonPropertyName("name")]
            public string? Name { get; set; }

            [JsonPropertyName("img")]
            public string? Img { get; set; }

            /// <summary>
            /// Kept as a string and copied as-is into Artist.Followers.
            /// </summary>
            [JsonPropertyName("followers")]
            public string? Followers { get; set; }
        }

        private class ApiSimilarTrack
        {
            [JsonPropertyName("id")]
            public string? Id { get; set; }

            [JsonPropertyName("title")]
            public string? Title { get; set; }

            [JsonPropertyName("artist")]
            public string? Artist { get; set; }

            [JsonPropertyName("album")]
            public string? Album { get; set; }

            [JsonPropertyName("img")]
            public string? Img { get; set; }

            [JsonPropertyName("url")]
            public string? Url { get; set; }

            [JsonPropertyName("source")]
            public string? Source { get; set; }

            /// <summary>
            /// Length in seconds. Zero or a negative value makes the mappers substitute 180
            /// seconds.
            /// </summary>
            [JsonPropertyName("duration")]
            public int Duration { get; set; }

            [JsonPropertyName("durationStr")]
            public string? DurationStr { get; set; }

            [JsonPropertyName("quality")]
            public string? Quality { get; set; }

            [JsonPropertyName("tags")]
            public List<string>? Tags { get; set; }

            /// <summary>
            /// A single whitespace-separated string, with quotes around multi-word tags. ParseTags
            /// reads it only when Tags is null or empty.
            /// </summary>
            [JsonPropertyName("tag_list")]
            public string? TagList { get; set; }
        }

        public static async Task<List<Track>> FetchSimilarTracksAsync(string artist)
        {
            // Blank input never reaches the network.
            if (string.IsNullOrWhiteSpace(artist))
                return new List<Track>();

            try
            {
                string url = $"{MusicApiService.BaseUrl}/api/similar?artist={Uri.EscapeDataString(artist)}";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                var token = VkAuthService.Token;
                // The bearer header is added only when a token exists, so anonymous requests still
                // go out.
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using var resp = await _http.SendAsync(request);
                // Any failure path, including a non-success status, null JSON or an exception,
                // yields an empty list rather than null.
                if (!resp.IsSuccessStatusCode)
                    return new List<Track>();

                var jsonStr = await resp.Content.ReadAsStringAsync();
                var data = JsonSerializer.Deserialize<ApiSimilarResponse>(jsonStr, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (data?.Tracks == null)
                    return new List<Track>();

                var results = new List<Track>();

                foreach (var apiTrack in data.Tracks)
                {
                    // Tracks without a title are dropped, so the result can be shorter than the
                    // server list.
                    if (string.IsNullOrWhiteSpace(apiTrack.Title)) continue;

                    // For example, Duration 0 becomes 180, which the DurationStr fallback below
                    // formats as "3:00". Duration 245 would give "4:05".
                    int duration = apiTrack.Duration > 0 ? apiTrack.Duration : 180;
                    string streamUrl = apiTrack.Url ?? "";
                    // A server-relative path such as "/stream/x" is made absolute by prefixing
                    // BaseUrl. Any other value, including an empty string, is kept as given.
                    if (streamUrl.StartsWith("/"))
                        streamUrl = $"{MusicApiService.BaseUrl}{streamUrl}";

                    // Missing ids get "sim_" plus eight random hex digits, so repeated calls give
                    // different ids for the same track. A missing artist falls back to the queried
                    // name, and a missing album falls back to the quality text.
                    results.Add(new Track
                    {
                        Id = apiTrack.Id ?? $"sim_{Guid.NewGuid().ToString("N").Substring(0, 8)}",
                        Title = apiTrack.Title,
                        Artist = apiTrack.Artist ?? artist,
                        Album = !string.IsNullOrWhiteSpace(apiTrack.Album) ? apiTrack.Album : (apiTrack.Quality ?? string.Empty),
                        CoverUrl = apiTrack.Img ?? string.Empty,
                        AudioUrl = streamUrl,
                        Duration = TimeSpan.FromSeconds(duration),
                        DurationStr = !string.IsNullOrWhiteSpace(apiTrack.DurationStr)
                            ? apiTrack.DurationStr
                            : $"{duration / 60}:{duration % 60:00}",
                        Quality = apiTrack.Quality ?? "YouTube Music",
                        Genre = "Радио",
                        Tags = apiTrack.Tags != null && apiTrack.Tags.Count > 0 ? apiTrack.Tags : ParseTags(apiTrack.TagList),
                        Source = apiTrack.Source ?? string.Empty
                    });
                }

                return results;
            }
            catch
            {
                return new List<Track>();
            }
        }

        /// <summary>
        /// Загружает треки станции «Моя волна» из SoundCloud по SC-ID исполнителей и q-запросам.
        /// </summary>
        public static async Task<List<Track>> FetchStationTracksAsync(IEnumerable<string> scIds, IEnumerable<string> queries, int limit = 40)
        {
            // Blank ids are removed before joining, so ["12", " ", "34"] becomes "12,34".
            var idsStr = string.Join(",", scIds.Where(i => !string.IsNullOrWhiteSpace(i)));
            // Queries are joined with ";;". Any ";;" inside a query is replaced by a space so the
            // server split stays unambiguous, so ["a;;b", "c"] becomes "a b;;c".
            var qStr = string.Join(";;", queries.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Replace(";;", " ")));
            // With nothing to ask for, no request is made.
            if (idsStr.Length == 0 && qStr.Length == 0)
                return new List<Track>();

            try
            {
                // Unlike the similar endpoint, this request carries no Authorization header.
                string url = $"{MusicApiService.BaseUrl}/api/station?ids={Uri.EscapeDataString(idsStr)}&q={Uri.EscapeDataString(qStr)}&limit={limit}";
                using var resp = await _http.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return new List<Track>();

                var jsonStr = await resp.Content.ReadAsStringAsync();
                var data = JsonSerializer.Deserialize<ApiSimilarResponse>(jsonStr, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (data?.Tracks == null) return new List<Track>();

                var results = new List<Track>();
                foreach (var apiTrack in data.Tracks)
                {
                    if (string.IsNullOrWhiteSpace(apiTrack.Title)) continue;

                    int duration = apiTrack.Duration > 0 ? apiTrack.Duration : 180;
                    string streamUrl = apiTrack.Url ?? "";
                    if (streamUrl.StartsWith("/"))
                        streamUrl = $"{MusicApiService.BaseUrl}{streamUrl}";

                    results.Add(new Track
                    {
                        Id = apiTrack.Id ?? $"st_{Guid.NewGuid().ToString("N").Substring(0, 8)}",
                        Title = apiTrack.Title,
                        Artist = apiTrack.Artist ?? "",
                        Album = !string.IsNullOrWhiteSpace(apiTrack.Album) ? apiTrack.Album : (apiTrack.Quality ?? string.Empty),
                        CoverUrl = apiTrack.Img ?? string.Empty,
                        AudioUrl = streamUrl,
                        Duration = TimeSpan.FromSeconds(duration),
                        DurationStr = !string.IsNullOrWhiteSpace(apiTrack.DurationStr)
                            ? apiTrack.DurationStr
                            : $"{duration / 60}:{duration % 60:00}",
                        Quality = apiTrack.Quality ?? "SoundCloud",
                        Genre = "Станция",
                        Tags = apiTrack.Tags != null && apiTrack.Tags.Count > 0 ? apiTrack.Tags : ParseTags(apiTrack.TagList),
                        Source = apiTrack.Source ?? "sc"
                    });
                }

                return results;
            }
            catch
            {
                return new List<Track>();
            }
        }

        public static async Task UpdateRecommendationsForTrackAsync(Track? track)
        {
            // A null track or a blank artist leaves the view model untouched and raises no event.
            if (track == null || string.IsNullOrWhiteSpace(track.Artist))
                return;

            string artistName = track.Artist.Trim();

            // This check runs before any request, so two quick calls for the same artist produce
            // only one request.
            if (string.Equals(_lastRecommendedArtist, artistName, StringComparison.OrdinalIgnoreCase))
                return;

            // The artist is recorded before the request. It stays recorded whatever the outcome,
            // so a failed lookup for this artist is not repeated until a different artist comes
            // in.
            _lastRecommendedArtist = artistName;

            try
            {
                // The current track id is also sent, which FetchSimilarTracksAsync does not send.
                string url = $"{MusicApiService.BaseUrl}/api/similar?artist={Uri.EscapeDataString(artistName)}&id={Uri.EscapeDataString(track.Id ?? "")}";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                var token = VkAuthService.Token;
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using var resp = await _http.SendAsync(request);
                if (resp.IsSuccessStatusCode)
                {
                    var jsonStr = await resp.Content.ReadAsStringAsync();
                    var data = JsonSerializer.Deserialize<ApiSimilarResponse>(jsonStr, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    // Non-null data counts as success even when both lists are empty. The method
                    // then applies nothing and returns without trying Last.fm.
                    if (data != null)
                    {
                        var newArtists = new List<Artist>();
                        if (data.Artists != null && data.Artists.Count > 0)
                        {
                            foreach (var sim in data.Artists)
                            {
                                if (string.IsNullOrWhiteSpace(sim.Name)) continue;
                                newArtists.Add(new Artist
                                {
                                    Id = $"sim_{Guid.NewGuid().ToString("N").Substring(0, 8)}",
                                    Name = sim.Name,
                                    AvatarUrl = sim.Img ?? string.Empty,
                                    Followers = sim.Followers ?? string.Empty,
                                    Bio = string.Empty,
                                    TracksCount = 0
                                });
                            }
                        }

                        var newTracks = new List<Track>();
                        if (data.Tracks != null && data.Tracks.Count > 0)
                        {
                            foreach (var apiTrack in data.Tracks)
                            {
                                if (string.IsNullOrWhiteSpace(apiTrack.Title)) continue;

                                int duration = apiTrack.Duration > 0 ? apiTrack.Duration : 180;
                                string streamUrl = apiTrack.Url ?? "";
                                if (streamUrl.StartsWith("/"))
                                    streamUrl = $"{MusicApiService.BaseUrl}{streamUrl}";

                                newTracks.Add(new Track
                                {
                                    Id = apiTrack.Id ?? $"sim_{Guid.NewGuid().ToString("N").Substring(0, 8)}",
                                    Title = apiTrack.Title,
                                    Artist = apiTrack.Artist ?? artistName,
                                    Album = !string.IsNullOrWhiteSpace(apiTrack.Album) ? apiTrack.Album : (apiTrack.Quality ?? "Official Release"),
                                    CoverUrl = apiTrack.Img ?? string.Empty,
                                    AudioUrl = streamUrl,
                                    Duration = TimeSpan.FromSeconds(duration),
                                    DurationStr = !string.IsNullOrWhiteSpace(apiTrack.DurationStr)
                                        ? apiTrack.DurationStr
                                        : $"{duration / 60}:{duration % 60:00}",
                                    Quality = apiTrack.Quality ?? "YouTube Music",
                                    Genre = "Рекомендация",
                                    Source = apiTrack.Source ?? string.Empty
                                });
                            }
                        }

                        ApplyToViewModel(newArtists, newTracks);
                        return; // Success from our custom API!
                    }
                }
            }
            catch
            {
            }

            // Fallback to Last.fm HTTP if custom API fails or is unreachable
            try
            {
                // Reached after a non-success status, an exception, or a null deserialization
                // result. It asks for at most eight similar artists.
                string lastFmUrl = $"http://ws.audioscrobbler.com/2.0/?method=artist.getsimilar&artist={Uri.EscapeDataString(artistName)}&api_key=YOUR_LASTFM_API_KEY&format=json&limit=8";
                using var lfmResp = await _http.GetAsync(lastFmUrl);
                if (lfmResp.IsSuccessStatusCode)
                {
                    var json = await lfmResp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    // Any missing property or non-array value skips the update silently. Parse
                    // errors are swallowed by the catch below.
                    if (doc.RootElement.TryGetProperty("similarartists", out var simArtist) &&
                        simArtist.TryGetProperty("artist", out var artistsArray) &&
                        artistsArray.ValueKind == JsonValueKind.Array)
                    {
                        var lfmNewArtists = new List<Artist>();
                        foreach (var item in artistsArray.EnumerateArray())
                        {
                            // A name property that is not a string would make GetString throw,
                            // which ends the whole fallback through the catch.
                            string name = item.TryGetProperty("name", out var n) ? n.GetString() : null;
                            if (string.IsNullOrWhiteSpace(name)) continue;
                            lfmNewArtists.Add(new Artist
                            {
                                Id = $"sim_{Guid.NewGuid().ToString("N").Substring(0, 8)}",
                                Name = name,
                                AvatarUrl = string.Empty,
                                Followers = string.Empty,
                                Bio = string.Empty,
                                TracksCount = 0
                            });
                        }

                        // Last.fm only supplies artists, so the track list passed on is empty and
                        // the wave queue is left as it is.
                        if (lfmNewArtists.Count > 0)
                        {
                            ApplyToViewModel(lfmNewArtists, new List<Track>());
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static void ApplyToViewModel(List<Artist> newArtists, List<Track> newTracks)
        {
            // All collection changes are queued onto the UI dispatcher. When App.DispatcherQueue
            // is null, nothing is applied and the event does not fire.
            App.DispatcherQueue?.TryEnqueue(() =>
            {
                var vm = MainViewModel.Instance;
                if (vm == null) return;

                // An empty list keeps the current artists instead of clearing them.
                if (newArtists.Count > 0)
                {
                    vm.PopularArtists.Clear();
                    foreach (var a in newArtists)
                        vm.PopularArtists.Add(a);
                }

                // Upcoming wave tracks are replaced only while the wave is inactive and its queue
                // is empty, so an active or queued wave is never overwritten.
                if (newTracks.Count > 0 && !vm.IsWaveActive && vm.WaveUpcomingTracks.Count == 0)
                {
                    // Each track is filtered through WaveService.ShouldKeepTrack with null for its
                    // other three arguments. If all are filtered out, the queue stays empty.
                    var filtered = newTracks.Where(t => WaveService.ShouldKeepTrack(t, null, null, null)).ToList();
                    if (filtered.Count > 0)
                    {
                        vm.WaveUpcomingTracks.Clear();
                        foreach (var t in filtered)
                            vm.WaveUpcomingTracks.Add(t);
                    }
                }

                RecommendationsUpdated?.Invoke();
            });
        }

        /// <summary>
        /// Возвращает персонализированный список новинок, основанный на предпочтениях пользователя:
        /// 1. Определяет любимых и часто слушаемых исполнителей пользователя.
        /// 2. Ищет их синглы и отбирает подходящие для подборки треки.
        /// 3. Обновляет список новинок в главной модели представления.
        /// </summary>
        public static async Task<List<Track>> GetPersonalizedReleasesAsync()
        {
            var vm = MainViewModel.Instance;
            var result = new List<Track>();
            // Stops the same Track instance from being added twice, as judged by Track's equality.
            // Add also requires WaveService.IsNicheDiscoveryCandidate.
            var seen = new System.Collections.Generic.HashSet<Track>();

            void Add(Track t)
            {
                if (WaveService.IsNicheDiscoveryCandidate(t) && seen.Add(t))
                    result.Add(t);
            }

            try
            {
                var topArtists = new List<string>();
                
                // 1. Любимые исполнители (лайки)
                if (vm != null)
                {
                    // Liked artists are added first. Because Distinct below keeps the first
                    // occurrence, they win over play-count and history artists. "Soundy" is
                    // excluded in every source.
                    topArtists.AddRange(vm.LikedTracks
                        .Select(t => t.Artist?.Trim())
                        .OfType<string>()
                        .Where(a => a.Length > 0 && !a.Equals("Soundy", StringComparison.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase));
                }
                
                // 2. Топ исполнителей из статистики воспроизведения
                var topPlayCounts = WaveService.Profile.ArtistPlayCounts
                    .OrderByDescending(kv => kv.Value)
                    .Select(kv => kv.Key?.Trim())
                    .OfType<string>()
                    .Where(a => a.Length > 0 && !a.Equals("Soundy", StringComparison.OrdinalIgnoreCase));
                topArtists.AddRange(topPlayCounts);
                
                // 3. Исполнители из истории последних прослушиваний
                if (vm != null)
                {
                    topArtists.AddRange(vm.RecentlyPlayed
                        .Select(t => t.Artist?.Trim())
                        .OfType<string>()
                        .Where(a => a.Length > 0 && !a.Equals("Soundy", StringComparison.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase));
                }

                // Выбираем топ-3 уникальных любимца пользователя
                var seedArtists = topArtists.Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
                
                // Если пользователь новый, берем рандомных из курированного списка
                if (seedArtists.Count == 0)
                {
                    var rand = new Random();
                    // New users with no history get three curated artists in random order.
                    seedArtists = WaveService.CuratedSeedArtists.OrderBy(_ => rand.Next()).Take(3).ToList();
                }

                // Ищем синглы для каждого любимого артиста одновременно (до 24 результатов)
                var tasks = seedArtists.Select(artist => (artist, task: MusicApiService.SearchAsync(artist + " single", "all"))).ToList();
                // Waits at most 4.5 seconds. Searches still running are not cancelled, and their
                // results are skipped below because IsCompletedSuccessfully is false.
                await Task.WhenAny(Task.WhenAll(tasks.Select(x => x.task)), Task.Delay(4500));

                foreach (var (artist, task) in tasks)
                {
                    if (task.IsCompletedSuccessfully && task.Result != null)
                    {
                        foreach (var t in task.Result)
                        {
                            var artKey = WaveService.NormalizeKey(artist);
                            var artKeyResult = WaveService.NormalizeKey(t.Artist);
                            // A result is kept when either normalized artist key contains the
                            // other, ignoring case. Empty keys on either side reject the result.
                            if (artKey.Length > 0 && artKeyResult.Length > 0 &&
                                (artKeyResult.Contains(artKey, StringComparison.OrdinalIgnoreCase) || 
                                 artKey.Contains(artKeyResult, StringComparison.OrdinalIgnoreCase)))
                            {
                                Add(t);
                                // The 24 cap is checked after each add and leaves only this seed
                                // artist's loop.
                                if (result.Count >= 24) break;
                            }
                        }
                    }
                }
            }
            catch { }

            if (vm != null)
            {
                App.DispatcherQueue?.TryEnqueue(() =>
                {
                    // When nothing new was found, up to 16 current releases that still pass the
                    // niche filter are saved before Clear, since Clear would empty their source.
                    var oldItems = result.Count == 0 ? vm.NewReleases.Where(WaveService.IsNicheDiscoveryCandidate).Take(16).ToList() : new List<Track>();
                    vm.NewReleases.Clear();
                    
                    var items = result.Count > 0 ? result : oldItems;
                    // The list shows at most 16 tracks, while the full result, which can hold
                    // more, is returned to the caller.
                    var takeList = items.Take(16);
                    foreach (var t in takeList)
                    {
                        vm.NewReleases.Add(t);
                    }
                });
            }

            return result;
        }

        private static List<string> ParseTags(string? tags)
        {
            if (!string.IsNullOrWhiteSpace(tags))
            {
                // Matches either a quoted phrase, whose text is in group 1, or a bare token, in
                // group 2. For example, rock "hip hop" Rock gives ["rock", "hip hop"], because
                // duplicates are dropped ignoring case and the first spelling is kept.
                return Regex.Matches(tags, "\"([^\"]+)\"|(\\S+)")
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                    .Where(tag => !string.IsNullOrWhiteSpace(tag))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            return new List<string>();
        }
    }
}
