/*
 * Plays tracks through one of two engines, a native MediaPlayer or an EqAudioEngine DSP graph, and
 * layers crossfades, stall detection and recovery on top. Play() bumps a session counter, cancels
 * earlier work and runs PlayInternalAsync on the thread pool. That method resolves the stream and
 * calls StartSourceAsync, which opens an HttpAudioBuffer, publishes a PlaybackSource as _current,
 * and hands it to the graph or to the MediaPlayer. Every asynchronous completion compares its
 * captured session with _playSessionId and quietly drops itself when stale. A 100 ms dispatcher
 * timer polls position and asks for a crossfade near the end, and a per-session watchdog feeds
 * HandlePlaybackFailureAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using SoundyNative.Models;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Devices;
using Windows.Media.Playback;

namespace SoundyNative.Services
{
    /// <summary>
    /// The constructor captures the calling thread's DispatcherQueue, and every event handler and
    /// background task marshals its state changes back onto that queue. Fields touched from pool
    /// threads are read through Interlocked or guarded by _sourceLock, _recoveryLock or _eqLock.
    /// </summary>
    public class AudioService
    {
        /// <summary>
        /// Polls the active engine every 100 ms. It is null when the service is built on a thread
        /// without a DispatcherQueue; in that case no position polling and no automatic crossfade
        /// requests happen.
        /// </summary>
        private readonly DispatcherQueueTimer _timer;
        /// <summary>
        /// The audible native player. CommitCrossfade replaces it with the incoming crossfade
        /// player, so handlers compare their sender against this field instead of trusting a
        /// captured reference.
        /// </summary>
        private MediaPlayer _mediaPlayer;
        /// <summary>
        /// Incoming player staged by PrepareCrossfadeAsync. It is non-null only from staging until
        /// CommitCrossfade promotes it or CancelCrossfade disposes it.
        /// </summary>
        private MediaPlayer _crossfadePlayer;
        /// <summary>
        /// Player being faded out. Before commit it is still _mediaPlayer; after commit it keeps
        /// sounding until FinishCrossfade disposes it.
        /// </summary>
        private MediaPlayer _crossfadeOutgoingPlayer;
        /// <summary>
        /// Kept so the same MediaOpened and MediaFailed lambdas can be attached to each crossfade
        /// player, which later becomes _mediaPlayer and must behave like the main one.
        /// </summary>
        private TypedEventHandler<MediaPlayer, object> _mediaOpenedHandler;
        private TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs> _mediaFailedHandler;
        /// <summary>
        /// Sources paired with the outgoing and staged players. Their buffers are disposed by
        /// FinishCrossfade or CancelCrossfade only when they are no longer _current.
        /// </summary>
        private PlaybackSource _crossfadeOutgoingSource;
        private PlaybackSource _crossfadeNextSource;
        /// <summary>
        /// Cancels both the staging of the next track and the RunCrossfadeAsync volume loop.
        /// </summary>
        private CancellationTokenSource _crossfadeCts;
        /// <summary>
        /// Each crossfade callback captures this value when it starts and does nothing once it
        /// differs. TryPlayCrossfade and CancelCrossfade increment it, so a cancelled or superseded
        /// crossfade cannot touch the players.
        /// </summary>
        private long _crossfadeGeneration;
        /// <summary>
        /// Pending spans staging, commit and fade; in-progress covers only the fade after
        /// CommitCrossfade. While either is set, TryPlayCrossfade and MaybeRequestCrossfade refuse
        /// to start another.
        /// </summary>
        private bool _crossfadePending;
        private bool _crossfadeInProgress;
        /// <summary>
        /// True when the audible outgoing sound came from the graph. The fade then lowers _eq's
        /// volume, and FinishCrossfade may move the new track back into the graph.
        /// </summary>
        private bool _crossfadeOutgoingFromEq;
        /// <summary>
        /// Session for which CrossfadeRequested was already raised; -1 means it has not been
        /// raised. Play and CommitCrossfade reset it to -1, so the event fires at most once per
        /// session.
        /// </summary>
        private long _crossfadeRequestedForSession = -1;
        /// <summary>
        /// Fade position from 0 to 1 used by ApplyCrossfadeVolumes; 1 means no fade is shaping the
        /// volumes.
        /// </summary>
        private double _crossfadeProgress = 1;
        private Track _currentTrack;
        private readonly DispatcherQueue _dispatcher;
        private EqAudioEngine _eq;      // EQ DSP engine
        private readonly SemaphoreSlim _eqLock = new(1, 1);  // serialises warm-up and start of _eq
        private bool _eqActive;         // EQ modes play through it, plain plays through MediaPlayer
        /// <summary>
        /// Guards every swap of _current, _sourceSession and the player's Source, so a late
        /// completion cannot interleave with a track change.
        /// </summary>
        private readonly object _sourceLock = new();
        /// <summary>
        /// Session whose source was last given to an engine. It stays -1 until the first source is
        /// assigned, so no early player event counts as current.
        /// </summary>
        private long _sourceSession = -1;

        // Every play request gets its own session id. Async resolving and prefetching
        // always re-check the session, so a fast sequence of Play() calls can't resurrect
        // an older track or start two tracks at once.
        private long CurrentSession => Interlocked.Read(ref _playSessionId);
        /// <summary>
        /// Incremented only by Play and CommitCrossfade. Starting at 0 makes the first session 1,
        /// which never matches the -1 defaults used elsewhere.
        /// </summary>
        private long _playSessionId;

        // The source that is currently handed to the player, plus the cancellation source
        // for asynchronous resolving/prefetching that belongs to it.
        private PlaybackSource _current;
        /// <summary>
        /// Cancelled and replaced on every Play and commit. Resolve, buffer open and recovery tasks
        /// of the previous session observe it and stop.
        /// </summary>
        private CancellationTokenSource _currentPlayCts;
        /// <summary>
        /// Swapped atomically so that starting a new watchdog always cancels the one before it.
        /// </summary>
        private CancellationTokenSource _watchdogCts;

        // While a source is being assigned the new session, MediaOpened/MediaFailed events
        // still carry the old one; comparing against _sourceSession filters those out.
        private TimeSpan _pendingStartPosition;
        /// <summary>
        /// Counts recovery attempts for _recoverySession only; the first failure of a new session
        /// resets it to zero under _recoveryLock.
        /// </summary>
        private int _recoveryAttempts;
        private readonly object _recoveryLock = new();
        private long _recoverySession = -1;

        // A full recovery path is tried at most twice per track:
        //   1  – restart from the already resolved source (temporary network/CDN glitch),
        //   2  – restart with a freshly resolved alternative source.
        // After that the app skips to the next track instead of retrying forever.
        private const int MaxRecoveryAttempts = 2;
        /// <summary>
        /// Limit for opening an HttpAudioBuffer before falling back to the plain URL.
        /// WatchCrossfadeOpeningAsync waits this plus 3 s, which is 13 s in total.
        /// </summary>
        private static readonly TimeSpan OpenBudget = TimeSpan.FromSeconds(10);
        /// <summary>
        /// The watchdog polls once a second and compares against this, so a frozen track is
        /// reported 8 to 9 seconds after its last sign of progress.
        /// </summary>
        private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(8);
        /// <summary>
        /// If the graph's LoadAsync has not finished within this time, StartEqEngineAsync gives up
        /// and the MediaPlayer plays the track instead.
        /// </summary>
        private static readonly TimeSpan EqLoadBudget = TimeSpan.FromSeconds(4);

        /// <summary>
        /// Updated by the timer, by Seek and by track changes. Both HandlePlaybackFailureAsync and
        /// SwitchEngineIfNeeded use it as the resume point.
        /// </summary>
        public TimeSpan CurrentPosition { get; set; } = TimeSpan.Zero;
        /// <summary>
        /// A 200 s fallback that is used until either the track metadata or the engine reports a
        /// plausible duration.
        /// </summary>
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(200);
        public double Volume { get; set; } = 1.0;
        public double PlaybackSpeed { get; set; } = 1.0;
        public bool IsPlaying { get; private set; }
        public bool IsCrossfadePending => _crossfadePending;
        public bool IsBuffering { get; private set; }
        public bool IsMuted { get; set; }
        /// <summary>
        /// Direct mode forces the graph and pins the effective speed at 1.0, whatever PlaybackSpeed
        /// holds.
        /// </summary>
        private bool DirectAudioMode => SettingsService.Settings.DirectAudioMode;
        private double EffectivePlaybackSpeed => DirectAudioMode ? 1.0 : PlaybackSpeed;
        public DeviceInformation OutputDevice { get; private set; }
        public event EventHandler PositionChanged;
        public event EventHandler TrackEnded;
        public event EventHandler CrossfadeRequested;
        public event EventHandler BufferingChanged;
        public event EventHandler<Track> TrackStarted;
        public event EventHandler OutputDeviceChanged;

        // True only when the given session is still the session the user wants.
        // Used to drop out-of-order completions.
        private bool IsCurrent(long session) => session == CurrentSession;

        // The instant Play() was called + per-session timing log state.
        private readonly Stopwatch _clickClock = new();
        /// <summary>
        /// Stage names already logged for the current session; Play clears it and restarts
        /// _clickClock.
        /// </summary>
        private readonly HashSet<string> _timingLogged = new();
        /// <summary>
        /// Last session for which TrackStarted was raised; OnAudioStarted swaps it in to suppress
        /// repeats.
        /// </summary>
        private long _startedSession = -1;

        /// <summary>
        /// Event subscriptions and the timer are set up here. The graph is pre-warmed only when it
        /// is wanted and no output device is pinned, because RestoreOutputDeviceAsync warms it
        /// after restoring a saved device.
        /// </summary>
        public AudioService()
        {
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            _dispatcher = dispatcher;

            // Восстанавливаем сохранённую скорость воспроизведения.
            try
            {
                double savedSpeed = SettingsService.Settings.PlaybackSpeed;
                // Accepts only 0.25–4.0, the same range SetPlaybackSpeed clamps to. An
                // out-of-range value or a settings exception leaves the speed at 1.0.
                if (savedSpeed >= 0.25 && savedSpeed <= 4.0)
                    PlaybackSpeed = savedSpeed;
            }
            catch { }

            // EQ engine is created lazily in StartEqEngineAsync() or WarmEqAsync().

            EqualizerService.Changed += OnEqualizerChanged;

            // Default device follow: when the user has not picked an explicit output and
            // Windows moves its default render endpoint, the EQ profiles are matched
            // against the new default.
            MediaDevice.DefaultAudioRenderDeviceChanged += OnDefaultAudioRenderDeviceChanged;

            // A construction failure is only logged. _mediaPlayer then stays null, and
            // PlayInternalAsync and AssignMediaPlayerSource return early.
            try
            {
                _mediaPlayer = new MediaPlayer();
                // AssignMediaPlayerSource overwrites this for every source, setting it from
                // IsPlaying so a paused service does not start sound.
                _mediaPlayer.AutoPlay = true;

                // With SOUNDY_TEST set to 1 the player is muted and detached from the system media
                // controls.
                if (Environment.GetEnvironmentVariable("SOUNDY_TEST") == "1")
                {
                    _mediaPlayer.CommandManager.IsEnabled = false;
                    _mediaPlayer.IsMuted = true;
                }

                // Events arrive on unspecified threads.
                _mediaPlayer.MediaEnded += (s, e) => HandleMediaEnded(s);

                // This handler is also attached to staged crossfade players. The sender check
                // ignores them until CommitCrossfade makes them _mediaPlayer.
                _mediaPlayer.MediaOpened += _mediaOpenedHandler = (s, e) =>
                {
                    if (s != _mediaPlayer) return;
                    long session = Interlocked.Read(ref _sourceSession);
                    if (!IsCurrent(session)) return;
                    LogTiming(session, "MediaOpened");

                    // The start position is applied on the event thread, before the dispatch, so a
                    // recovered or switched source resumes there rather than at zero. Zeroing it
                    // means a later open of another source does not reuse it.
                    TimeSpan startAt = _pendingStartPosition;
                    _pendingStartPosition = TimeSpan.Zero;

                    if (startAt > TimeSpan.Zero)
                    {
                        try { s.PlaybackSession.Position = startAt; } catch { }
                    }

                    dispatcher?.TryEnqueue(() =>
                    {
                        // Checked again on the UI thread, because another Play may have run
                        // between the event and this callback.
                        if (!IsCurrent(session)) return;

                        SetBuffering(false);

                        if (_mediaPlayer.PlaybackSession != null)
                        {
                            TimeSpan nd = _mediaPlayer.PlaybackSession.NaturalDuration;
                            // Only a duration that is positive, under five hours and not MaxValue
                            // replaces the metadata value. Streams that report nothing keep the
                            // track's duration or the 200 s fallback.
                            if (nd > TimeSpan.Zero && nd < TimeSpan.FromHours(5) && nd != TimeSpan.MaxValue)
                                Duration = nd;
                        }

                        ApplyPlaybackSpeed();

                        // Explicitly start playback.
                        if (IsPlaying)
                        {
                            try { _mediaPlayer.Play(); } catch { }
                        }

                        PositionChanged?.Invoke(this, EventArgs.Empty);
                        // TrackStarted is raised only the first time a session opens; re-opens
                        // caused by recovery or engine switches are ignored.
                        OnAudioStarted(session);

                    });
                };

                // The session is read before the sender check so every failure is logged,
                // including failures of the standby or staged players.
                _mediaPlayer.MediaFailed += _mediaFailedHandler = (s, e) =>
                {
                    long session = Interlocked.Read(ref _sourceSession);

                    App.AppLog($"_mediaPlayer.MediaFailed [Session #{session}]: Error={e.Error}, ExtendedErrorCode={e.ExtendedErrorCode}, Msg={e.ErrorMessage}");

                    // In EQ mode this player is the standby source (not the one audible);
                    // the EQ engine owns recovery. If we're in native mode, failures recover.
                    if (s != _mediaPlayer) return;
                    // Stale sessions are ignored, and so are native failures while the graph is
                    // audible.
                    if (!IsCurrent(session) || _eqActive) return;

                    dispatcher?.TryEnqueue(() => SetBuffering(false));

                    var track = _currentTrack;
                    if (track != null)
                    {
                        // Recovery awaits network resolution, so it runs on the thread pool
                        // instead of the event thread.
                        _ = Task.Run(() => HandlePlaybackFailureAsync(track, session, $"MediaFailed {e.Error}"));
                    }
                };

                // Track buffering for display purposes but never restart from here.
                if (_mediaPlayer.PlaybackSession != null)
                {
                    // The lambda's parameter is the MediaPlaybackSession, not a session id. Only
                    // the first player's session gets this handler; crossfade players get their
                    // own in PrepareCrossfadeAsync.
                    _mediaPlayer.PlaybackSession.PlaybackStateChanged += (session, args) =>
                    {
                        if (session != _mediaPlayer?.PlaybackSession) return;

                        var st = session.PlaybackState;
                        long curSession = Interlocked.Read(ref _sourceSession);
                        // Timing lines are written only for the current session, and LogTiming
                        // writes each stage at most once.
                        if (IsCurrent(curSession))
                        {
                            if (st == MediaPlaybackState.Opening)
                                LogTiming(curSession, "Opening");
                            else if (st == MediaPlaybackState.Playing)
                                LogTiming(curSession, "Playing");
                        }

                        dispatcher?.TryEnqueue(() =>
                        {
                            // Buffering is shown only while the native player is audible; in graph
                            // mode this player is idle and its Opening state means nothing to the
                            // user.
                            if (st == MediaPlaybackState.Opening || st == MediaPlaybackState.Buffering)
                            {
                                if (!_eqActive) SetBuffering(true);
                            }
                            else if (st == MediaPlaybackState.Playing)
                            {
                                SetBuffering(false);
                            }
                        });
                    };
                }
            }
            catch (Exception ex)
            {
                App.AppLog($"AudioService init EXCEPTION: {ex}");
            }

            // All position, duration and crossfade-request updates come from this tick on the
            // dispatcher thread.
            _timer = dispatcher?.CreateTimer();
            if (_timer != null)
            {
                _timer.Interval = TimeSpan.FromMilliseconds(100);
                _timer.Tick += (s, e) =>
                {
                    // Nothing is polled while paused, and TogglePlay also stops the timer then.
                    if (!IsPlaying) return;

                    // Graph branch: duration and position come from _eq, and the early return
                    // keeps the idle native player from being read.
                    if (_eqActive && _eq != null && _eq.IsReady)
                    {
                        try
                        {
                            TimeSpan eqDur = _eq.Duration;
                            if (eqDur > TimeSpan.Zero && eqDur < TimeSpan.FromHours(5))
                                Duration = eqDur;

                            TimeSpan pos = _eq.Position;
                            if (pos >= TimeSpan.Zero && pos < TimeSpan.FromHours(5))
                            {
                                CurrentPosition = pos;
                                // Buffering is cleared once the position passes 0.3 s, because a
                                // moving position means audio is playing whatever state the engine
                                // last reported.
                                if (pos > TimeSpan.FromSeconds(0.3) && IsBuffering)
                                    SetBuffering(false);
                            }
                            PositionChanged?.Invoke(this, EventArgs.Empty);
                            // Uses the graph's own duration so the crossfade trigger matches what
                            // is actually playing.
                            MaybeRequestCrossfade(pos, eqDur);
                        }
                        catch { /* graph not ready yet */ }
                        return;
                    }

                    // The graph is marked active but not ready yet; reading the native player here
                    // would report a stale position.
                    if (_eqActive) return;   // EQ engine warming up, nothing to poll
                    if (_mediaPlayer != null && _mediaPlayer.PlaybackSession != null && _mediaPlayer.Source != null)
                    {
                        try
                        {
                            var playback = _mediaPlayer.PlaybackSession;
                            var state = playback.PlaybackState;
                            if (state == MediaPlaybackState.Playing)
                            {
                                TimeSpan pos = playback.Position;
                                TimeSpan nd = playback.NaturalDuration;
                                if (nd > TimeSpan.Zero && nd < TimeSpan.FromHours(5) && nd != TimeSpan.MaxValue)
                                    Duration = nd;
                                if (pos >= TimeSpan.Zero && pos < TimeSpan.FromHours(5))
                                {
                                    CurrentPosition = pos;
                                    if (pos > TimeSpan.FromSeconds(0.3) && IsBuffering)
                                        SetBuffering(false);
                                }
                                PositionChanged?.Invoke(this, EventArgs.Empty);
                                // Passes Duration, which may still be the metadata value if the
                                // player has not reported NaturalDuration.
                                MaybeRequestCrossfade(pos, Duration);
                            }
                            else if (state == MediaPlaybackState.Buffering || state == MediaPlaybackState.Opening)
                                SetBuffering(true);
                        }
                        catch { }
                    }
                };
            }

            // Warms the graph only when it will be used and no device is pinned.
            if (ShouldUseGraph() && string.IsNullOrWhiteSpace(SettingsService.Settings.OutputDeviceId))
                _ = WarmEqAsync();
        }

        /// <summary>
        /// BufferingChanged fires only on an actual change, so the repeated state events from both
        /// players and the timer do not flood listeners.
        /// </summary>
        private void SetBuffering(bool val)
        {
            if (IsBuffering != val)
            {
                IsBuffering = val;
                BufferingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Wired to the first player's MediaEnded and to every crossfade player's. It runs on the
        /// dispatcher so it can compare against the current _mediaPlayer.
        /// </summary>
        private void HandleMediaEnded(MediaPlayer player)
        {
            if (player == null) return;

            _dispatcher?.TryEnqueue(() =>
            {
                // Ignores ends from the outgoing crossfade player or from any player already
                // replaced.
                if (player != _mediaPlayer) return;   // crossfade or superseded source
                // The current track ran out while its successor was still being staged. TrackEnded
                // is held back, so the staged commit or the opening watcher's Play(track) takes
                // over instead.
                if (_crossfadePending && player == _crossfadeOutgoingPlayer) return;
                // The incoming track ended during its own fade, so the fade is finished first and
                // the outgoing player is released.
                if (_crossfadeInProgress)
                    FinishCrossfade(Interlocked.Read(ref _crossfadeGeneration));
                CurrentPosition = TimeSpan.Zero;
                SetBuffering(false);
                StopWatchdog();
                App.AppLog($"AudioService: track ended (MediaPlayer) [Session #{CurrentSession}] at {player.PlaybackSession?.Position}");
                TrackEnded?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Example with CrossfadeSeconds 6 and Duration 180 s: at position 174.5 s the remaining
        /// 5.5 s is within 6 s, so the event is raised. The setting is clamped to 0–12, and 0
        /// disables crossfading.
        /// </summary>
        private void MaybeRequestCrossfade(TimeSpan position, TimeSpan duration)
        {
            int seconds;
            try { seconds = Math.Clamp(SettingsService.Settings.CrossfadeSeconds, 0, 12); }
            catch { return; }
            if (seconds <= 0 || DirectAudioMode || duration <= TimeSpan.Zero || !IsPlaying) return;
            // && binds tighter than ||, so this reads as "graph ready and active, or the native
            // player has a source".
            bool hasCurrent = _eqActive && _eq?.IsReady == true || _mediaPlayer?.Source != null;
            if (!hasCurrent || _crossfadePending || _crossfadeInProgress) return;
            if (duration - position > TimeSpan.FromSeconds(seconds)) return;

            long session = CurrentSession;
            // CompareExchange sets the marker only if it is still -1, so the 100 ms timer can call
            // this repeatedly near the end but the event is raised once.
            if (Interlocked.CompareExchange(ref _crossfadeRequestedForSession, session, -1) == -1)
                CrossfadeRequested?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Returns false and leaves playback untouched when crossfading is off, the service is
        /// paused or a crossfade is already underway. Returning true only means staging has begun;
        /// the result arrives later as a commit or as a fallback Play(track).
        /// </summary>
        public bool TryPlayCrossfade(Track track)
        {
            int seconds;
            try { seconds = Math.Clamp(SettingsService.Settings.CrossfadeSeconds, 0, 12); }
            catch { return false; }
            bool hasCurrent = _eqActive && _eq?.IsReady == true || _mediaPlayer?.Source != null;
            if (track == null || seconds <= 0 || DirectAudioMode || !IsPlaying || !hasCurrent) return false;
            if (_crossfadePending || _crossfadeInProgress || _crossfadePlayer != null) return false;
            // In graph mode _mediaPlayer is the standby native player, so the flag below records
            // that the audible outgoing sound is really the graph.
            var outgoing = _mediaPlayer;
            var source = _current;
            if (outgoing == null || source == null) return false;
            var cts = new CancellationTokenSource();
            _crossfadeCts = cts;
            _crossfadePending = true;
            _crossfadeOutgoingPlayer = outgoing;
            _crossfadeOutgoingSource = source;
            _crossfadeOutgoingFromEq = _eqActive;
            // The new generation invalidates callbacks left over from any earlier crossfade.
            long generation = Interlocked.Increment(ref _crossfadeGeneration);
            _ = PrepareCrossfadeAsync(track, outgoing, generation, cts.Token);
            return true;
        }

        private async Task PrepareCrossfadeAsync(Track track, MediaPlayer outgoing, long generation, CancellationToken ct)
        {
            PlaybackSource staged = null;
            HttpAudioBuffer buffer = null;
            try
            {
                // The synchronous fast path is tried first; the asynchronous resolver is used only
                // when it returns null.
                ResolvedStream resolved = StreamResolver.TryResolveFast(track) ?? await StreamResolver.ResolveAsync(track, ct);
                if (resolved == null || ct.IsCancellationRequested) throw new InvalidOperationException("The next track could not be resolved.");

                // Mirrors StartSourceAsync: a buffer open that times out or fails falls back to
                // the plain URL, and only cancellation of the crossfade itself propagates.
                if (!resolved.IsLocal)
                {
                    var head = AudioPrefetcher.TryGet(resolved.Url);
                    try
                    {
                        using var open = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        open.CancelAfter(OpenBudget);
                        buffer = await HttpAudioBuffer.OpenAsync(resolved.Url, head, open.Token);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        App.AppLog($"AudioService crossfade: stream open failed ({ex.Message}), falling back to URL");
                    }
                }

                // A crossfade cancelled or replaced during the open releases its buffer and stops
                // here.
                if (ct.IsCancellationRequested || generation != Interlocked.Read(ref _crossfadeGeneration))
                {
                    buffer?.Dispose();
                    return;
                }

                // The staged source carries session 0; CommitCrossfade copies its stream and
                // buffer into a new PlaybackSource with the real session. Nulling buffer hands
                // ownership to staged, so the catch blocks below no longer dispose it.
                staged = new PlaybackSource { Session = 0, Resolved = resolved, Buffer = buffer };
                buffer = null;

                // Created paused and silent; ApplyCrossfadeVolumes raises its volume once the fade
                // starts.
                var created = new MediaPlayer
                {
                    AutoPlay = false,
                    Volume = 0
                };
                if (Environment.GetEnvironmentVariable("SOUNDY_TEST") == "1")
                {
                    created.CommandManager.IsEnabled = false;
                    created.IsMuted = true;
                }
                try { if (OutputDevice != null) created.AudioDevice = OutputDevice; } catch { }

                // Hook up and start the next player on the UI thread.
                _dispatcher?.TryEnqueue(() =>
                {
                    // By the time this runs the crossfade may have been cancelled; the staged
                    // player and buffer are then thrown away.
                    if (generation != Interlocked.Read(ref _crossfadeGeneration) || !_crossfadePending)
                    {
                        staged.Buffer?.Dispose();
                        created.Dispose();
                        return;
                    }

                    _crossfadePlayer = created;
                    _crossfadeNextSource = staged;
                    // The shared handlers are attached so that, once this player becomes
                    // _mediaPlayer, its opens, failures and end behave like those of the main
                    // player.
                    created.MediaEnded += (s, e) => HandleMediaEnded(created);
                    if (_mediaOpenedHandler != null) created.MediaOpened += _mediaOpenedHandler;
                    if (_mediaFailedHandler != null) created.MediaFailed += _mediaFailedHandler;
                    // The fade starts only after the next source has actually opened, so an
                    // unopened stream never replaces the audible track.
                    created.MediaOpened += (s, e) => _dispatcher?.TryEnqueue(() =>
                    {
                        if (generation != Interlocked.Read(ref _crossfadeGeneration) || _crossfadePlayer != created || !_crossfadePending) return;
                        CommitCrossfade(track, outgoing, created, staged, generation);
                    });
                    // On failure the crossfade is dropped and the track is started the normal way,
                    // which gets full recovery.
                    created.MediaFailed += (s, e) => _dispatcher?.TryEnqueue(() =>
                    {
                        if (generation != Interlocked.Read(ref _crossfadeGeneration) || _crossfadePlayer != created) return;
                        App.AppLog($"AudioService crossfade MediaFailed: {e.Error} {e.ErrorMessage}; falling back to a normal track start");
                        CancelCrossfade();
                        Play(track);
                    });
                    // Reports buffering for this player only after commit, when it is _mediaPlayer
                    // and its session is current.
                    created.PlaybackSession.PlaybackStateChanged += (session, args) =>
                    {
                        if (session != created.PlaybackSession) return;
                        var state = session.PlaybackState;
                        _dispatcher?.TryEnqueue(() =>
                        {
                            if (created != _mediaPlayer || !IsCurrent(_sourceSession)) return;
                            if (state == MediaPlaybackState.Playing) SetBuffering(false);
                            else if (state == MediaPlaybackState.Opening || state == MediaPlaybackState.Buffering) SetBuffering(true);
                        });
                    };

                    // If assignment throws, the crossfade is cancelled before the watcher below
                    // runs; the watcher's token is then cancelled and its generation check fails.
                    try { created.Source = CreateMediaSource(staged, forGraph: false); }
                    catch (Exception ex)
                    {
                        App.AppLog("AudioService crossfade source assignment failed: " + ex.Message);
                        CancelCrossfade();
                        Play(track);
                    }

                    // Guards against a source that never raises MediaOpened or MediaFailed.
                    _ = WatchCrossfadeOpeningAsync(created, track, generation, ct);
                });
            }
            catch (OperationCanceledException)
            {
                buffer?.Dispose();
            }
            catch (Exception ex)
            {
                buffer?.Dispose();
                App.AppLog("AudioService crossfade preparation failed: " + ex.Message + "; falling back to a normal track start");
                _dispatcher?.TryEnqueue(() =>
                {
                    if (generation != Interlocked.Read(ref _crossfadeGeneration)) return;
                    CancelCrossfade();
                    Play(track);
                });
            }
        }

        /// <summary>
        /// Waits 13 s, then falls back to a normal Play if the staged player is still waiting for
        /// its source to open. CancelCrossfade cancels the token and ends the wait early.
        /// </summary>
        private async Task WatchCrossfadeOpeningAsync(MediaPlayer incoming, Track track, long generation, CancellationToken ct)
        {
            try
            {
                await Task.Delay(OpenBudget + TimeSpan.FromSeconds(3), ct);
                _dispatcher?.TryEnqueue(() =>
                {
                    if (generation != Interlocked.Read(ref _crossfadeGeneration) || _crossfadePlayer != incoming || !_crossfadePending) return;
                    App.AppLog("AudioService crossfade: next source didn't open in time; falling back to a normal track start");
                    CancelCrossfade();
                    Play(track);
                });
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Promotes the staged player to current under a new session while the outgoing player
        /// keeps sounding. It runs on the dispatcher from the staged player's MediaOpened.
        /// </summary>
        private void CommitCrossfade(Track track, MediaPlayer outgoing, MediaPlayer incoming, PlaybackSource staged, long generation)
        {
            if (generation != Interlocked.Read(ref _crossfadeGeneration) || _mediaPlayer != outgoing) return;
            // Captured before CurrentPosition is reset; it caps the fade length. Example: Duration
            // 180 s and position 176 s leave 4 s.
            TimeSpan remaining = Duration - CurrentPosition;
            var previousCurrent = _current;

            // The new session makes any pending resolve, recovery or watchdog of the outgoing
            // track stale.
            long session = Interlocked.Increment(ref _playSessionId);
            Interlocked.Exchange(ref _crossfadeRequestedForSession, -1);
            StopWatchdog();
            _currentPlayCts?.Cancel();
            _currentPlayCts?.Dispose();
            _currentPlayCts = new CancellationTokenSource();

            _current = new PlaybackSource { Session = session, Resolved = staged.Resolved, Buffer = staged.Buffer };
            _currentTrack = track;
            _mediaPlayer = incoming;
            _crossfadePlayer = null;
            _crossfadeNextSource = null;
            // The outgoing fields are refilled with the post-commit pair: the old main player and
            // the old _current, which FinishCrossfade later releases.
            _crossfadeOutgoingPlayer = outgoing;
            _crossfadeOutgoingSource = previousCurrent;
            _crossfadeOutgoingFromEq = _eqActive;
            _crossfadePending = true;
            _crossfadeInProgress = true;
            _crossfadeProgress = 0;
            // The incoming audio is native, so the graph is no longer considered current even if
            // it is still fading the old track out.
            _eqActive = false;
            Interlocked.Exchange(ref _sourceSession, session);
            _pendingStartPosition = TimeSpan.Zero;
            CurrentPosition = TimeSpan.Zero;
            TimeSpan nd = incoming.PlaybackSession?.NaturalDuration ?? TimeSpan.Zero;
            // Prefers the player's duration, then the metadata, then 200 s.
            Duration = nd > TimeSpan.Zero && nd < TimeSpan.FromHours(5) ? nd : (track.Duration > TimeSpan.Zero ? track.Duration : TimeSpan.FromSeconds(200));
            try { incoming.PlaybackSession.PlaybackRate = EffectivePlaybackSpeed; } catch { }
            incoming.Volume = 0;
            if (IsPlaying) incoming.Play();
            SetBuffering(false);
            DiscordRpcService.Update(track, IsPlaying, TimeSpan.Zero, Duration);
            OnAudioStarted(session);
            StartWatchdog(track, session);
            PositionChanged?.Invoke(this, EventArgs.Empty);

            // The setting is clamped to 1–12 s and capped at the remaining time, but never below
            // 0.25 s. Examples: setting 8 with 4 s left gives 4 s; 0.1 s left gives 0.25 s.
            TimeSpan fadeDuration = TimeSpan.FromSeconds(Math.Clamp(Math.Min(Math.Clamp(SettingsService.Settings.CrossfadeSeconds, 1, 12), Math.Max(0.25, remaining.TotalSeconds)), 0.25, 12));
            // Uses the crossfade's token so that CancelCrossfade or a new Play stops the volume
            // loop.
            _ = RunCrossfadeAsync(outgoing, incoming, generation, fadeDuration, _crossfadeCts?.Token ?? CancellationToken.None);
        }

        /// <summary>
        /// Steps every 30 ms, but elapsed only advances while playing, so pausing freezes the fade.
        /// A 4 s fade takes 134 counted steps, since 134 × 30 ms = 4.02 s is the first total at or
        /// above 4 s.
        /// </summary>
        private async Task RunCrossfadeAsync(MediaPlayer outgoing, MediaPlayer incoming, long generation, TimeSpan duration, CancellationToken token)
        {
            try
            {
                TimeSpan elapsed = TimeSpan.Zero;
                while (elapsed < duration)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(30), token);
                    if (!IsPlaying) continue;
                    elapsed += TimeSpan.FromMilliseconds(30);
                    double progress = Math.Clamp(elapsed.TotalSeconds / duration.TotalSeconds, 0, 1);
                    // Volumes are set on the dispatcher, and a stale generation or a finished fade
                    // skips the update.
                    _dispatcher?.TryEnqueue(() =>
                    {
                        if (generation != Interlocked.Read(ref _crossfadeGeneration) || !_crossfadeInProgress) return;
                        _crossfadeProgress = progress;
                        ApplyCrossfadeVolumes();
                    });
                }
                // Runs after the final step, when progress has reached 1.
                _dispatcher?.TryEnqueue(() => FinishCrossfade(generation));
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Equal-power curve: the outgoing volume follows cos and the incoming follows sin.
        /// Example: Volume 0.8 at progress 0.5 gives angle π/4, so both players sit at about 0.566,
        /// and their squared sum stays 0.64 throughout.
        /// </summary>
        private void ApplyCrossfadeVolumes()
        {
            double final = IsMuted ? 0 : Math.Clamp(Volume, 0, 1);
            if (_crossfadeInProgress)
            {
                double angle = Math.Clamp(_crossfadeProgress, 0, 1) * Math.PI / 2;
                double outgoingVolume = final * Math.Cos(angle);
                double incomingVolume = final * Math.Sin(angle);
                try { if (_crossfadeOutgoingPlayer != null) _crossfadeOutgoingPlayer.Volume = outgoingVolume; } catch { }
                // If the graph is what is audible on the outgoing side, its volume is faded too;
                // the outgoing native player was only the standby.
                if (_crossfadeOutgoingFromEq) try { _eq?.SetVolume(outgoingVolume); } catch { }
                try { if (_mediaPlayer != null) _mediaPlayer.Volume = incomingVolume; } catch { }
                return;
            }
            // Outside a fade, the current player gets full volume, a staged player stays silent,
            // and the graph is driven only when it is the active engine.
            try { if (_mediaPlayer != null) _mediaPlayer.Volume = final; } catch { }
            try { if (_crossfadePlayer != null) _crossfadePlayer.Volume = 0; } catch { }
            if (_eqActive) try { _eq?.SetVolume(final); } catch { }
        }

        /// <summary>
        /// Releases the outgoing player and its source, clears every crossfade flag and restores
        /// normal volumes. A stale generation does nothing.
        /// </summary>
        private void FinishCrossfade(long generation)
        {
            if (generation != Interlocked.Read(ref _crossfadeGeneration)) return;
            var outgoing = _crossfadeOutgoingPlayer;
            var previousCurrent = _crossfadeOutgoingSource;
            _crossfadeProgress = 1;
            try
            {
                // The outgoing player is disposed only when it is not the current player, which is
                // the case after a commit.
                if (outgoing != null && outgoing != _mediaPlayer)
                {
                    outgoing.Volume = 0;
                    outgoing.Pause();
                    outgoing.Source = null;
                    outgoing.Dispose();
                }
            }
            catch { }
            // The old buffer is disposed unless it still belongs to the current source.
            if (previousCurrent?.Buffer != null && previousCurrent != _current) previousCurrent.Buffer.Dispose();
            _crossfadeOutgoingPlayer = null;
            _crossfadeOutgoingSource = null;
            bool switchToNativeEq = _crossfadeOutgoingFromEq;
            _crossfadeOutgoingFromEq = false;
            _crossfadeInProgress = false;
            _crossfadePending = false;
            _crossfadeCts?.Dispose();
            _crossfadeCts = null;
            ApplyCrossfadeVolumes();

            // A crossfade started from an EQ source is committed on the MediaPlayer transport.
            // If EQ processing is still wanted, move that playing source back through the graph now.
            if (switchToNativeEq)
            {
                // Mutes the graph, which still holds the faded-out track, before
                // SwitchEngineIfNeeded decides whether to load the new track into it.
                try { _eq?.SetVolume(0); } catch { }
                SwitchEngineIfNeeded();
            }
        }

        /// <summary>
        /// Called at the start of every Play and on any crossfade failure. With no crossfade
        /// underway it only bumps the generation and reapplies volumes.
        /// </summary>
        private void CancelCrossfade()
        {
            Interlocked.Increment(ref _crossfadeGeneration);
            try { _crossfadeCts?.Cancel(); } catch { }
            var next = _crossfadePlayer;
            var nextSource = _crossfadeNextSource;
            // The staged player is disposed only if it was never committed as _mediaPlayer.
            if (next != null && next != _mediaPlayer)
            {
                try { next.Pause(); next.Source = null; next.Dispose(); } catch { }
            }
            if (nextSource?.Buffer != null && nextSource != _current) nextSource.Buffer.Dispose();

            var outgoing = _crossfadeOutgoingPlayer;
            var source = _crossfadeOutgoingSource;
            // Before commit the outgoing player is still _mediaPlayer and is kept playing; it is
            // torn down only once it is no longer current.
            if (outgoing != null && outgoing != _mediaPlayer)
            {
                try { outgoing.Volume = 0; outgoing.Pause(); outgoing.Source = null; outgoing.Dispose(); } catch { }
                if (source?.Buffer != null && source != _current) source.Buffer.Dispose();
            }
            _crossfadeCts?.Dispose();
            _crossfadeCts = null;
            _crossfadePlayer = null;
            _crossfadeNextSource = null;
            _crossfadeOutgoingPlayer = null;
            _crossfadeOutgoingSource = null;
            _crossfadeOutgoingFromEq = false;
            _crossfadePending = false;
            _crossfadeInProgress = false;
            _crossfadeProgress = 1;
            ApplyCrossfadeVolumes();
        }

        // Writes timings to AppLog at most once per session, per stage. The
        // PlaybackStateChanged and MediaOpened events used to write the same
        // "Opening"/"Playing" line several times for a single start.
        private void LogTiming(long session, string stage)
        {
            // The lock protects the HashSet, which MediaPlayer events, pool tasks and the
            // dispatcher all touch. Play clears the set, so each stage can be logged again for the
            // next session.
            lock (_timingLogged)
            {
                if (!IsCurrent(session) || !_timingLogged.Add(stage)) return;
                App.AppLog($"AudioService timing [Session #{session}]: click→{stage} {_clickClock.ElapsedMilliseconds} ms");
            }
        }

        // The first moment of actual playback for a given track. Lyrics are preloaded here
        // and TrackStarted is raised once per session.
        private void OnAudioStarted(long session)
        {
            // Exchange returns the previous value. If it already equals this session, TrackStarted
            // was already raised and engine switches or recovery re-opens stay silent.
            if (!IsCurrent(session) || Interlocked.Exchange(ref _startedSession, session) == session) return;

            Track track = _currentTrack;
            if (track == null) return;

            // Preloading is started but not awaited; only a synchronous exception is caught here.
            try { LyricsService.PreloadLyricsAsync(track); } catch { }

            try { TrackStarted?.Invoke(this, track); } catch { }
        }

        /// <summary>
        /// Resets state synchronously and returns at once; resolving and opening continue on the
        /// thread pool. A null track is ignored.
        /// </summary>
        public void Play(Track track)
        {
            if (track == null) return;
            // Staged and outgoing crossfade players are torn down before the current source is
            // swapped.
            CancelCrossfade();

            PlaybackSource previousSource;
            long sessionId;
            CancellationToken ct;

            // Everything that swaps which player/source is current happens under one lock,
            // so completions from the previous player/session can't race with the new one.
            lock (_sourceLock)
            {
                // The old watchdog and the old session's tasks are cancelled before the session id
                // advances.
                StopWatchdog();
                _currentPlayCts?.Cancel();
                _currentPlayCts?.Dispose();
                _currentPlayCts = new CancellationTokenSource();
                ct = _currentPlayCts.Token;

                sessionId = Interlocked.Increment(ref _playSessionId);
                Interlocked.Exchange(ref _crossfadeRequestedForSession, -1);

                _currentTrack = track;

                _pendingStartPosition = TimeSpan.Zero;

                // Both engines are silenced so the previous track does not keep playing while the
                // new one resolves.
                try { _mediaPlayer?.Pause(); } catch { }
                try
                {
                    if (_mediaPlayer != null)
                        _mediaPlayer.Source = null;
                }
                catch { }

                try { _eq?.Pause(); } catch { }
                _eqActive = false;

                previousSource = _current;
                _current = null;
            }

            // Free the previous source's buffer while the new track is loading.
            previousSource?.Buffer?.Dispose();

            lock (_timingLogged)
            {
                _timingLogged.Clear();
                _clickClock.Restart();
            }

            App.AppLog($"AudioService.Play [Session #{sessionId}]: Title='{track.Title}', Artist='{track.Artist}', Source='{track.Source}', Id='{track.Id}'");

            // Uses the metadata duration only when it is positive and under five hours, otherwise
            // 200 s, until the engine reports the real one.
            Duration = track.Duration > TimeSpan.Zero && track.Duration < TimeSpan.FromHours(5)
                ? track.Duration
                : TimeSpan.FromSeconds(200);
            CurrentPosition = TimeSpan.Zero;

            // The UI sees playing and buffering at once, before any network work has started.
            IsPlaying = true;
            SetBuffering(true);
            DiscordRpcService.Update(track, true, TimeSpan.Zero, Duration);

            // All stream prep, prefetch, and source assignment happens off the UI/caller
            // thread. The UI gets playback state immediately; the player source follows
            // once the URL is resolved.
            _ = Task.Run(async () =>
            {
                try
                {
                    await PlayInternalAsync(track, sessionId, ct);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    App.AppLog($"AudioService.Play Task EXCEPTION: {ex}");
                }
            });

            _timer?.Start();

            PositionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void PreloadNextTrack(Track nextTrack)
        {
            // No player-specific warming needed: AudioPrefetcher warms stream URLs and
            // buffers, and the MediaPlayer/EQ engine opens the same URL right after.
            AudioPrefetcher.Warm(nextTrack, CancellationToken.None);
        }

        // Background flow: resolve source -> build stream buffer -> set player source.
        private async Task PlayInternalAsync(Track track, long sessionId, CancellationToken ct)
        {
            if (_mediaPlayer == null || ct.IsCancellationRequested || !IsCurrent(sessionId)) return;

            ResolvedStream resolved = StreamResolver.TryResolveFast(track)
                                   ?? await StreamResolver.ResolveAsync(track, ct);

            if (ct.IsCancellationRequested || !IsCurrent(sessionId)) return;

            // Example label: a track resolved through the server is logged as "Resolved (server)".
            LogTiming(sessionId, $"Resolved ({(resolved == null ? "none" : resolved.IsLocal ? "local" : resolved.ViaServer ? "server" : "direct")})");

            if (resolved == null)
            {
                App.AppLog($"AudioService [Session #{sessionId}]: nothing playable found for '{track.Title}'");
                // _current is null after Play, so recovery skips the same-URL retry and goes
                // straight to resolving an alternative.
                await HandlePlaybackFailureAsync(track, sessionId, "unresolved");
                return;
            }

            await StartSourceAsync(track, sessionId, resolved, useStream: true, startAt: TimeSpan.Zero, ct);
        }

        // Opens a stream buffer for the resolved URL (single request) and hands it to the
        // active player engine with a watchdog. useStream=false gives the plain URL path
        // (used for recovery attempts).
        private async Task StartSourceAsync(Track track, long sessionId, ResolvedStream resolved,
            bool useStream, TimeSpan startAt, CancellationToken ct)
        {
            HttpAudioBuffer buffer = null;

            // Local files are played directly and never wrapped in a buffer.
            if (!resolved.IsLocal && useStream)
            {
                var head = AudioPrefetcher.TryGet(resolved.Url);
                try
                {
                    using var open = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    open.CancelAfter(OpenBudget);
                    buffer = await HttpAudioBuffer.OpenAsync(resolved.Url, head, open.Token);
                    LogTiming(sessionId, head != null ? "StreamReady (prefetched)" : "StreamReady");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    App.AppLog($"AudioService [Session #{sessionId}]: stream open failed ({ex.Message}), falling back to URL");
                    buffer = null;
                }
            }

            var next = new PlaybackSource { Session = sessionId, Resolved = resolved, Buffer = buffer };
            PlaybackSource previous;
            lock (_sourceLock)
            {
                // Superseded while we were resolving/opening - discard quietly.
                if (ct.IsCancellationRequested || !IsCurrent(sessionId))
                {
                    buffer?.Dispose();
                    return;
                }

                previous = _current;
                _current = next;
            }

            try
            {
                // The graph is tried first; on success it owns playback and no native watchdog is
                // started here.
                if (ShouldUseGraph())
                {
                    if (await StartEqEngineAsync(sessionId, startAt)) return;
                    if (!IsCurrent(sessionId)) return;
                    App.AppLog(DirectAudioMode
                        ? "AudioService: RAW output unavailable; disabling RAW mode and falling back to the standard player"
                        : "AudioService: EQ engine failed, falling back to MediaPlayer");
                    // Clears DirectAudioMode so ShouldUseGraph stops choosing the graph because of
                    // it, then tells the user.
                    if (DirectAudioMode)
                    {
                        SettingsService.Settings.DirectAudioMode = false;
                        MainWindow.Instance?.ShowNotificationToast(
                            "RAW-вывод недоступен",
                            "Windows или выбранное устройство не подтвердили RAW. Продолжаю обычное воспроизведение.");
                    }
                }
                // autoPlay follows IsPlaying, so a pause made during loading is respected.
                if (AssignMediaPlayerSource(sessionId, startAt, autoPlay: IsPlaying))
                    StartWatchdog(track, sessionId);
            }
            catch (Exception ex)
            {
                App.AppLog($"AudioService.StartSource [Session #{sessionId}] EXCEPTION: {ex}");
                await HandlePlaybackFailureAsync(track, sessionId, "start exception");
            }
            finally
            {
                // Only the buffer that belongs to the (possibly superseded) source is ours.
                if (previous?.Buffer != null && !ReferenceEquals(previous.Buffer, next.Buffer))
                    previous.Buffer.Dispose();
            }
        }

        /// <summary>
        /// Three cases: a buffer becomes either a stream for the graph or a loopback URI for the
        /// native player. A local path without "file:" becomes an absolute file URI; anything else
        /// is used as a URI as given.
        /// </summary>
        private MediaSource CreateMediaSource(PlaybackSource p, bool forGraph)
        {
            if (p.Buffer != null)
            {
                // The EQ graph reads the buffer as a random access stream.
                if (forGraph)
                    return MediaSource.CreateFromStream(p.Buffer.OpenView().AsRandomAccessStream(), p.Buffer.Mime);
                // Native player: the buffer is served through the loopback server.
                return MediaSource.CreateFromUri(LoopbackAudioServer.Register(p.Buffer));
            }

            string url = p.Resolved.Url;
            if (p.Resolved.IsLocal && !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                return MediaSource.CreateFromUri(new Uri(System.IO.Path.GetFullPath(url)));
            return MediaSource.CreateFromUri(new Uri(url));
        }

        // Points the native MediaPlayer at a source. Called from any thread.
        private bool AssignMediaPlayerSource(long sessionId, TimeSpan startAt, bool autoPlay)
        {
            if (_mediaPlayer == null) return false;

            lock (_sourceLock)
            {
                var current = _current;
                if (!IsCurrent(sessionId) || current == null || current.Session != sessionId) return false;

                _eqActive = false;
                try { _eq?.Pause(); } catch { }

                _pendingStartPosition = startAt;
                _mediaPlayer.AutoPlay = autoPlay;
                try { if (OutputDevice != null) _mediaPlayer.AudioDevice = OutputDevice; } catch { }

                // Set before the Source assignment so the resulting MediaOpened sees the new
                // session as current.
                Interlocked.Exchange(ref _sourceSession, sessionId);
                _mediaPlayer.Source = CreateMediaSource(current, forGraph: false);
                _mediaPlayer.Volume = IsMuted ? 0 : Volume;
                try { _mediaPlayer.PlaybackSession.PlaybackRate = EffectivePlaybackSpeed; } catch { }
                if (autoPlay) _mediaPlayer.Play();
                LogTiming(sessionId, current.Buffer != null ? "SourceSet (stream)" : "SourceSet (url)");
                return true;
            }
        }

        // ---------------------------------------------------------------
        // Watchdog / recovery
        // ---------------------------------------------------------------

        // Watches the active engine's position and the downloaded bytes. If neither
        // advances for StallLimit, recovery is triggered and the watchdog ends.
        private void StartWatchdog(Track track, long sessionId)
        {
            var cts = new CancellationTokenSource();
            Interlocked.Exchange(ref _watchdogCts, cts)?.Cancel();

            var ct = cts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    // MinValue and -1 guarantee that the first poll counts as progress.
                    TimeSpan last = TimeSpan.MinValue;
                    long lastBytes = -1;
                    var stallSince = DateTime.UtcNow;

                    while (!ct.IsCancellationRequested)
                    {
                        await Task.Delay(1000, ct);
                        if (!IsCurrent(sessionId)) break;
                        // Paused time never counts toward a stall.
                        if (!IsPlaying)
                        {
                            stallSince = DateTime.UtcNow;   // paused doesn't count as a stall
                            continue;
                        }

                        TimeSpan pos;
                        try
                        {
                            pos = _eqActive
                                ? (_eq?.Position ?? TimeSpan.Zero)
                                : (_mediaPlayer?.PlaybackSession?.Position ?? TimeSpan.Zero);
                        }
                        catch { pos = last; }

                        // Downloaded bytes count as progress too, so a slow but live stream
                        // is not treated as a stall.
                        long bytes = _current?.Buffer?.BytesReceived ?? -1;
                        if (pos != last || bytes != lastBytes)
                        {
                            last = pos;
                            lastBytes = bytes;
                            stallSince = DateTime.UtcNow;
                            continue;
                        }

                        if (DateTime.UtcNow - stallSince >= StallLimit)
                        {
                            App.AppLog($"AudioService.Watchdog [Session #{sessionId}]: no progress for {StallLimit.TotalSeconds:0}s at {pos}, recovering '{track.Title}'");
                            // The loop ends after recovery; a successful restart starts its own
                            // watchdog.
                            await HandlePlaybackFailureAsync(track, sessionId, "stalled");
                            break;
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    App.AppLog("AudioService.Watchdog EXCEPTION: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Used when a session ends, is superseded, or moves to the graph.
        /// </summary>
        private void StopWatchdog()
        {
            try
            {
                Interlocked.Exchange(ref _watchdogCts, null)?.Cancel();
            }
            catch { }
        }

        /// <summary>
        /// Attempt 1 retries the same resolved stream, attempt 2 resolves an alternative, and
        /// anything later skips the track. Example: a stall, then a second stall after the retry,
        /// moves to the alternative; a third failure skips.
        /// </summary>
        private async Task HandlePlaybackFailureAsync(Track track, long sessionId, string reason)
        {
            if (!IsCurrent(sessionId)) return;

            int attempt;
            lock (_recoveryLock)
            {
                if (_recoverySession != sessionId)
                {
                    _recoverySession = sessionId;
                    _recoveryAttempts = 0;
                }
                attempt = ++_recoveryAttempts;
            }

            StopWatchdog();

            var ct = _currentPlayCts?.Token ?? CancellationToken.None;
            var failed = _current;
            // A failure in the first second restarts from zero; later failures resume where
            // playback stopped, e.g. at 95 s.
            TimeSpan resumeAt = CurrentPosition > TimeSpan.FromSeconds(1) ? CurrentPosition : TimeSpan.Zero;

            App.AppLog($"AudioService: recovery #{attempt} for '{track.Title}' [Session #{sessionId}] ({reason})");

            try
            {
                // 1: retry the exact failed URL with a fresh buffer (covers a short outage).
                if (attempt == 1 && failed != null && !failed.Resolved.IsLocal)
                {
                    // Cached resolution and prefetched head data are dropped so that neither is
                    // reused for the retry.
                    StreamResolver.Invalidate(track);
                    AudioPrefetcher.Invalidate(failed.Resolved.Url);
                    // A failed source that had no buffer is retried with a buffer; one that had a
                    // buffer is retried straight from the URL.
                    bool useStream = failed.Buffer == null; // keep the "direct URL" path if it was used
                    await StartSourceAsync(track, sessionId, failed.Resolved, useStream, resumeAt, ct);
                    return;
                }

                // 2: resolve a completely fresh source (different host / path).
                if (attempt <= MaxRecoveryAttempts)
                {
                    // Pushes the counter to the maximum, so after this step any further failure
                    // gives up, even when step 1 was skipped.
                    lock (_recoveryLock) { _recoveryAttempts = MaxRecoveryAttempts; }
                    var alternative = await StreamResolver.ResolveAlternativeAsync(track, ct);
                    // An alternative is used only when it differs from the URL that just failed.
                    if (alternative != null && IsCurrent(sessionId) && alternative.Url != failed?.Resolved.Url)
                    {
                        App.AppLog($"AudioService: recovery uses alternative source {alternative.Url}");
                        await StartSourceAsync(track, sessionId, alternative, true, resumeAt, ct);
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                App.AppLog($"AudioService.HandlePlaybackFailureAsync EXCEPTION: {ex}");
            }

            // 3: give up on this track and move on to the next one.
            if (!IsCurrent(sessionId)) return;
            App.AppLog("AudioService: giving up on '" + track.Title + "', skipping to next track");

            // The skip runs on the dispatcher after one more session check, so a newer Play is
            // never skipped.
            _dispatcher?.TryEnqueue(() =>
            {
                if (!IsCurrent(sessionId)) return;
                SetBuffering(false);
                try
                {
                    SoundyNative.ViewModels.MainViewModel.Instance.NextTrackAfterPlaybackFailure();
                }
                catch { }
            });
        }

        // ---------------------------------------------------------------
        // EQ DSP engine helpers
        // ---------------------------------------------------------------

        private async Task WarmEqAsync()
        {
            await _eqLock.WaitAsync();
            try
            {
                _eq ??= new EqAudioEngine();
                await _eq.WarmUpAsync(OutputDevice);
            }
            catch { /* warm-up is best-effort */ }
            finally { _eqLock.Release(); }
        }

        /// <summary>
        /// Loads the resolved source into the EQ engine and makes the graph the audible player.
        /// Runs under _eqLock; the final swap happens under _sourceLock so it never interleaves
        /// with a concurrent track change. Returns false when the graph could not be used — the
        /// caller falls back to the plain MediaPlayer.
        /// </summary>
        private async Task<bool> StartEqEngineAsync(long sessionId, TimeSpan startAt)
        {
            await _eqLock.WaitAsync();
            bool releaseLater = false;
            try
            {
                var current = _current;
                if (!IsCurrent(sessionId) || current == null || current.Session != sessionId) return false;

                _eq ??= new EqAudioEngine();
                // Subscribe exactly once.
                _eq.Completed -= OnEqCompleted;
                _eq.Completed += OnEqCompleted;

                // A remote CDN can stall indefinitely; on timeout the caller falls back to the
                // plain player instead of blocking playback.
                var engine = _eq;
                var source = CreateMediaSource(current, forGraph: true);
                double loadVolume = IsMuted ? 0 : Volume;
                var loadTask = engine.LoadAsync(source, loadVolume, EffectivePlaybackSpeed, OutputDevice, false, DirectAudioMode);
                // Races the load against the 4 s budget without cancelling the load.
                var completed = await Task.WhenAny(loadTask, Task.Delay(EqLoadBudget));
                if (completed != loadTask)
                {
                    // Keep the engine locked until the abandoned load finishes.
                    releaseLater = true;
                    // The lock stays held until the abandoned load finishes, so any later warm-up
                    // or load waits for it; finally skips its own release.
                    _ = loadTask.ContinueWith(_ => _eqLock.Release(), TaskScheduler.Default);
                    _eqActive = false;
                    return false;
                }
                // A faulted or false load counts as failure and leads to the MediaPlayer fallback.
                bool ok = loadTask.IsCompletedSuccessfully && loadTask.Result;
                if (!ok)
                {
                    _eqActive = false;
                    return false;
                }

                // Swapping under _sourceLock keeps a track change from slipping between the
                // session check and the switch of engines.
                lock (_sourceLock)
                {
                    if (!IsCurrent(sessionId))
                    {
                        return false;
                    }

                    StopWatchdog();
                    try { _mediaPlayer?.Pause(); } catch { }
                    try { if (_mediaPlayer != null) _mediaPlayer.Source = null; } catch { }

                    Interlocked.Exchange(ref _sourceSession, sessionId);

                    // Resumes at the saved point for recovery, engine switches and device changes.
                    if (startAt > TimeSpan.Zero)
                        _eq.Seek(startAt);

                    _eqActive = true;
                    if (IsPlaying) _eq.Play();
                }

                LogTiming(sessionId, "Playing (EQ)");
                // UI-side completion: buffering is cleared and TrackStarted raised, once per
                // session.
                _dispatcher?.TryEnqueue(() =>
                {
                    if (!IsCurrent(sessionId)) return;
                    SetBuffering(false);
                    OnAudioStarted(sessionId);
                });
                return true;
            }
            catch (Exception ex)
            {
                App.AppLog($"AudioService.StartEqEngine EXCEPTION: {ex}");
                _eqActive = false;
                return false;
            }
            finally
            {
                if (!releaseLater) _eqLock.Release();
            }
        }

        /// <summary>
        /// Raised when the graph reaches the end of its source; it is turned into TrackEnded on the
        /// dispatcher.
        /// </summary>
        private void OnEqCompleted()
        {
            _dispatcher?.TryEnqueue(() =>
            {
                if (!_eqActive) return;       // the native player is current, or a switch is mid-flight
                // The graph ending while it is the fading outgoing source is not a track end for
                // the user.
                if (_crossfadePending && _crossfadeOutgoingFromEq) return;
                App.AppLog($"AudioService: track ended (EQ graph) [Session #{CurrentSession}] at {_eq?.Position}");
                CurrentPosition = TimeSpan.Zero;
                SetBuffering(false);
                StopWatchdog();
                TrackEnded?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Direct mode needs the graph even when the equaliser is off.
        /// </summary>
        private bool ShouldUseGraph() => DirectAudioMode || EqualizerService.Enabled;

        private void OnEqualizerChanged() => SwitchEngineIfNeeded();

        /// <summary>
        /// Moves the current track between the standard player and the DSP graph according to
        /// the two independent settings: graph processing for the equaliser and RAW processing
        /// for direct output.
        /// </summary>
        private void SwitchEngineIfNeeded()
        {
            _dispatcher?.TryEnqueue(async () =>
            {
                long session = CurrentSession;
                var current = _current;
                if (_currentTrack == null || current == null || current.Session != session)
                {
                    if (_eqActive && _eq != null)
                    {
                        _eq.ApplyEqualizer();
                        _eq.SetSpeed(EffectivePlaybackSpeed);
                    }
                    else if (ShouldUseGraph()) _ = WarmEqAsync();
                    return;
                }

                bool wantEq = ShouldUseGraph();
                // Also compares the graph's RAW processing with DirectAudioMode. Example: the
                // graph is active without RAW and the user enables Direct mode, so sameEngine is
                // false and the graph is reloaded at the current position.
                bool sameEngine = _eqActive == wantEq && (!_eqActive || _eq?.IsRawProcessing == DirectAudioMode);
                if (wantEq == _eqActive && sameEngine)
                {
                    if (_eqActive && _eq != null) { _eq.ApplyEqualizer(); _eq.SetSpeed(EffectivePlaybackSpeed); }
                    else ApplyPlaybackSpeed();
                    return;
                }

                // The position is the last timer value, at most about 100 ms old.
                TimeSpan position = CurrentPosition;
                if (wantEq)
                    await StartEqEngineAsync(session, position);
                else if (AssignMediaPlayerSource(session, position, autoPlay: IsPlaying) && _currentTrack != null)
                    StartWatchdog(_currentTrack, session);
            });
        }

        /// <summary>
        /// Flips IsPlaying and drives whichever engine is audible. During a fade the outgoing
        /// source is driven too, so both sides pause and resume together.
        /// </summary>
        public void TogglePlay()
        {
            IsPlaying = !IsPlaying;
            if (IsPlaying)
            {
                if (_eqActive)
                {
                    try { _eq?.Play(); } catch { }
                }
                else
                {
                    try { _mediaPlayer?.Play(); } catch { }
                }
                if (_crossfadeInProgress)
                {
                    if (_crossfadeOutgoingFromEq) { try { _eq?.Play(); } catch { } }
                    else { try { _crossfadeOutgoingPlayer?.Play(); } catch { } }
                }
                _timer?.Start();
            }
            else
            {
                if (_eqActive)
                {
                    try { _eq?.Pause(); } catch { }
                }
                else
                {
                    try { _mediaPlayer?.Pause(); } catch { }
                }
                if (_crossfadeInProgress)
                {
                    if (_crossfadeOutgoingFromEq) { try { _eq?.Pause(); } catch { } }
                    else { try { _crossfadeOutgoingPlayer?.Pause(); } catch { } }
                }
                // Stopping the timer stops position polling and crossfade requests while paused.
                _timer?.Stop();
                SetBuffering(false);
            }

            DiscordRpcService.Update(_currentTrack, IsPlaying, CurrentPosition, Duration);
        }

        /// <summary>
        /// Example: a target of 250 s with Duration 200 s is clamped to 200 s, and negative targets
        /// become zero.
        /// </summary>
        public void Seek(TimeSpan target)
        {
            if (target < TimeSpan.Zero) target = TimeSpan.Zero;
            if (Duration > TimeSpan.Zero && target > Duration) target = Duration;

            // Update position immediately so the UI responds before the player finishes seeking
            CurrentPosition = target;

            if (_eqActive)
            {
                try { _eq?.Seek(target); } catch { }
            }
            else if (_mediaPlayer != null && _mediaPlayer.PlaybackSession != null && _mediaPlayer.Source != null)
            {
                try { _mediaPlayer.PlaybackSession.Position = target; } catch { }
            }

            DiscordRpcService.Update(_currentTrack, IsPlaying, target, Duration);
            PositionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetVolume(double vol)
        {
            // Clamped to 0–1 and applied through the crossfade-aware routine, so a running fade
            // keeps its curve at the new level.
            Volume = Math.Clamp(vol, 0, 1);
            ApplyCrossfadeVolumes();
        }

        public void SetMuted(bool muted)
        {
            IsMuted = muted;
            ApplyCrossfadeVolumes();
        }

        public void SetPlaybackSpeed(double speed)
        {
            // Example: 5.0 becomes 4.0. SwitchEngineIfNeeded also pushes the speed into the graph,
            // and the value is then saved to settings.
            PlaybackSpeed = Math.Clamp(speed, 0.25, 4.0);
            ApplyPlaybackSpeed();
            SwitchEngineIfNeeded();
            try { SettingsService.Settings.PlaybackSpeed = PlaybackSpeed; SettingsService.Save(); } catch { }
        }

        /// <summary>
        /// Both engines get the effective speed, which is 1.0 in Direct mode whatever the setting.
        /// </summary>
        private void ApplyPlaybackSpeed()
        {
            try
            {
                if (_mediaPlayer?.PlaybackSession != null)
                    _mediaPlayer.PlaybackSession.PlaybackRate = EffectivePlaybackSpeed;
            }
            catch { }

            try { _eq?.SetSpeed(EffectivePlaybackSpeed); } catch { }
        }

        /// <summary>
        /// The setting changes here; moving the playing track to the matching engine happens
        /// asynchronously on the dispatcher.
        /// </summary>
        public void SetDirectAudioMode(bool enabled)
        {
            SettingsService.Settings.DirectAudioMode = enabled;
            SwitchEngineIfNeeded();
        }

        /// <summary>
        /// A null device means the system default and is stored as an empty id. An audible graph is
        /// reloaded at the current position so it follows the new device.
        /// </summary>
        public async Task SetOutputDeviceAsync(DeviceInformation device)
        {
            OutputDevice = device;
            try { SettingsService.Settings.OutputDeviceId = device?.Id ?? ""; SettingsService.Save(); } catch { }
            try { if (_mediaPlayer != null) _mediaPlayer.AudioDevice = device; } catch { }
            if (_eqActive && _current != null)
                await StartEqEngineAsync(CurrentSession, CurrentPosition);
            else if (ShouldUseGraph()) _ = WarmEqAsync();

            OutputDeviceChanged?.Invoke(this, EventArgs.Empty);

            // Reconcile EQ profiles with the new physical endpoint; without an explicit
            // device the system default is matched.
            var effective = device ?? await AudioDeviceService.GetSystemDefaultOutputAsync();
            // Profile matching is started but not awaited.
            AutoEqService.MatchOutputDeviceAsync(effective);
        }

        /// <summary>
        /// An unknown saved id leaves OutputDevice unset, so the system default is used for profile
        /// matching. Every exception is swallowed.
        /// </summary>
        public async Task RestoreOutputDeviceAsync()
        {
            try
            {
                var settings = SettingsService.Settings;
                string id = settings.OutputDeviceId;
                if (!string.IsNullOrWhiteSpace(id))
                {
                    var device = await AudioDeviceService.FindByIdAsync(id);
                    if (device != null)
                    {
                        OutputDevice = device;
                        try { if (_mediaPlayer != null) _mediaPlayer.AudioDevice = device; } catch { }
                        OutputDeviceChanged?.Invoke(this, EventArgs.Empty);
                    }
                }

                // Resolve the effective physical output (saved device or system default)
                // and reconcile profiles/EQ state with it.
                var effective = OutputDevice ?? await AudioDeviceService.GetSystemDefaultOutputAsync();
                AutoEqService.MatchOutputDeviceAsync(effective);

                if (ShouldUseGraph())
                    _ = WarmEqAsync();
            }
            catch { }
        }

        // MediaDevice.DefaultAudioRenderDeviceChanged. Only followed when the user has no
        // pinned output; the EQ profiles are then matched against the new default.
        private async void OnDefaultAudioRenderDeviceChanged(object sender, DefaultAudioRenderDeviceChangedEventArgs args)
        {
            if (!string.IsNullOrWhiteSpace(SettingsService.Settings.OutputDeviceId))
                return;
            try
            {
                var def = await AudioDeviceService.GetSystemDefaultOutputAsync();
                AutoEqService.MatchOutputDeviceAsync(def);
            }
            catch { }
        }
        /// <summary>
        /// Links a session to its resolved stream and optional buffer; a null Buffer means the
        /// plain URL path. Whoever replaces _current disposes the buffer of the source it replaced.
        /// </summary>
        private sealed class PlaybackSource
        {
            public required long Session { get; init; }
            public required ResolvedStream Resolved { get; init; }
            public HttpAudioBuffer Buffer { get; init; }
        }
    }
}
