using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SoundyNative.Models;

namespace SoundyNative.Services
{
    /// <summary>
    /// Resolves a playable audio stream for any track, server-first.
    ///
    /// Architecture: the thin native client prefers the backend's stream endpoints,
    /// which resolve and proxy YouTube/SoundCloud sources server-side.
    /// </summary>
    public static class StreamResolver
    {
        /// <summary>Hard cap on resolving one track. The YouTube search and the SoundCloud
        /// parser fallback share the same clock, so a stalled lookup fails in time.</summary>
        private static readonly TimeSpan LookupBudget = TimeSpan.FromSeconds(6);
        /// <summary>
        /// Lifetime given to freshly resolved media found by the parser fallback.
        /// </summary>
        private static readonly TimeSpan SignedUrlTtl = TimeSpan.FromMinutes(10);
        // The first dictionary holds full resolver results (returned for instant replay);
        // the second is a coalescing barrier so concurrent requests for one track share a
        // single in-flight lookup instead of fanning out into several simultaneous lookups.
        private static readonly ConcurrentDictionary<string, ResolvedStream> _cache = new ConcurrentDictionary<string, ResolvedStream>();
        private static readonly ConcurrentDictionary<string, Lazy<Task<ResolvedStream>>> _inFlight = new ConcurrentDictionary<string, Lazy<Task<ResolvedStream>>>();

        /// <summary>Quality tier selected in Settings.</summary>
        private static string Tier => SettingsService.Settings.QualityTier;

        /// <summary>
        /// Cache key for a track's stream. The pick depends on the selected quality, so the
        /// tier is part of the key.
        /// </summary>
        private static string CacheKey(Track t) => t.Id + "::" + Tier;

        /// <summary>
        /// The trailing slash is removed so Base + "/api/..." never produces "//api".
        /// </summary>
        private static string Base => MusicApiService.BaseUrl.TrimEnd('/');

        /// <summary>
        /// A non-http AudioUrl counts as local only if the file exists on disk now, so a moved file
        /// falls back to remote resolution.
        /// </summary>
        public static bool IsLocal(Track t)
            => MusicSource.Normalize(t.Source) == "local"
               || (!string.IsNullOrEmpty(t.AudioUrl)
                   && !t.AudioUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                   && System.IO.File.Exists(t.AudioUrl));

        /// <summary>Canonical 11-char YouTube video id, or null. Honours the "ytm:"/"yt:" id
        /// prefixes and ytimg cover URLs.</summary>
        public static string YouTubeId(Track t)
        {
            var raw = t.Id ?? "";
            if (raw.StartsWith("ytm:", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("yt:", StringComparison.OrdinalIgnoreCase))
            {
                // This cuts at the first colon, so both "ytm:" and "yt:" prefixes are removed.
                // "ytm:abcdefghijk" gives "abcdefghijk".
                var bare = raw.Substring(raw.IndexOf(':') + 1);
                return Regex.IsMatch(bare, "^[\\w-]{11}$") ? bare : null;
            }
            var src = MusicSource.Normalize(t.Source);
            if (src != "yt" && src != "ytm") return null;
            // A bare 11-char id is accepted only when the source is yt or ytm, so other providers'
            // ids of that shape are not misread.
            if (Regex.IsMatch(raw, "^[\\w-]{11}$")) return raw;
            if (!string.IsNullOrEmpty(t.CoverUrl))
            {
                // ytimg thumbnail: .../vi/{id}/hqdefault.jpg or .../vi_webp/{id}/...
                var m = Regex.Match(t.CoverUrl, "/vi(?:_webp)?/([\\w-]{11})/");
                if (m.Success) return m.Groups[1].Value;
            }
            return null;
        }

        /// <summary>Numeric SoundCloud track id, or null if this track has no resolvable SC id.</summary>
        public static string SoundCloudId(Track t)
        {
            var raw = t.Id ?? "";
            if (raw.StartsWith("sc:", StringComparison.OrdinalIgnoreCase))
                raw = raw.Substring(3);
            else if (MusicSource.Normalize(t.Source) != "sc")
                return null;
            raw = raw.Trim();
            // "sc:12345" gives "12345". An id with any non-digit, after trimming, is rejected.
            return Regex.IsMatch(raw, @"^\d+$") ? raw : null;
        }

        /// <summary>
        /// Compact "yt:"/"sc:"-prefixed provider id for the backend,
        /// or null when the track has no server-resolvable id.
        /// </summary>
        public static string ServerRef(Track t)
        {
            var yt = YouTubeId(t);
            // YouTube is checked first, so it wins when both ids resolve.
            if (yt != null) return "yt:" + yt;
            var sc = SoundCloudId(t);
            return sc == null ? null : "sc:" + sc;
        }

        /// <summary>Strips any stale "quality=" from a stream URL before appending the current
        /// tier, so re-appending does not stack duplicate quality parameters.</summary>
        public static string WithQuality(string url)
        {
            // This removes an existing quality parameter and the separator after it.
            // "x?quality=a&id=5" becomes "x?id=5", and "x?id=5&quality=a" becomes "x?id=5&" before
            // the trim. Both then end as "x?id=5&quality={tier}".
            url = Regex.Replace(url, @"([?&])quality=[^&]*&?", "$1");
            // A leftover trailing '&' or '?' is trimmed so the next separator is never doubled,
            // e.g. "x?" becomes "x" and then "x?quality={tier}".
            url = url.TrimEnd('&', '?');
            return url + (url.Contains('?') ? "&" : "?") + "quality=" + Tier;
        }

        public static string ServerYouTubeUrl(string ytId)
            => WithQuality(Base + "/api/stream/yt?id=" + Uri.EscapeDataString(ytId));

        public static string ServerSoundCloudUrl(string scId)
            => WithQuality(Base + "/api/stream/sc?id=" + Uri.EscapeDataString(scId));

        private static string ServerSoundCloudByUrl(string url)
            => WithQuality(Base + "/api/stream/sc?url=" + Uri.EscapeDataString(url));

        public static ResolvedStream TryResolveFast(Track track)
        {
            // A null track resolves to null rather than throwing.
            if (track == null) return null;
            if (IsLocal(track))
                return new ResolvedStream(track.AudioUrl, true, false, DateTime.MaxValue);

            // Tracks without an id never read the cache, because their key would not identify
            // them.
            if (!string.IsNullOrEmpty(track.Id)
                && _cache.TryGetValue(CacheKey(track), out var cachedStream))
            {
                // An expired entry is removed so the caller falls through to a fresh resolution
                // instead of replaying a stale URL.
                if (cachedStream.ExpiresUtc > DateTime.UtcNow)
                    return cachedStream;
                _cache.TryRemove(CacheKey(track), out _);
            }

            var raw = track.AudioUrl ?? "";
            var isHttp = raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                         || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            // A Yandex relay search URL is skipped: the full lookup resolves the real
            // YouTube/SoundCloud source.
            if (MusicSource.Normalize(track.Source) == "ym"
                && raw.Contains("/api/stream/yt?q=", StringComparison.OrdinalIgnoreCase))
                return null;

            // The server already resolved a stream for this track — normalize its host to
            // the configured backend (a stale "localhost" host left in history fails on any
            // non-local machine) and ride the current tier.
            if (isHttp && raw.Contains("/api/stream/", StringComparison.OrdinalIgnoreCase))
            {
                var rebased = Regex.Replace(raw,
                    @"^https?://(localhost|127\.0\.0\.1)(:\d+)?", Base, RegexOptions.IgnoreCase);
                return new ResolvedStream(WithQuality(rebased), false, true, DateTime.MaxValue);
            }

            // Prefer the server-proxied source we already know.
            var yt = YouTubeId(track);
            if (yt != null)
                return new ResolvedStream(ServerYouTubeUrl(yt), false, true, DateTime.MaxValue);
            var sc = SoundCloudId(track);
            if (sc != null)
                return new ResolvedStream(ServerSoundCloudUrl(sc), false, true, DateTime.MaxValue);

            if (isHttp)
            {
                // External track with a resolved direct URL: SoundCloud HLS goes back through
                // the server (the client cannot parse HLS); plain media files play directly.
                var isSoundCloudStream = raw.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
                          || raw.Contains("soundcloud.com/", StringComparison.OrdinalIgnoreCase);
                // HLS cannot be played by the client, so even a known direct URL goes back through
                // the server.
                if (isSoundCloudStream) return new ResolvedStream(ServerSoundCloudByUrl(raw), false, true, DateTime.MaxValue);

                // Plain audio-file extensions.
                if (Regex.IsMatch(raw, @"\.(mp3|m4a|aac|flac|ogg|opus|wav)(\?|$)", RegexOptions.IgnoreCase)
                    || raw.Contains("vkuseraudio.net", StringComparison.OrdinalIgnoreCase)
                    || raw.Contains("vk.me", StringComparison.OrdinalIgnoreCase)
                    || raw.Contains("sndcdn.com", StringComparison.OrdinalIgnoreCase))
                    return new ResolvedStream(raw, false, false, DateTime.MaxValue);
            }

            // Null tells ResolveAsync to run the full lookup.
            return null;
        }

        public static async Task<ResolvedStream> ResolveAsync(Track track, CancellationToken ct)
        {
            if (track == null)
                return null;

            var fast = TryResolveFast(track);
            if (fast != null)
                return fast;

            // The key includes the current tier. "sc:42" at tier T gives "sc:42::T", so changing
            // quality misses old entries.
            var key = CacheKey(track);
            // An empty id is sent straight to a lookup and skips the barrier. Otherwise every
            // id-less track would share the key "::tier" and wait on one another's lookup.
            if (string.IsNullOrEmpty(track.Id))
                return await LookupAsync(track, key).WaitAsync(ct).ConfigureAwait(false);
            // Under a race, GetOrAdd may build more than one Lazy, but only the stored one is ever
            // read. Its Value therefore starts at most one LookupAsync per key.
            var lookup = _inFlight.GetOrAdd(key, _ => new Lazy<Task<ResolvedStream>>(() => LookupAsync(track, key)));
            // WaitAsync lets this caller stop waiting on cancellation without cancelling
            // the shared lookup for the other waiters.
            return await lookup.Value.WaitAsync(ct).ConfigureAwait(false);
        }

        /// <summary>The actual server/parser lookup, run at most once per track via the
        /// coalescing barrier in <see cref="ResolveAsync"/>.</summary>
        private static async Task<ResolvedStream> LookupAsync(Track track, string key)
        {
            // The budget starts when the lookup does, not when a waiter joins. A late waiter
            // therefore gets whatever time is left.
            using var budget = new CancellationTokenSource(LookupBudget);
            try
            {
                // Yandex: search YouTube for "{artist} {title}" and take the first hit with
                // a video id, before falling back to SoundCloud's own catalog.
                if (MusicSource.Normalize(track.Source) == "ym")
                {
                    var query = (track.Artist + " " + track.Title).Trim();
                    var candidates = await YouTubeParserService.SearchAsync(query, "tracks")
                        .WaitAsync(budget.Token).ConfigureAwait(false);
                    // The first search result that yields a video id wins, even if earlier results
                    // have none.
                    var yt = candidates.Select(YouTubeId).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
                    if (!string.IsNullOrWhiteSpace(yt))
                    {
                        var stream = new ResolvedStream(ServerYouTubeUrl(yt), false, true, DateTime.MaxValue);
                        // This entry has no expiry. It leaves the cache only through Invalidate or
                        // when the tier, and with it the key, changes.
                        _cache[key] = stream;
                        App.AppLog($"StreamResolver: resolved Yandex track '{track.Title}' to YouTube Music id {yt}");
                        return stream;
                    }
                    var scg = await SoundCloudParserService.ResolveExternalTrackAudioAsync(
                        track.Title, track.Artist, (int)track.Duration.TotalSeconds, 12, budget.Token)
                        .ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(scg))
                    {
                        // HLS playlists and soundcloud.com page URLs go through the server proxy,
                        // and anything else plays directly. Either result expires after
                        // SignedUrlTtl, so TryResolveFast drops it and a later call looks it up
                        // again.
                        var stream = scg.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
                            || scg.Contains("soundcloud.com/", StringComparison.OrdinalIgnoreCase)
                            ? new ResolvedStream(ServerSoundCloudByUrl(scg), false, true, DateTime.UtcNow + SignedUrlTtl)
                            : new ResolvedStream(scg, false, false, DateTime.UtcNow + SignedUrlTtl);
                        _cache[key] = stream;
                        return stream;
                    }
                    return null;
                }

                var url = await SoundCloudParserService
                    .ResolveExternalTrackAudioAsync(track.Title, track.Artist, (int)track.Duration.TotalSeconds, 0, budget.Token)
                    .ConfigureAwait(false);
                // An empty result is not cached, so the next attempt looks it up again.
                if (string.IsNullOrEmpty(url))
                    return null;

                var resolved = url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
                               || url.Contains("soundcloud.com/", StringComparison.OrdinalIgnoreCase)
                    ? new ResolvedStream(ServerSoundCloudByUrl(url), false, true, DateTime.UtcNow + SignedUrlTtl)
                    : new ResolvedStream(url, false, false, DateTime.UtcNow + SignedUrlTtl);
                _cache[key] = resolved; // Store full resolution for instant replay
                return resolved;
            }
            catch (OperationCanceledException)
            {
                // The budget tripped — report it as a failed lookup rather than letting
                // the cancellation escape as an unhandled exception.
                App.AppLog($"StreamResolver: lookup for '{track.Title}' ran out of its {LookupBudget.TotalSeconds:0}s budget");
                return null;
            }
            finally
            {
                // Whatever the outcome, release the barrier so a later attempt runs fresh.
                _inFlight.TryRemove(key, out _);
            }
        }

        public static void Invalidate(Track track)
        {
            if (track == null || string.IsNullOrEmpty(track.Id)) return;
            _cache.TryRemove(CacheKey(track), out _);
        }

        /// <summary>
        /// Find an alternative working stream for a track whose current one failed mid-play.
        /// Only the SoundCloud parser fallback is consulted: unlike <see cref="ResolveAsync"/>,
        /// the fast path serves server proxies that share the same broken upstream, so a
        /// fast-path result would just fail the same way.
        /// </summary>
        public static async Task<ResolvedStream> ResolveAlternativeAsync(Track track, CancellationToken ct)
        {
            // Capped like the regular lookup, so a stalled parser does not hang recovery
            // until the caller gives up.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends on either the caller's token or the budget. Both surface as
            // OperationCanceledException and return null.
            budget.CancelAfter(LookupBudget);
            try
            {
                var directId = SoundCloudId(track);
                if (directId != null)
                {
                    var directUrl = await SoundCloudParserService.ResolveDirectAudioUrlAsync(directId, budget.Token).ConfigureAwait(false);
                    // Only ".m3u8" routes through the proxy here. Any other direct URL plays as
                    // returned.
                    return string.IsNullOrEmpty(directUrl)
                        ? null
                        : directUrl.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
                            ? new ResolvedStream(ServerSoundCloudByUrl(directUrl), false, true, DateTime.UtcNow + SignedUrlTtl)
                            : new ResolvedStream(directUrl, false, false, DateTime.UtcNow + SignedUrlTtl);
                }

                // The text search needs the track length to disambiguate same-named
                // uploads and compilations; without it a broken stream is not recoverable.
                var expectedDurationSeconds = (int)track.Duration.TotalSeconds;
                // A zero or negative length, e.g. an unknown duration, means no text search is
                // attempted.
                if (expectedDurationSeconds <= 0)
                    return null;
                var url = await SoundCloudParserService
                    .ResolveExternalTrackAudioAsync(track.Title, track.Artist, expectedDurationSeconds, 6, budget.Token)
                    .ConfigureAwait(false);
                return string.IsNullOrEmpty(url)
                    ? null
                    : url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
                        ? new ResolvedStream(ServerSoundCloudByUrl(url), false, true, DateTime.UtcNow + SignedUrlTtl)
                        : new ResolvedStream(url, false, false, DateTime.UtcNow + SignedUrlTtl);
            }
            catch (OperationCanceledException)
            {
                // Treated as "no alternative" by the caller instead of killing the app.
                return null;
            }
        }
    }
}
