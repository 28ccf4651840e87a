using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundyNative.Models;
using SoundyNative.Services;

namespace SoundyNative.ViewModels;

public partial class MainViewModel : ObservableObject {
    public static MainViewModel? Instance { get; private set; } = null;

    // Persists the listening history per account under LocalApplicationData.
    private static readonly string UserDataFolder = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Soundy",
        "UserData");
    private readonly AudioService _audioService;
    private int _waveRequestGeneration;
    [ObservableProperty] private Track? currentTrack;
    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private double progress;
    [ObservableProperty] private string currentTimeStr = "0:00";
    [ObservableProperty] private string durationStr = "3:20";
    [ObservableProperty] private double volume = 80;
    [ObservableProperty] private bool isMuted;
    private double _lastNonZeroVolume = 80;
    [ObservableProperty] private bool isWaveActive;
    [ObservableProperty] private bool isShuffle;
    [ObservableProperty] private bool isRepeat;
    [ObservableProperty] private bool isQueueOpen;
    [ObservableProperty] private bool isFullscreen;
    [ObservableProperty] private bool isSidebarCollapsed = true;
    [ObservableProperty] private string connectionStatus = "ПОДКЛЮЧЕНО 15мс";
    [ObservableProperty] private string currentLanguage = "RU";
    [ObservableProperty] private Playlist? selectedPlaylist;
    [ObservableProperty] private string visualizerMode = Services.SettingsService.Settings.VisualizerMode;
    [ObservableProperty] private bool showTips = Services.SettingsService.Settings.ShowTips;

    
    [ObservableProperty] private Artist? currentSelectedArtist;
    [ObservableProperty] private bool isArtistCardOpen;
    public event System.EventHandler<Artist>? ArtistCardRequested;

    private Track? _listenTrack;
    private System.TimeSpan _listenPos;

    public void OpenArtistCard(string artistName) {
        if (string.IsNullOrWhiteSpace(artistName)) return;
        // Leading bullet marks and spaces are stripped, so "● Name" looks up "Name".
        string cleanName = artistName.TrimStart('●', ' ', '•').Trim();
        var artist = PopularArtists.FirstOrDefault(a => a.Name.Equals(cleanName, System.StringComparison.OrdinalIgnoreCase));
        if (artist == null) {
            // An unknown artist gets a placeholder card. The placeholder is not added to
            // PopularArtists.
            artist = new Artist {
                Name = cleanName,
                AvatarUrl = string.Empty,
                Followers = "",
                Bio = ""
            };
        }
        CurrentSelectedArtist = artist;
        IsArtistCardOpen = true;
        // Raised on every call, even when the card is already open.
        ArtistCardRequested?.Invoke(this, artist);
    }

    public void CloseArtistCard() {
        IsArtistCardOpen = false;
    }

    public ObservableCollection<Track> Queue { get; } = [];
    public ObservableCollection<Track> LikedTracks { get; } = [];
    public ObservableCollection<Playlist> MyPlaylists { get; } = [];
    public ObservableCollection<Track> RecentlyPlayed { get; } = [];   // bounded listening history (most recent first)
    public ObservableCollection<Track> RecentHistoryTracks { get; } = []; // legacy surface
    public ObservableCollection<Track> WaveUpcomingTracks { get; } = []; // "Подгруженная лента"
    public ObservableCollection<ForYouMix> ForYouMixes { get; } = [];
    public ObservableCollection<Track> DownloadedTracks { get; } = [];
    public ObservableCollection<Track> NewReleases { get; } = [];
    public ObservableCollection<Artist> PopularArtists { get; } = [];
    public ObservableCollection<LostMediaItem> LostMediaItems { get; } = [];

    public ObservableCollection<Artist> Artists => PopularArtists;
    public List<Track> AllTracks => MockDataService.Tracks;
    public Track FeaturedTrack => MockDataService.FeaturedTrack;
    public UserActivity Activity => MockDataService.Activity;

    public event System.EventHandler<string>? NavigationRequested;
    public AudioService AudioService => _audioService;
    public bool FollowListenRoom { get; set; }

    public AppSettings Settings => Services.SettingsService.Settings;

    partial void OnVolumeChanged(double value) {
        // 0..1 plus a small perceptual curve.
        if (value > 0) {
            // Remembered so that unmuting can restore the last audible level.
            _lastNonZeroVolume = value;
            if (IsMuted) IsMuted = false;
        } else if (!IsMuted) {
            // A volume of 0 always counts as muted.
            IsMuted = true;
        }
        // Example: volume 50 gives 0.5^0.82 ≈ 0.566 sent to the audio service.
        _audioService.SetVolume(System.Math.Pow(value / 100.0, 0.82));
        Settings.Volume = value;
        // Every volume change writes the settings file, including each step of a slider drag.
        SoundyNative.Services.SettingsService.Save();
    }

    public MainViewModel() {
        // Instance is set before anything else so that services called later in this constructor
        // can reach it.
        Instance = this;
        // Settings must be loaded before the language and the audio service are set up from them.
        Services.SettingsService.Load();
        Services.LocalizationService.SetLanguage(Services.SettingsService.Settings.Language);
        _audioService = new AudioService();
        _audioService.PositionChanged += (s, e) => {
            var pos = _audioService.CurrentPosition;
            var dur = _audioService.Duration;

            // Защита от мусорных значений AudioGraph после Stop/рестарта
            if (pos < System.TimeSpan.Zero || pos > System.TimeSpan.FromHours(5)) pos = System.TimeSpan.Zero;
            // The 200 s fallback matches the initial "3:20" duration text. For example, pos 50 s
            // with an unusable duration gives 50 / 200 = 25 %.
            if (dur <= System.TimeSpan.Zero || dur > System.TimeSpan.FromHours(5))
                dur = System.TimeSpan.FromSeconds(200);

            Progress = System.Math.Clamp((pos.TotalSeconds / dur.TotalSeconds) * 100.0, 0, 100);
            // Minutes do not wrap at an hour. 125 s gives "2:05" and 3725 s gives "62:05".
            CurrentTimeStr = $"{(int)pos.TotalMinutes}:{pos.Seconds:D2}";

            // "Моя волна" learns from the tracks the user actually listened to,
            // crediting listen time while a track is playing.
            if (IsPlaying && CurrentTrack != null && CurrentTrack == _listenTrack)
                Services.WaveService.AddListenTime(CurrentTrack, (pos - _listenPos).TotalSeconds);
            _listenTrack = CurrentTrack;
            // The baseline moves on every event, even while paused, so resuming does not credit
            // the paused span.
            _listenPos = pos;
        };

        _audioService.TrackEnded += (s, e) => AdvanceTrack(userInitiated: false);
        _audioService.CrossfadeRequested += (s, e) => AdvanceTrack(userInitiated: false, crossfade: true);

        // Whenever "Подгруженная лента" changes (e.g. the background reshuffle
        // gives us new upcoming tracks), re-warm so crossfade / next-track
        // advances never need to fall back to an inline fetch.
        WaveUpcomingTracks.CollectionChanged += (s, e) => {
            // Coalesce re-warms behind a short 400 ms delay.
            if (!IsWaveActive || System.Threading.Interlocked.Exchange(ref _warmScheduled, 1) == 1) return;
            System.Threading.Tasks.Task.Delay(400).ContinueWith(_ => {
                var queue = App.DispatcherQueue;
                return queue?.TryEnqueue(() => {
                    // The flag is cleared before warming so that changes made during or after this
                    // warm can schedule the next one.
                    System.Threading.Interlocked.Exchange(ref _warmScheduled, 0);
                    WarmUpcoming();
                });
            }, System.Threading.Tasks.TaskScheduler.Default);
        };

        _audioService.TrackStarted += (s, track) => {
            // Each freshly started track feeds the recommendations in the background.
            System.Threading.Tasks.Task.Run(async () => { try { await Services.RecommendationService.UpdateRecommendationsForTrackAsync(track); } catch { } });
        };
        // Восстанавливаем выбранный пользователем выход (если убирали из системы)
        _audioService.RestoreOutputDeviceAsync();
        Services.LocalMusicService.SyncTracks();

        // Плейлисты пользователя — из хранилища (локальные данные по аккаунту).
        try {
            // A failure leaves MyPlaylists with whatever was added before it.
            foreach (var pl in Services.PlaylistService.GetAllPlaylists()) MyPlaylists.Add(pl);
        } catch { }

        LoadUserHistory();
        // Called after the history is loaded so it sees this account's history.
        Services.SyncService.Init(this);

        // Перезагружать историю при смене аккаунта
        SoundyNative.Services.AuthService.UserChanged += () => {
            // UserChanged may fire off the UI thread, so the reload is marshalled. If enqueueing
            // throws, the reload runs inline. If there is no dispatcher, nothing is reloaded.
            try { App.DispatcherQueue?.TryEnqueue(() => LoadUserHistory()); }
            catch { LoadUserHistory(); }
        };

        // Refresh personalized releases in the background.
        System.Threading.Tasks.Task.Run(async () => { try { await Services.RecommendationService.GetPersonalizedReleasesAsync(); } catch { } });

        // Рестор громкости из настроек
        if (Settings.Volume > 0) { volume = Settings.Volume; _lastNonZeroVolume = Settings.Volume; _audioService.Volume = Settings.Volume / 100.0; }

        // Subscribe to language changes to update connection status
        Services.LocalizationService.LanguageChanged += (s, e) => {
            CurrentLanguage = Services.LocalizationService.CurrentLanguage;
            ConnectionStatus = Services.LocalizationService.Get("Connected");
        };
    }

    /// <summary>Перечитывает плейлисты пользователя из хранилища.</summary>
    public void RefreshPlaylists() {
        MyPlaylists.Clear();
        foreach (var pl in Services.PlaylistService.GetAllPlaylists()) MyPlaylists.Add(pl);
    }

    /// <summary>Данные главной: история прослушиваний и персональные релизы.</summary>
    public async System.Threading.Tasks.Task LoadHomeAsync(bool forceRefresh) {
        LoadUserHistory();
        try { await Services.RecommendationService.GetPersonalizedReleasesAsync(); } catch { }
    }

    public void LoadUserHistory() {
        try {
            // Both lists are cleared first. A missing file leaves them empty, and a read or parse
            // failure can leave them partly filled.
            RecentlyPlayed.Clear();
            RecentHistoryTracks.Clear();

            var path = System.IO.Path.Combine(
                UserDataFolder,
                SoundyNative.Services.AuthService.GetCurrentUserId() + "_history.json");
            if (System.IO.File.Exists(path)) {
                var json = System.IO.File.ReadAllText(path);
                var list = System.Text.Json.JsonSerializer.Deserialize<List<Track>>(json);
                if (list != null) {
                    // Duplicates are dropped using Track's own equality, not Matches.
                    var seen = new HashSet<Track>();
                    foreach (var t in list) {
                        if (seen.Add(t)) {
                            RecentlyPlayed.Add(t);
                            RecentHistoryTracks.Add(t);
                        }
                    }
                }
            }
        } catch { }
    }

    public void SaveUserHistory() {
        // With history disabled, no write is scheduled at all.
        if (!Services.SettingsService.Settings.ListeningHistoryEnabled) return;
        // Coalesce writes behind a 2 s debounce and persist at most 60 entries.
        if (_historyWriter == null)
            _historyWriter = new Services.DebouncedWriter(System.TimeSpan.FromSeconds(2), () => {
                // Checked again because the setting can be turned off during the 2 s delay.
                if (!Services.SettingsService.Settings.ListeningHistoryEnabled) return null;
                var path = System.IO.Path.Combine(
                    UserDataFolder,
                    SoundyNative.Services.AuthService.GetCurrentUserId() + "_history.json");
                // Index 0 is the newest entry, so this keeps the 60 most recent plays.
                var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(RecentlyPlayed, 60));
                return (path, System.Text.Json.JsonSerializer.Serialize(list, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            });
        _historyWriter.Schedule();
    }

    private Services.DebouncedWriter? _historyWriter;
    private int _warmScheduled;
    private int _wavePreparing;

    // Flush any throttled personalization writes (wave profile, history) so a
    // shutdown / task-suspend can't lose the last few seconds of counters.
    public void FlushPendingSaves() {
        // Each flush has its own try so that one failing does not skip the other.
        try { _historyWriter?.Flush(); } catch { }
        try { SoundyNative.Services.WaveService.Flush(); } catch { }
    }

    public void ClearUserHistory() {
        RecentlyPlayed.Clear();
        RecentHistoryTracks.Clear();
        try {
            var path = System.IO.Path.Combine(
                UserDataFolder,
                SoundyNative.Services.AuthService.GetCurrentUserId() + "_history.json");
            // The file is removed whatever the history setting is.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        } catch { }
    }

    public void RequestNavigation(string target) => NavigationRequested?.Invoke(this, target);

    [RelayCommand]
    public void PlayMyWave(string? seedArtist = null) {
        // Each wave request takes a new generation number. Any later request or manual play bumps
        // the counter, and the async callbacks below drop their results if their number is no
        // longer current.
        int generation = System.Threading.Interlocked.Increment(ref _waveRequestGeneration);
        IsWaveActive = true;
        SelectedPlaylist = null;
        // A seeded wave always builds a fresh batch. Only an unseeded one first tries to continue
        // from the prepared upcoming list.
        if (string.IsNullOrEmpty(seedArtist) && TryResumeWaveFromUpcoming()) return;
        _ = System.Threading.Tasks.Task.Run(async () => {
            bool hasFreshWave = false;
            try {
                var response = await SoundyNative.Services.WaveService.GenerateWaveTracksAsync(seedArtist);
                if (generation == System.Threading.Volatile.Read(in _waveRequestGeneration) && response != null && response.Count > 0) {
                    // Tracks with the same artist and title but different ids collapse to the
                    // first one.
                    var uniqueWaveTracks = response.DistinctBy(WaveTrackKey).ToList();
                    var queue = App.DispatcherQueue;
                    if (queue != null) {
                        queue.TryEnqueue(() => {
                            // Checked again on the UI thread, because a newer request can arrive
                            // between queuing this callback and running it.
                            if (generation != System.Threading.Volatile.Read(in _waveRequestGeneration)) return;
                            // Reset "Подгруженная лента" and fill only this wave batch; preparing the
                            // next one belongs exclusively to the explicit Prepare button.
                            Queue.Clear();
                            WaveUpcomingTracks.Clear();
                            foreach (var t in uniqueWaveTracks) Queue.Add(t);
                            // Index 0 starts playing right away, so only the tracks after it go
                            // into the upcoming list.
                            for (int i = 1; i < uniqueWaveTracks.Count; i++) WaveUpcomingTracks.Add(uniqueWaveTracks[i]);
                            PlayTrack(uniqueWaveTracks[0], fromWave: true);
                        });
                        // Set once the UI callback is queued, not when it runs, so the IsPlaying
                        // reset below is skipped for this request.
                        hasFreshWave = true;
                    }
                }
            } catch {}
            // Reached when generation failed, came back empty, was superseded or had no
            // dispatcher. Playback is marked stopped only if no newer request took over meanwhile.
            if (!hasFreshWave) {
                var queue = App.DispatcherQueue;
                queue?.TryEnqueue(() => {
                    if (generation == System.Threading.Volatile.Read(in _waveRequestGeneration)) IsPlaying = false;
                });
            }
        });
    }

    [RelayCommand]
    public void PlayLostMedia(LostMediaItem item) {
        if (item?.Track != null) PlayTrack(item.Track);
    }

    [RelayCommand]
    public void PlayMix(ForYouMix mix) {
        if (mix?.PrimaryTrack != null) PlayTrack(mix.PrimaryTrack);
    }

    [RelayCommand]
    public void PlayTrack(Track track) => PlayTrack(track, fromWave: false);

    public void PlayTrack(Track track, bool fromWave, bool crossfade = false) {
        if (track == null) return;
        // A normal/manual track invalidates any in-flight wave batch request, so
        // a late callback cannot queue songs that the user skipped away from.
        if (!fromWave) System.Threading.Interlocked.Increment(ref _waveRequestGeneration);
        IsWaveActive = fromWave;
        if (fromWave)
        {
            // Continuing the wave means leaving the playlist we entered it from,
            // so the playlist header closes instead of hijacking the wave track.
            SelectedPlaylist = null;
        }
        else if (SelectedPlaylist != null && !SelectedPlaylist.Tracks.Any(t => t.Matches(track)))
        {
            SelectedPlaylist = null;
        }
        if (Queue.FirstOrDefault(t => t.Matches(track)) == null) {
            int currentIndex = QueueIndexOf(CurrentTrack);
            // Inserts right after the current track; appends if the current track is not queued;
            // uses slot 0 if nothing is current. Example: queue of 5 with current at index 2
            // inserts at 3.
            int insertIndex = CurrentTrack == null ? 0 : currentIndex >= 0 ? currentIndex + 1 : Queue.Count;
            if (insertIndex < 0) insertIndex = 0;
            if (insertIndex > Queue.Count) insertIndex = Queue.Count;
            Queue.Insert(insertIndex, track);
        }
        // Crossfade hands off to the preloaded stream when possible;
        // otherwise fall back to a full Play.
        if (!crossfade || !_audioService.TryPlayCrossfade(track)) _audioService.Play(track);
        // Restores the liked flag on a track instance that came from elsewhere.
        if (!track.IsLiked && LikedTracks.Any(t => t.Matches(track))) track.IsLiked = true;
        CurrentTrack = track;
        if (fromWave) {
            Services.WaveService.MarkServed(track);
            var upcomingMatch = WaveUpcomingTracks.FirstOrDefault(candidate => candidate.Matches(track));
            // A wave track being played leaves the upcoming list so it is not served twice.
            if (upcomingMatch != null) WaveUpcomingTracks.Remove(upcomingMatch);
        }
        DurationStr = track.DurationStr;
        IsPlaying = true;
        if (SoundyNative.Services.SettingsService.Settings.ListeningHistoryEnabled) {
            Services.WaveService.RecordTrackPlay(track);
            // History is deduplicated by Matches. A replay moves the track to the front instead of
            // adding a second row.
            var oldInHistory = RecentlyPlayed.FirstOrDefault(t => t.Matches(track));
            if (oldInHistory != null) RecentlyPlayed.Remove(oldInHistory);
            RecentlyPlayed.Insert(0, track);
            var oldLegacy = RecentHistoryTracks.FirstOrDefault(t => t.Matches(track));
            if (oldLegacy != null) RecentHistoryTracks.Remove(oldLegacy);
            RecentHistoryTracks.Insert(0, track);
            SaveUserHistory();
            Services.SyncService.RecordPlay(track);
        }
        WarmUpcoming();
    }

    // Identity of a wave candidate. Prefer content identity (artist|title);
    // only tracks with neither artist nor title fall back to the id.
    private static string WaveTrackKey(Track track) {
        // A track missing either artist or title is keyed by id. Otherwise the key is case- and
        // space-insensitive: " Artist " and "song" give "ARTIST|SONG".
        if (string.IsNullOrWhiteSpace(track.Artist) || string.IsNullOrWhiteSpace(track.Title)) return "id:" + track.Id;
        return $"{track.Artist.Trim().ToUpperInvariant()}|{track.Title.Trim().ToUpperInvariant()}";
    }

    private int QueueIndexOf(Track? track) {
        if (track == null) return -1;
        for (int i = 0; i < Queue.Count; i++) if (Queue[i].Matches(track)) return i;
        return -1;
    }

    public void PlayWaveCard(Track selected, IEnumerable<Track> sequence) {
        int generation = System.Threading.Interlocked.Increment(ref _waveRequestGeneration);
        var distinct = sequence.Where(t => t != null).DistinctBy(WaveTrackKey).ToList();
        int startIndex = distinct.FindIndex(t => t.Matches(selected));
        if (startIndex < 0) {
            // A selection that is not in the sequence is put first so playback can still start
            // from it.
            distinct.Insert(0, selected);
            startIndex = 0;
        }

        // Таблетки под карточкой — актуальная лента к моменту тапа (а не весь
        // запечённый словарь: тот включает исполнителей, которые УЖЕ отыграли).
        // Хвост словаря добирается позже — по мере проигрывания.
        var upcoming = distinct.Skip(startIndex + 1)
            .Where(t => WaveService.ShouldKeepTrack(t))
            .DistinctBy(WaveTrackKey)
            .ToList();
        Queue.Clear();
        WaveUpcomingTracks.Clear();
        // The selected track is always Queue[0], followed only by upcoming tracks that pass the
        // wave filter.
        Queue.Add(selected);
        foreach (var track in upcoming)
            Queue.Add(track);
        foreach (var track in upcoming)
            WaveUpcomingTracks.Add(track);
        IsWaveActive = true;
        SelectedPlaylist = null;
        PlayTrack(Queue[0], fromWave: true);
    }

    // Prefetches up to six tracks after the current one; while the wave is
    // active, "Подгруженная лента" fills the remaining slots.
    public void WarmUpcoming() {
        try {
            var next = new List<Track>();
            int idx = QueueIndexOf(CurrentTrack);
            // Up to 6 tracks following the current one are taken from the queue. If the current
            // track is not queued, idx is -1 and the scan starts at 0.
            for (int i = idx + 1; i < Queue.Count && next.Count < 6; i++) next.Add(Queue[i]);
            if (IsWaveActive) {
                // Reshuffled waves append no queue rows, but the exact upcoming
                // list is still authoritative and must win RAM/network priority.
                foreach (var wave in WaveUpcomingTracks)
                {
                    if (next.Count >= 6) break;
                    // Upcoming tracks already picked from the queue are not added twice.
                    if (!next.Any(candidate => candidate.Matches(wave))) next.Add(wave);
                }
            }
            // At the last track of a queue with more than one entry, the head is warmed for a
            // wrap-around. Example: 4 tracks, current at index 3, so Queue[0] is warmed.
            if (next.Count == 0 && Queue.Count > 1 && idx == Queue.Count - 1) next.Add(Queue[0]);
            AudioPrefetcher.WarmQueue(next);
        }
        catch { }
    }

    // Only restart when the clicked item is a different track than the
    // one that is already playing. Otherwise just toggle/pause-resume.
    public void PlayOrToggleTrack(Track track) {
        if (track == null) return;
        if (CurrentTrack != null && CurrentTrack.Matches(track)) {
            TogglePlay();
            return;
        }
        PlayTrack(track);
    }

    [RelayCommand]
    public void TogglePlay() {
        // With nothing current, toggling starts the queue head instead of resuming.
        if (CurrentTrack == null && Queue.Count > 0) { PlayTrack(Queue[0]); return; }
        _audioService.TogglePlay();
        // Read back from the service, which decides whether the toggle actually played.
        IsPlaying = _audioService.IsPlaying;
    }

    [RelayCommand]
    public void NextTrack() => AdvanceTrack(userInitiated: true);

    public void NextTrackAfterPlaybackFailure() => AdvanceTrack(userInitiated: false);

    /// Advance to the next track. userInitiated = the user pressed Next, which
    /// counts as a skip signal in the wave model; natural end-of-track and
    /// failure advances must never inflate the skip counters.
    private void AdvanceTrack(bool userInitiated, bool crossfade = false) {
        // While following a listen room, local advancing only stops playback.
        if (FollowListenRoom) { IsPlaying = false; return; }
        // Not awaited: AdvanceTrack returns before the wave arrives. Crossfade is dropped when
        // there is no current track to fade from.
        if (Queue.Count == 0 || CurrentTrack == null) { FallbackToMyWaveAsync(crossfade && CurrentTrack != null); return; }
        // Only a Next press with a meaningful share of the track left counts as
        // a skip: fast-forwarding out of the tail (> 65 % listened) is a "done"
        // action, not rejection, and must not drag the affinities down.
        if (userInitiated) {
            if (CurrentTrack.Duration.TotalSeconds > 0) {
                string skipKey = Services.SyncService.Key(CurrentTrack);
                double skipListened = Services.WaveService.Profile.TrackListenSeconds.TryGetValue(skipKey, out double s) ? s : 0;
                // Example: a 200 s track with 100 s listened gives 0.5 and counts as a skip. With
                // 140 s listened it gives 0.7 and does not. Tracks with an unknown duration never
                // count.
                if (skipListened / CurrentTrack.Duration.TotalSeconds < 0.65)
                    Services.WaveService.RecordSkip(CurrentTrack);
            }
        }

        // Shuffle takes precedence over repeat.
        if (IsShuffle) {
            // While the wave is active, shuffle selection uses the same
            // filter as the wave itself.
            var candidates = IsWaveActive
                ? Queue.Where(t => !t.Matches(CurrentTrack) && Services.WaveService.ShouldKeepTrack(t)).ToList()
                : Queue.Where(t => !t.Matches(CurrentTrack)).ToList();

            // If there is nothing else to pick in the wave, build/rotate one
            // instead of replaying the current song.
            if (candidates.Count == 0)
            {
                if (IsWaveActive)
                {
                    FallbackToMyWaveAsync(crossfade);
                    return;
                }
                // outside the wave (playlist) — keep the old repeat-fallback
                if (IsRepeat) PlayTrack(CurrentTrack, fromWave: false, crossfade: crossfade);
                return;
            }

            var rnd = new System.Random();
            var next = candidates[rnd.Next(candidates.Count)];
            PlayTrack(next, fromWave: IsWaveActive, crossfade: crossfade);
            return;
        }

        // Repeat replays the current track, not the whole queue.
        if (IsRepeat) { PlayTrack(CurrentTrack, IsWaveActive, crossfade); return; }

        var idx = QueueIndexOf(CurrentTrack);
        // If the current track is not queued, idx is -1 and Queue[0] plays next. Past the last
        // track, the wave takes over.
        if (idx < Queue.Count - 1) { idx++; PlayTrack(Queue[idx], fromWave: IsWaveActive, crossfade: crossfade); return; }
        FallbackToMyWaveAsync(crossfade);
    }

    // Prepares "Подгруженная лента" in the background while no wave is active.
    // The guard stays synchronous ahead of the await.
    public async System.Threading.Tasks.Task PrepareWaveAsync() {
        if (IsWaveActive || WaveUpcomingTracks.Count > 0) return;
        // Only one preparation runs at a time. The flag is cleared in finally, even after an early
        // return.
        if (System.Threading.Interlocked.Exchange(ref _wavePreparing, 1) == 1) return;
        try {
            // The generation is read, not bumped, so preparing never cancels another request, but
            // any request or manual play cancels it.
            int generation = System.Threading.Volatile.Read(in _waveRequestGeneration);
            var batch = await System.Threading.Tasks.Task.Run(() => SoundyNative.Services.WaveService.GenerateWaveTracksAsync(null));
            if (batch == null || batch.Count == 0) return;
            // Ignore late prepare results from an older user action; otherwise
            // a drifting preparation can insert songs from a superseded request
            // ahead of the current playlist/wave after the drift has already ended.
            if (generation != System.Threading.Volatile.Read(in _waveRequestGeneration)) return;
            App.DispatcherQueue?.TryEnqueue(() => {
                // Re-check on the UI thread and still yield to a user action that
                // happened while the generation task was running.
                if (generation != System.Threading.Volatile.Read(in _waveRequestGeneration) || IsWaveActive || WaveUpcomingTracks.Count > 0) return;
                // The batch goes in without deduplication or the ShouldKeepTrack filter.
                foreach (var tr in batch) WaveUpcomingTracks.Add(tr);
            });
        }
        catch { } // network unavailable — the end-of-queue fallback retries for real
        finally { System.Threading.Interlocked.Exchange(ref _wavePreparing, 0); }
    }

    // Resume the wave from the prepared upcoming ribbon instead of building
    // a fresh one. The ribbon holds the tracks whose recommendations were
    // already confirmed, so the wave must continue from it: rebasing onto a
    // new batch reads as if the wave died and restarted.
    private bool TryResumeWaveFromUpcoming(bool crossfade = false) {
        // Entries that fail the filter are consumed and dropped. An empty or fully rejected list
        // returns false.
        while (WaveUpcomingTracks.Count > 0) {
            var t = WaveUpcomingTracks[0];
            WaveUpcomingTracks.RemoveAt(0);
            if (!Services.WaveService.ShouldKeepTrack(t)) continue;
            Services.WaveService.MarkServed(t);
            // Queued before PlayTrack so that PlayTrack finds it and does not insert it again
            // after the current track.
            Queue.Add(t);
            PlayTrack(t, fromWave: true, crossfade: crossfade);
            return true;
        }
        return false;
    }

    private async System.Threading.Tasks.Task FallbackToMyWaveAsync(bool crossfade = false) {
        // Set before resuming so the upcoming list's warm-up and play run in wave mode.
        IsWaveActive = true;
        if (TryResumeWaveFromUpcoming(crossfade)) return;
        // Bumping here supersedes any earlier wave or prepare request still in flight.
        int generation = System.Threading.Interlocked.Increment(ref _waveRequestGeneration);
        try {
            // Next at the end of the queue continues with a fresh wave batch.
            var tracks = await SoundyNative.Services.WaveService.GenerateWaveTracksAsync(null);
            if (generation != System.Threading.Volatile.Read(in _waveRequestGeneration)) return;
            if (tracks != null && tracks.Count > 0) {
                // Keep only new tracks that pass the wave filters.
                var unique = new List<Track>();
                foreach (var t in tracks) {
                    // Drops duplicates within the batch, tracks already in the queue and tracks
                    // the wave filter rejects.
                    if (!unique.Any(q => q.Matches(t)) && !Queue.Any(q => q.Matches(t)) && Services.WaveService.ShouldKeepTrack(t)) unique.Add(t);
                }

                if (unique.Count > 0) {
                    foreach (var t in unique) Queue.Add(t);
                    for (int i = 1; i < unique.Count; i++) WaveUpcomingTracks.Add(unique[i]);
                    PlayTrack(unique[0], fromWave: true, crossfade: crossfade);
                    return;
                }
            }
        } catch {}
        // Reached on failure, an empty batch or all tracks filtered out. A superseded request
        // returns earlier and leaves playback alone.
        IsPlaying = false;
    }

    [RelayCommand]
    public void PrevTrack() {
        if (Queue.Count == 0 || CurrentTrack == null) return;
        int idx = QueueIndexOf(CurrentTrack);
        // On the first track, or one that is not queued, Prev restarts the current track from
        // zero.
        if (idx > 0) PlayTrack(Queue[idx - 1], fromWave: IsWaveActive);
        else _audioService.Seek(System.TimeSpan.Zero);
    }

    [RelayCommand]
    public void ToggleLike(Track? track) {
        var t = track ?? CurrentTrack;
        if (t == null) return;
        t.IsLiked = !t.IsLiked;
        if (t.IsLiked) { if (!LikedTracks.Any(x => x.Matches(t))) LikedTracks.Insert(0, t); }
        else { foreach (var dup in LikedTracks.Where(x => x.Matches(t)).ToList()) { dup.IsLiked = false; LikedTracks.Remove(dup); } }
        Services.SyncService.RecordLike(t, t.IsLiked);
        Services.WaveService.RecordLike(t, t.IsLiked); // длительное обучение + обратная связь серверу
        // Re-raised so bindings on the current track pick up the changed liked state.
        OnPropertyChanged(nameof(CurrentTrack));
    }

    [RelayCommand] public void ToggleShuffle() => IsShuffle = !IsShuffle;
    [RelayCommand] public void ToggleRepeat() => IsRepeat = !IsRepeat;
    [RelayCommand] public void ToggleQueue() => IsQueueOpen = !IsQueueOpen;
    [RelayCommand] public void ToggleFullscreen() => IsFullscreen = !IsFullscreen;
    [RelayCommand] public void OpenMusicFolder() => LocalMusicService.OpenMusicFolder();

    [RelayCommand]
    public void RefreshLocalTracks() {
        LocalMusicService.SyncTracks();
        Queue.Clear();
        // Replaces the queue wholesale, so the current track may no longer be in it.
        foreach (var t in MockDataService.Tracks) Queue.Add(t);
    }
    
    [RelayCommand]
    public void ToggleMute() {
        if (IsMuted) {
            // Cleared before setting Volume so OnVolumeChanged sees the unmuted state.
            IsMuted = false;
            Volume = _lastNonZeroVolume > 0 ? _lastNonZeroVolume : 80;
        } else {
            _lastNonZeroVolume = Volume > 0 ? Volume : 80;
            // Setting 0 goes through OnVolumeChanged, which already sets IsMuted and saves volume
            // 0 to settings.
            Volume = 0;
            IsMuted = true;
        }
        _audioService.SetMuted(IsMuted);
    }


    // Click-to-seek on the progress bar: set the playback position and keep the
    // readout + cached fraction in sync without waiting for a position event.
    public void SeekToPercent(double percent) {
        if (percent < 0) percent = 0;
        if (percent > 100) percent = 100;
        // The bar moves even when the duration is unknown. Seeking happens only with a positive
        // duration. Example: 25 % of 200 s seeks to 50 s and shows "0:50".
        Progress = percent;
        var total = _audioService.Duration;
        if (total.TotalSeconds > 0) {
            var target = System.TimeSpan.FromSeconds(percent / 100.0 * total.TotalSeconds);
            _audioService.Seek(target);
            CurrentTimeStr = $"{(int)target.TotalMinutes}:{target.Seconds:D2}";
        }
    }

    [RelayCommand] public void ToggleSidebar() => IsSidebarCollapsed = !IsSidebarCollapsed;

    [RelayCommand]
    public void RemoveFromQueue(Track track) {
        // Contains uses Track equality, not Matches, so a matching track that is not equal is not
        // removed.
        if (track != null && Queue.Contains(track)) Queue.Remove(track);
    }

    [RelayCommand]
    public void ClearQueue() {
        var current = CurrentTrack;
        Queue.Clear();
        // The playing track is kept so the queue still contains it.
        if (current != null) Queue.Add(current);
    }

    [RelayCommand]
    public void CreatePlaylist(string name) => CreatePlaylistPersisted(name);

    // Creates a real playlist (persisted to local storage under the user
    // account) and returns it so the UI can drop it straight into edit mode.
    public Playlist CreatePlaylistPersisted(string name) {
        // Example: with 2 playlists, a blank name becomes "Мой плейлист #3".
        if (string.IsNullOrWhiteSpace(name)) name = $"Мой плейлист #{MyPlaylists.Count + 1}";
        // "N" formats the Guid as 32 hex digits without hyphens.
        var p = new Playlist { Id = System.Guid.NewGuid().ToString("N"), Title = name, CoverUrl = string.Empty, TrackCount = 0, Tracks = [] };
        MyPlaylists.Add(p);
        Services.PlaylistService.AddOrUpdate(p);
        return p;
    }

    public bool AddTrackToPlaylist(Playlist p, Track t) {
        if (p == null || t == null) return false;
        // A legacy/old persisted playlist may contain null Tracks. Normalize here
        // so an append/swipe-add can never fail before appearing as a track.
        p.Tracks ??= [];
        // A matching track already present returns false without saving.
        if (p.Tracks.Any(x => x.Matches(t))) return false;

        p.Tracks.Add(t);
        p.TrackCount = p.Tracks.Count;
        // The first added track with a cover supplies the playlist cover only while the playlist
        // has none.
        if (string.IsNullOrWhiteSpace(p.CoverUrl) && !string.IsNullOrWhiteSpace(t.CoverUrl))
            p.CoverUrl = t.CoverUrl;
        Services.PlaylistService.AddOrUpdate(p);

        // The sidebar list and the page below refresh separately:
        // sidebar rows bind to the playlist's own PropertyChanged
        // (TrackCount/Title), while the track list under the playlist cover
        // binds to the SelectedPlaylist page identity. Mutating only the
        // playlist left that page stale until the user happened to reopen it
        // — the "track appears only after a second add" symptom. Re-announce
        // the collection every time so the open page always redraws.
        OnPropertyChanged(nameof(MyPlaylists));
        return true;
    }

    public void DeletePlaylist(Playlist p) {
        // A null playlist is never contained, so passing null does nothing.
        if (MyPlaylists.Contains(p)) MyPlaylists.Remove(p);

        if (p != null) {
            Services.PlaylistService.Delete(p.Id);
        }
    }

    public void RenamePlaylist(Playlist p, string newTitle) {
        p.Title = newTitle;
        Services.PlaylistService.AddOrUpdate(p);
        // Force re-announcement so rename shows up in sidebar
        OnPropertyChanged(nameof(MyPlaylists));
    }

    public void RemoveTrackFromPlaylist(Playlist p, Track t) {
        p.Tracks.Remove(t);
        p.TrackCount = p.Tracks.Count;
        Services.PlaylistService.AddOrUpdate(p);
        
        // Re-raised so the open playlist page redraws without the removed track.
        OnPropertyChanged(nameof(SelectedPlaylist));
    }

    public void PlayPlaylist(Playlist p) {
        // A playlist with null or empty Tracks leaves the queue and playback untouched.
        if (p.Tracks?.Count > 0) {
            SelectedPlaylist = p;
            IsWaveActive = false;
            Queue.Clear();
            foreach (var t in p.Tracks) Queue.Add(t);
            PlayTrack(p.Tracks[0]);
        }
    }

    public void ShufflePlaylist(Playlist p) {
        if (p.Tracks?.Count > 0) {
            SelectedPlaylist = p;
            IsWaveActive = false;
            IsShuffle = true;
            // Ordering by fresh Guids gives a random order. The first track of that order plays.
            var shuffled = p.Tracks.OrderBy(_ => System.Guid.NewGuid()).ToList();
            Queue.Clear();
            foreach (var t in shuffled) Queue.Add(t);
            PlayTrack(shuffled[0]);
        }
    }

    [RelayCommand]
    public void SetLanguage(string lang) {
        Services.LocalizationService.SetLanguage(lang);
        Settings.Language = lang;
        Services.SettingsService.Save();
    }

    public void SetVisualizerMode(string mode) {
        VisualizerMode = mode;
        Services.SettingsService.Settings.VisualizerMode = mode;
        Services.SettingsService.Save();
    }

    public void SetShowTips(bool enable) {
        ShowTips = enable;
        Services.SettingsService.Settings.ShowTips = enable;
        Services.SettingsService.Save();
    }
}
