/*
 * Keeps likes, playlists, listening history and a taste profile in step with a server-side
 * journal. Local edits arrive through the Record methods, which queue one Change per collection
 * and id in State.Pending, persist it, and re-arm a debounce timer; a periodic timer also triggers
 * passes. SyncNowAsync posts the pending changes with the journal cursor, removes what it sent,
 * stores the returned cursor, and applies the returned changes on the UI thread with _applying
 * set, so its own collection edits are not queued again. Per-user files hold the state and the
 * likes, and they are reloaded on account change. Init must run first, because most members
 * dereference _vm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SoundyNative.Models;
using SoundyNative.ViewModels;

namespace SoundyNative.Services;

/// <summary>
/// Облачная синхронизация пользовательских данных: лайки, плейлисты, история прослушиваний и «Моя волна».
/// Клиент только помечает локальные изменения как «грязные»; сервер соберёт их в журнал и раздаст всем устройствам.
/// </summary>
public static class SyncService
{
    private const string Api = "https://music-sync.example/api/sync";

    /// <summary>
    /// One client is created with a 45-second span and reused for every sync request.
    /// </summary>
    private static readonly HttpClient _http = NetworkService.CreateHttpClient(TimeSpan.FromSeconds(45));
    /// <summary>
    /// StatePath and LikesPath prefix each file name in this folder with the current user id.
    /// </summary>
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soundy", "UserData");

    /// <summary>
    /// _debounce is replaced on every Schedule call, so a burst of edits produces a single pass
    /// after the last delay; _periodic fires 8 seconds after Init and then every two minutes.
    /// </summary>
    private static Timer? _debounce, _periodic;
    private static MainViewModel? _vm;
    /// <summary>
    /// The whole object is swapped by LoadForUser. It is also the lock for Pending, so code that
    /// captured the old instance can detect a user switch by reference.
    /// </summary>
    private static State _state = new();
    private static string _userId = "guest";
    /// <summary>
    /// _applying makes the Record methods ignore calls while this class edits collections itself;
    /// _readOnly blocks syncing and every file write.
    /// </summary>
    private static bool _applying, _readOnly;
    // Один синк за раз: иначе два перекрывающихся запроса получили бы один и тот же снимок журнала
    private static readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>Когда последний раз успешно прошли синхронизацию (null — ни разу с этого запуска).</summary>
    public static DateTime? LastSyncedAt { get; private set; }

    /// <summary>Срабатывает после каждого успешного прохода синхронизации.</summary>
    public static event Action? Synced;

    /// <summary>
    /// Loads the current user's data. In a test run it then sets read-only and returns before
    /// subscribing to user changes or starting the periodic timer.
    /// </summary>
    public static void Init(MainViewModel vm)
    {
        _vm = vm;
        LoadForUser();

        if (Environment.GetEnvironmentVariable("SOUNDY_TEST") == "1")
        {
            _readOnly = true;  // проверочный запуск не должен гоняться с рабочим экземпляром
            return;
        }

        // OnUserChanged edits view-model collections, so it is queued onto the dispatcher instead
        // of running on the raising thread.
        AuthService.UserChanged += () => App.DispatcherQueue?.TryEnqueue(OnUserChanged);
        // The task is discarded; SyncNowAsync catches its own exceptions and returns at once if
        // another pass holds the gate.
        _periodic = new Timer(_ => _ = SyncNowAsync(), null, TimeSpan.FromSeconds(8), TimeSpan.FromMinutes(2));
    }

    // ---------------- смена аккаунта ----------------

    private static string StatePath => Path.Combine(Dir, _userId + "_sync.json");
    private static string LikesPath => Path.Combine(Dir, _userId + "_likes.json");

    /// <summary>
    /// Reloads data for the account now reported by AuthService and schedules a quick pass.
    /// </summary>
    private static void OnUserChanged()  // UI-поток
    {
        // The guest's likes must be copied now, because LoadForUser clears LikedTracks.
        var carried = _vm.LikedTracks.ToList();   // что гость успел лайкнуть до входа
        // This is read before LoadForUser replaces _userId.
        bool wasGuest = _userId == "guest";

        LoadForUser();

        // LastSeq 0 means no pass has finished for this account, or its state file was missing or
        // unreadable, so the whole local library becomes the starting point.
        if (AuthService.IsSignedIn && _state.LastSeq == 0)
        {
            // Вошли впервые: вся имеющаяся библиотека для аккаунта — точка отсчёта.
            // Гостевые лайки переносим владельцу аккаунта, чтобы не потерялись.
            if (wasGuest)
            {
                // Matches decides duplicates; only guest likes with no match in the account's list
                // are added.
                foreach (var t in carried)
                    if (!_vm.LikedTracks.Any(x => x.Matches(t)))
                    { t.IsLiked = true; _vm.LikedTracks.Add(t); }
            }
            // Queue is used directly rather than RecordLike, and it skips local-file tracks.
            foreach (var t in _vm.LikedTracks) Queue("likes", t, false);
            foreach (var p in PlaylistService.GetAllPlaylists()) QueuePlaylist(p);
            var baseAt = Now();
            int i = 0;
            // History gets timestamps one second apart in list order. With baseAt 1,000,000, the
            // first three tracks get 1,000,000, 999,000 and 998,000, so the newest stays first.
            foreach (var t in _vm.RecentlyPlayed.Take(100)) QueuePlay(t, baseAt - (i++ * 1000L));
            QueueStats();
            SaveLikes();
        }

        // This runs on sign-out too; SyncNowAsync then returns early because nobody is signed in.
        Schedule(TimeSpan.FromSeconds(1));
    }

    private static void LoadForUser()
    {
        _userId = AuthService.GetCurrentUserId();
        // A missing or unparsable file yields an empty State with LastSeq 0.
        try { _state = File.Exists(StatePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new() : new(); }
        catch { _state = new(); }

        // The flag stays set while the liked list is rebuilt, so any Record call triggered
        // meanwhile is ignored.
        _applying = true;
        try
        {
            // Flags on the previous user's track objects are cleared before those objects leave
            // the list.
            foreach (var t in _vm.LikedTracks) t.IsLiked = false;
            _vm.LikedTracks.Clear();
            if (File.Exists(LikesPath))
                foreach (var t in JsonSerializer.Deserialize<List<Track>>(File.ReadAllText(LikesPath)) ?? new())
                { t.IsLiked = true; _vm.LikedTracks.Add(t); }
        }
        catch { }
        finally { _applying = false; }
    }

    // ---------------- приём локальных изменений ----------------

    public static void RecordLike(Track t, bool liked)
    {
        if (_applying) return;
        // The likes file is written on every call, not only on sync.
        SaveLikes();
        // Unliking sends a deletion for the track's key instead of removing the entry from
        // Pending.
        Queue("likes", t, deleted: !liked);
        Schedule(TimeSpan.FromSeconds(3));
    }

    public static void RecordPlaylist(Playlist p)
    {
        if (_applying) return;
        QueuePlaylist(p);
        Schedule(TimeSpan.FromSeconds(3));
    }

    public static void RecordPlaylistDeleted(string id)
    {
        if (_applying || string.IsNullOrEmpty(id)) return;
        Enqueue(new Change { Col = "playlists", Id = id, Deleted = true, ModifiedAt = Now() });
        Schedule(TimeSpan.FromSeconds(3));
    }

    public static void RecordPlay(Track t)
    {
        // Local files are never synced.
        if (_applying || IsLocalFile(t)) return;
        QueuePlay(t, Now());
        // Историю и вкусы подождём немного — чтобы не слать на каждый переключённый трек
        Schedule(TimeSpan.FromSeconds(20));
    }

    public static void RecordStats()
    {
        if (_applying) return;
        QueueStats();
        Schedule(TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Every stats change uses the same id, so only the latest profile stays pending.
    /// </summary>
    private static void QueueStats() =>
        Enqueue(new Change { Col = "stats", Id = "profile", Data = Json(WaveService.Profile), ModifiedAt = Now() });

    private static void Queue(string col, Track t, bool deleted)
    {
        if (IsLocalFile(t)) return;
        // The id is Key(t), so the same song from different sources collapses into one entry.
        Enqueue(new Change { Col = col, Id = Key(t), Data = Json(new { track = MusicApiService.TrackToWire(t) }), Deleted = deleted, ModifiedAt = Now() });
    }

    private static void QueuePlay(Track t, long at)
    {
        // The local play time is recorded, so ApplyHistory ignores a remote entry that is not
        // newer. ModifiedAt is the play time, not the queueing time.
        _state.PlayedAt[Key(t)] = at;
        Enqueue(new Change { Col = "history", Id = Key(t), Data = Json(new { track = MusicApiService.TrackToWire(t), playedAt = at }), ModifiedAt = at });
    }

    private static void QueuePlaylist(Playlist p)
    {
        // Local tracks are dropped from the payload; a null track list is sent as empty.
        var tracks = (p.Tracks ?? new List<Track>()).Where(t => !IsLocalFile(t)).Select(MusicApiService.TrackToWire).ToList();
        Enqueue(new Change { Col = "playlists", Id = p.Id, Data = Json(new { title = p.Title, cover = p.CoverUrl, tracks }), ModifiedAt = Now() });
    }

    private static void Enqueue(Change c)
    {
        lock (_state)
        {
            // Only the latest change per collection and id is kept. Liking and then unliking a
            // track before a pass leaves a single deletion.
            _state.Pending.RemoveAll(x => x.Col == c.Col && x.Id == c.Id);
            _state.Pending.Add(c);
        }
        SaveState();
    }

    private static void Schedule(TimeSpan delay)
    {
        // The earlier timer is disposed, so the newest delay always wins. A like (3 s) followed by
        // a play (20 s) pushes the like's sync to 20 s.
        _debounce?.Dispose();
        _debounce = new Timer(_ => _ = SyncNowAsync(), null, delay, Timeout.InfiniteTimeSpan);
    }

    // ---------------- обмен с сервером ----------------

    public static async Task SyncNowAsync()
    {
        var token = AuthService.Token;
        // The token is read once, so the header uses the same value that passed this check.
        if (_readOnly || string.IsNullOrEmpty(token) || !AuthService.IsSignedIn) return;
        // With a zero timeout the call never waits. A concurrent trigger just returns and relies
        // on a later timer.
        if (!await _gate.WaitAsync(0)) return;   // уже идёт синк — эта попытка лишняя
        try
        {
            var state = _state;
            List<Change> sending;
            // Pending is copied under the lock because Record calls can enqueue from other threads
            // during the request.
            lock (state) sending = state.Pending.ToList();

            var body = new
            {
                since = state.LastSeq,
                changes = sending.Select(c => new { col = c.Col, id = c.Id, data = c.Data, deleted = c.Deleted, modifiedAt = c.ModifiedAt })
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, Api);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            req.Headers.Add("X-Soundy-Token", token);

            using var resp = await _http.SendAsync(req);
            // On 401 or any other failure, Pending and the cursor stay untouched, so the same
            // changes are resent on the next pass.
            if (resp.StatusCode == HttpStatusCode.Unauthorized) { await AuthService.RefreshMeAsync(); return; }
            if (!resp.IsSuccessStatusCode) return;

            var raw = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(raw);
            long newSeq = doc.RootElement.GetProperty("seq").GetInt64();
            // Clone detaches each element from doc, which is disposed when the method ends.
            var remote = doc.RootElement.GetProperty("changes").EnumerateArray().Select(e => e.Clone()).ToList();

            // After an account switch, the reply is discarded and neither state object is
            // modified.
            if (!ReferenceEquals(state, _state)) return;   // аккаунт сменился за время запроса
            lock (state)
            {
                // Пометку «отправлено» убираем объектом: за время запроса могла прийти новая версия того
                // же трека, и удалять по col+id было бы потерей данных (вернулось бы старое значение)
                state.Pending.RemoveAll(p => sending.Any(s => ReferenceEquals(s, p)));
                state.LastSeq = newSeq;
            }

            // Применяем всё на UI-потоке — оно обновляет коллекции и связанный с ними UI
            var done = new TaskCompletionSource();
            // The cursor is already advanced, so an exception in Apply is only logged and the pass
            // still completes.
            App.DispatcherQueue?.TryEnqueue(() =>
            {
                try { Apply(remote); }
                catch (Exception ex) { App.AppLog("Sync apply failed: " + ex.Message); }
                done.TrySetResult();
            });
            await done.Task;

            // This save also captures PlayedAt updates made by ApplyHistory.
            SaveState();
            LastSyncedAt = DateTime.Now;
            Synced?.Invoke();
        }
        catch (Exception ex) { App.AppLog("Sync failed: " + ex.Message); }
        finally { _gate.Release(); }
    }

    // ---------------- применение журнала ----------------

    private static void Apply(List<JsonElement> changes)
    {
        if (changes.Count == 0) return;
        // Collection edits made here must not be echoed back as local changes.
        _applying = true;
        try
        {
            bool likesChanged = false, historyChanged = false;

            foreach (var e in changes)
            {
                string col = e.GetProperty("col").GetString()!;
                string id = e.GetProperty("id").GetString() ?? "";
                bool deleted = e.GetProperty("deleted").GetBoolean();
                // Data counts only when it is a JSON object; null or any other kind is treated as
                // absent.
                JsonElement? data = e.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : null;

                // Collections not listed here are skipped silently.
                switch (col)
                {
                    case "likes": likesChanged |= ApplyLike(id, deleted, data); break;
                    case "playlists": ApplyPlaylist(id, deleted, data); break;
                    case "history": historyChanged |= ApplyHistory(id, deleted, data); break;
                    case "stats":
                        if (!deleted && data != null)
                        {
                            var st = JsonSerializer.Deserialize<WaveProfile>(data.Value);
                            if (st != null) WaveService.MergeRemoteProfile(st);
                        }
                        break;
                }
            }

            // Files are saved once per pass instead of once per change.
            if (likesChanged) SaveLikes();
            if (historyChanged) { ReorderHistory(); _vm.SaveUserHistory(); }
        }
        finally { _applying = false; }
    }

    private static bool ApplyLike(string id, bool deleted, JsonElement? data)
    {
        // Matching is by Key, so a remote like for a song already liked from another source
        // changes nothing.
        var existing = _vm.LikedTracks.FirstOrDefault(t => Key(t) == id);
        if (deleted)
        {
            if (existing == null) return false;
            existing.IsLiked = false;
            _vm.LikedTracks.Remove(existing);
            // The playing track can be a different object with the same key, so its flag is
            // updated separately.
            if (_vm.CurrentTrack != null && Key(_vm.CurrentTrack) == id) _vm.CurrentTrack.IsLiked = false;
            return true;
        }
        if (existing != null || data == null || !data.Value.TryGetProperty("track", out var t)) return false;
        var track = MusicApiService.TrackFromWire(t);
        if (track == null) return false;
        track.IsLiked = true;
        // Inserting at index 0 puts remote likes at the head of the list.
        _vm.LikedTracks.Insert(0, track);
        if (_vm.CurrentTrack != null && Key(_vm.CurrentTrack) == id) _vm.CurrentTrack.IsLiked = true;
        return true;
    }

    private static void ApplyPlaylist(string id, bool deleted, JsonElement? data)
    {
        var existing = _vm.MyPlaylists.FirstOrDefault(p => p.Id == id);
        if (deleted)
        {
            if (existing != null) _vm.MyPlaylists.Remove(existing);
            // Storage is deleted even when the playlist is not in MyPlaylists.
            PlaylistService.Delete(id);
            return;
        }
        if (data == null) return;

        var tracks = new List<Track>();
        // Tracks that TrackFromWire cannot read are dropped.
        if (data.Value.TryGetProperty("tracks", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var t in arr.EnumerateArray())
                if (MusicApiService.TrackFromWire(t) is { } tr) tracks.Add(tr);

        var p = existing ?? new Playlist { Id = id };
        // A missing or null title keeps the current one. A missing cover keeps the current one,
        // but a null cover becomes an empty string.
        p.Title = data.Value.TryGetProperty("title", out var ti) ? ti.GetString() ?? p.Title : p.Title;
        p.CoverUrl = data.Value.TryGetProperty("cover", out var co) ? co.GetString() ?? "" : p.CoverUrl;
        // Tracks are replaced wholesale; a missing tracks array empties the playlist.
        p.Tracks = tracks;
        p.TrackCount = tracks.Count;
        if (existing == null) _vm.MyPlaylists.Add(p);
        PlaylistService.AddOrUpdate(p);
    }

    private static bool ApplyHistory(string id, bool deleted, JsonElement? data)
    {
        // History deletions are ignored.
        if (deleted) return false;
        if (data == null || !data.Value.TryGetProperty("track", out var t)) return false;
        // A missing playedAt becomes 0, which loses to any recorded time.
        long playedAt = data.Value.TryGetProperty("playedAt", out var pa) && pa.ValueKind == JsonValueKind.Number ? pa.GetInt64() : 0;
        // Last play wins. Local 5000 against remote 4000 is skipped; remote 6000 replaces it.
        if (_state.PlayedAt.TryGetValue(id, out var prev) && prev >= playedAt) return false;
        _state.PlayedAt[id] = playedAt;

        // New tracks are appended and then placed by ReorderHistory. The method returns true even
        // for a known track, because its time changed.
        if (!_vm.RecentlyPlayed.Any(x => Key(x) == id) && MusicApiService.TrackFromWire(t) is { } track)
            _vm.RecentlyPlayed.Add(track);
        return true;
    }

    private static void ReorderHistory()
    {
        var list = _vm.RecentlyPlayed.ToList();
        // Tracks without a time get fallback − index − 1, which places them after every timed
        // track in their current order. With an oldest time of 1000, untimed tracks at index 2 and
        // 5 get 997 and 994.
        long fallback = _state.PlayedAt.Count > 0 ? _state.PlayedAt.Values.Min() : Now();
        var ordered = list
            .Select((t, i) => (t, ts: _state.PlayedAt.TryGetValue(Key(t), out var v) ? v : fallback - i - 1))
            .OrderByDescending(x => x.ts)
            .Select(x => x.t)
            .Take(60)
            .ToList();
        // Skipping an unchanged list avoids clearing and refilling the bound collection.
        if (ordered.SequenceEqual(list)) return;
        _vm.RecentlyPlayed.Clear();
        foreach (var t in ordered) _vm.RecentlyPlayed.Add(t);
    }

    // ---------------- ключ трека и мелочи ----------------

    /// <summary>Ключ трека совпадает с серверным trackKey: нормализованные название и первый артист.</summary>
    public static string Key(Track t) => KeyPart((t.Artist ?? "").Split(',')[0]) + "|" + KeyPart(t.Title);

    /// <summary>
    /// Removes a bracketed group, together with the whitespace before it, when the group contains
    /// one of these words.
    /// </summary>
    private static readonly Regex Junk = new(@"\s*[(\[][^)\]]*(official|audio|video|lyric|visuali[sz]er|remaster|hd|4k)[^)\]]*[)\]]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Any run of characters that are neither letters nor digits becomes one space; the result is
    /// trimmed.
    /// </summary>
    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}]+", RegexOptions.Compiled);

    private static string KeyPart(string s)
    {
        s = (s ?? "").ToLowerInvariant().Replace('ё', 'е');
        s = Junk.Replace(s, "");
        return NonWord.Replace(s, " ").Trim();
    }

    /// <summary>
    /// A track is local if its source is "local" or if it has a non-empty AudioUrl that does not
    /// start with "http" (which also covers https). An empty AudioUrl alone does not make a track
    /// local.
    /// </summary>
    private static bool IsLocalFile(Track t) =>
        string.Equals(t.Source, "local", StringComparison.OrdinalIgnoreCase)
        || (!string.IsNullOrEmpty(t.AudioUrl) && !t.AudioUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// All timestamps here are UTC Unix milliseconds.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static JsonElement Json(object o) => JsonSerializer.SerializeToElement(o);

    private static void SaveLikes()
    {
        if (_readOnly) return;
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(LikesPath, JsonSerializer.Serialize(_vm.LikedTracks.ToList()));
        }
        catch { }
    }

    private static void SaveState()
    {
        if (_readOnly) return;
        try
        {
            Directory.CreateDirectory(Dir);
            string json;
            // Serialization happens under the lock because Pending can change concurrently; the
            // file is written outside it.
            lock (_state) json = JsonSerializer.Serialize(_state);
            File.WriteAllText(StatePath, json);
        }
        catch { }
    }

    /// <summary>
    /// One journal entry. Deleted marks a tombstone, and Data may be null.
    /// </summary>
    private sealed class Change
    {
        public string Col { get; set; } = "";
        public string Id { get; set; } = "";
        public JsonElement? Data { get; set; }
        public bool Deleted { get; set; }
        public long ModifiedAt { get; set; }
    }

    // Состояние синхронизации: курсор журнала, неотправленные изменения и времена последнего проигрывания
    private sealed class State
    {
        /// <summary>
        /// Zero means no pass has completed.
        /// </summary>
        public long LastSeq { get; set; }
        public List<Change> Pending { get; set; } = new();
        /// <summary>
        /// Keyed by Key(t); values are play times.
        /// </summary>
        public Dictionary<string, long> PlayedAt { get; set; } = new();
    }
}
