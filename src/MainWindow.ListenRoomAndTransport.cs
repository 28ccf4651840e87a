/*
 * Keeps a shared listening room in sync and handles the player's transport, lyrics, speed and
 * equalizer controls. On each pulse a host publishes its track, play state, position and a short
 * upcoming queue. A guest polls the room instead and makes local playback match it. It finds the
 * room's track snapshots in the local queue or through a search, and caches what it finds. The
 * shared fields for the room code, host flag, remote-apply flag, track cache and queue signature
 * tie these steps together. Transport buttons pass through CanControlListenRoomPlayback, so only a
 * host or a user outside a room can drive playback.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Windows.Media;
using WinRT.Interop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Media.Playback;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.Controls;
using Path = System.IO.Path;
using DesktopAcrylicBackdrop = Microsoft.UI.Xaml.Media.DesktopAcrylicBackdrop;

namespace SoundyNative;

public sealed partial class MainWindow
{
    /// <summary>
    /// Without a room code only the empty state shows. With a code but no room data, only the code
    /// is refreshed. Member names fall back to Username when Name is blank, drop blanks, and remove
    /// duplicates ignoring case. More than five names show the first five plus a remainder: seven
    /// members give five names and " и ещё 2".
    /// </summary>
    private void UpdateListenRoomPanel(ListenTogetherService.ListenRoomState? room = null) {
        var hasRoom = !string.IsNullOrWhiteSpace(_listenRoomCode);
        ListenRoomEmptyState.Visibility = hasRoom ? Visibility.Collapsed : Visibility.Visible;
        ListenRoomActiveState.Visibility = hasRoom ? Visibility.Visible : Visibility.Collapsed;
        if (!hasRoom) return;

        ListenRoomCodeText.Text = _listenRoomCode;
        if (room == null) return;
        var members = room.Members.Select(m => string.IsNullOrWhiteSpace(m.Name) ? m.Username : m.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        ListenRoomMembersText.Text = members.Count == 0 ? "Ты один в комнате"
            : members.Count == 1 ? $"Слушает: {members[0]}"
            : $"Слушают: {string.Join(", ", members.Take(5))}{(members.Count > 5 ? $" и ещё {members.Count - 5}" : "")}";
        ListenRoomTrackText.Text = room.Track == null ? "Включи трек — он появится здесь" : $"{room.Track.Title} · {room.Track.Artist}";
    }
    /// <summary>
    /// Resets session state only, including the follow flag and the resolved-track cache, and
    /// leaves the UI alone. The callers here call UpdateListenRoomPanel afterwards.
    /// </summary>
    private void ClearListenRoomSession() {
        _listenRoomCode = null; _listenRoomIsHost = false;
        _vm.FollowListenRoom = false;
        _listenRoomLastTrackKey = null; _listenRoomQueueSignature = null; _listenRoomTrackCache.Clear();
        _listenRoomApplyingRemoteState = false;
    }
    /// <summary>
    /// _listenRoomPollBusy stops a second pulse from starting while this one is awaiting. Signing
    /// out ends the session locally.
    /// </summary>
    private async Task ListenRoomPulseAsync() {
        if (_listenRoomPollBusy || string.IsNullOrWhiteSpace(_listenRoomCode)) return;
        if (!AuthService.IsSignedIn) { ClearListenRoomSession(); UpdateListenRoomPanel(); return; }
        _listenRoomPollBusy = true;
        try {
            // The code is copied so the network calls in this pulse keep using one room even if
            // the session is cleared meanwhile.
            var code = _listenRoomCode; if (string.IsNullOrWhiteSpace(code)) return;
            if (_listenRoomIsHost) {
                // Publishes at most once per 1350 ms. A failed publish only shows a status and
                // keeps the session.
                if ((DateTime.UtcNow - _listenRoomLastPublishUtc).TotalMilliseconds >= 1350) {
                    _listenRoomLastPublishUtc = DateTime.UtcNow;
                    var queue = GetListenRoomQueueSnapshot();
                    if (!await ListenTogetherService.PublishStateAsync(code, _vm.CurrentTrack, _vm.IsPlaying, _vm.AudioService.CurrentPosition.TotalSeconds, queue))
                        ListenRoomStatusText.Text = "Нет связи с комнатой — повторяю подключение…";
                }
                // The host fetches the room, mainly to refresh the member list, at most every 6
                // seconds. A guest fetches it on every pulse.
                if ((DateTime.UtcNow - _listenRoomLastMemberRefreshUtc).TotalSeconds < 6) return;
                _listenRoomLastMemberRefreshUtc = DateTime.UtcNow;
            }
            var result = await ListenTogetherService.GetRoomAsync(code);
            // Any failed fetch, or one with no room data, ends the session and shows the service's
            // error text.
            if (!result.Ok || result.Room == null) { ClearListenRoomSession(); UpdateListenRoomPanel(); ListenRoomStatusText.Text = result.Error; return; }
            var room = result.Room; UpdateListenRoomPanel(room);
            if (_listenRoomIsHost) return;
            await ApplyListenRoomStateAsync(room);
        } finally { _listenRoomPollBusy = false; }
    }
    /// <summary>
    /// Compares tracks by upper-cased "artist|title" key. A cached resolution for the remote
    /// snapshot that Matches the current track also counts, because a resolved track can have a
    /// different title or artist.
    /// </summary>
    private async Task ApplyListenRoomStateAsync(ListenTogetherService.ListenRoomState room) {
        var remote = room.Track; if (remote == null) return;
        var key = ListenTrackKey(remote);
        var matchesCurrentTrack = _vm.CurrentTrack != null && (string.Equals(key, ListenLocalTrackKey(_vm.CurrentTrack), StringComparison.Ordinal)
            || (_listenRoomTrackCache.TryGetValue(ListenRoomCacheKey(remote), out var cachedTrack) && cachedTrack?.Matches(_vm.CurrentTrack) == true));
        // Resolves and restarts when the room's track key changed or the local track doesn't match
        // it. If resolution fails, the key is already stored but the match test still fails, so
        // the next pulse tries again.
        if (!string.Equals(key, _listenRoomLastTrackKey, StringComparison.Ordinal) || !matchesCurrentTrack) {
            _listenRoomLastTrackKey = key;
            ListenRoomStatusText.Text = "Подбираю этот трек в твоём источнике…";
            var resolved = await ResolveListenRoomTrackAsync(remote);
            if (resolved == null) { ListenRoomStatusText.Text = "Не удалось найти этот трек здесь. Ведущий может включить другой."; return; }
            // While this flag is set, CanControlListenRoomPlayback allows controls. The finally
            // block clears it even if playback setup throws.
            _listenRoomApplyingRemoteState = true;
            try {
                if (resolved.Duration <= TimeSpan.Zero && remote.DurationSeconds > 0) resolved.Duration = TimeSpan.FromSeconds(remote.DurationSeconds);
                _vm.Queue.Clear(); _vm.Queue.Add(resolved); _vm.PlayTrack(resolved);
                // Waits 400 ms after starting the track before it seeks to the room position and
                // fixes pause state.
                await Task.Delay(400);
                _vm.AudioService.Seek(TimeSpan.FromSeconds(Math.Max(0, room.Position)));
                if (!room.Playing && _vm.AudioService.IsPlaying) _vm.TogglePlay();
                ListenRoomStatusText.Text = "Слушаешь вместе с ведущим.";
                // Clearing the signature makes the queue sync below rebuild the queue instead of
                // skipping it as unchanged.
                _listenRoomQueueSignature = null;
                _ = SyncListenRoomQueueAsync(room, resolved);
            } finally { _listenRoomApplyingRemoteState = false; }
        } else if (_vm.CurrentTrack != null) {
            _ = SyncListenRoomQueueAsync(room, _vm.CurrentTrack);
            var target = TimeSpan.FromSeconds(Math.Max(0, room.Position));
            // Seeks only when drift exceeds 2.4 s. Local 10 s against room 13 s (3 s off) seeks;
            // against room 12 s (2 s off) it doesn't.
            if (Math.Abs((_vm.AudioService.CurrentPosition - target).TotalSeconds) > 2.4) _vm.AudioService.Seek(target);
            if (_vm.AudioService.IsPlaying != room.Playing) _vm.TogglePlay();
        }
    }
    /// <summary>
    /// Returns at most six tracks: the current track, then the tracks after it in the queue. For
    /// queue A–G with current C the result is C, D, E, F, G. If the current track isn't in the
    /// queue, tracks not matching it are taken from the start.
    /// </summary>
    private List<Track> GetListenRoomQueueSnapshot() {
        var queue = _vm.Queue.Where(t => t != null).ToList();
        var current = _vm.CurrentTrack;
        var idx = current == null ? -1 : queue.FindIndex(t => t.Matches(current));
        var upcoming = new List<Track>();
        if (current != null) upcoming.Add(current);
        var rest = idx >= 0 ? queue.Skip(idx + 1) : queue.Where(t => current == null || !t.Matches(current));
        upcoming.AddRange(rest.Take(Math.Max(0, 6 - upcoming.Count)));
        return upcoming;
    }
    /// <summary>
    /// Runs only for a guest in a room, one sync at a time.
    /// </summary>
    private async Task SyncListenRoomQueueAsync(ListenTogetherService.ListenRoomState room, Track current) {
        if (_listenRoomQueueSyncing || _listenRoomIsHost || string.IsNullOrWhiteSpace(_listenRoomCode)) return;
        var snapshots = (room.Queue ?? new List<ListenTogetherService.ListenTrackSnapshot>()).Where(t => t != null).Take(6).ToList();
        // Falls back to the room's playing track when the queue is empty. When a current track is
        // given, the room's track is put first if it is missing from the list.
        if (snapshots.Count == 0 && room.Track != null) snapshots.Add(room.Track);
        if (current != null && room.Track != null && !snapshots.Any(t => ListenTrackKey(t) == ListenTrackKey(room.Track)))
            snapshots.Insert(0, room.Track);
        // The signature joins cache keys. The same room queue as last applied skips the work.
        var signature = string.Join(";", snapshots.Select(ListenRoomCacheKey));
        if (string.Equals(signature, _listenRoomQueueSignature, StringComparison.Ordinal)) return;
        _listenRoomQueueSyncing = true;
        // These are captured so the result can be dropped if the room, role or current track
        // changes while the searches run.
        var expectedCurrentKey = current == null ? "" : ListenLocalTrackKey(current);
        var roomCode = _listenRoomCode;
        try {
            Track? desiredCurrent = current;
            if (desiredCurrent == null && room.Track != null) desiredCurrent = await ResolveListenRoomTrackAsync(room.Track);
            // Resolves all snapshots except the one for the current track in parallel.
            var resolved = await Task.WhenAll(snapshots.Where(t => desiredCurrent == null || ListenTrackKey(t) != ListenLocalTrackKey(desiredCurrent)).ToList().Select(ResolveListenRoomTrackAsync));
            if (_listenRoomCode != roomCode || _listenRoomIsHost || (desiredCurrent != null && !string.Equals(ListenLocalTrackKey(_vm.CurrentTrack), expectedCurrentKey, StringComparison.Ordinal))) return;
            var tracks = new List<Track>();
            if (desiredCurrent != null) tracks.Add(desiredCurrent);
            // Unresolved entries are dropped, and so are tracks that Match one already in the
            // list, so the current track stays first and isn't repeated.
            tracks.AddRange(resolved.Where(t => t != null).Cast<Track>().Where(t => !tracks.Any(existing => existing.Matches(t))));
            // If nothing resolved, the existing queue is kept and the signature stays unset, so a
            // later pulse retries.
            if (tracks.Count == 0) return;
            _vm.Queue.Clear();
            foreach (var track in tracks) _vm.Queue.Add(track);
            _listenRoomQueueSignature = signature;
            UpdateQueueList();
        } finally { _listenRoomQueueSyncing = false; }
    }
    /// <summary>
    /// Looks in the cache first, then in the local queue and the current track by artist|title key.
    /// Only then does it search. Only successes are cached, so a miss searches again on the next
    /// call.
    /// </summary>
    private async Task<Track?> ResolveListenRoomTrackAsync(ListenTogetherService.ListenTrackSnapshot remote) {
        var cacheKey = ListenRoomCacheKey(remote);
        if (_listenRoomTrackCache.TryGetValue(cacheKey, out var cached)) return cached;
        var local = _vm.Queue.FirstOrDefault(t => ListenLocalTrackKey(t) == ListenTrackKey(remote));
        if (local == null && _vm.CurrentTrack != null && ListenLocalTrackKey(_vm.CurrentTrack) == ListenTrackKey(remote)) local = _vm.CurrentTrack;
        if (local != null) { _listenRoomTrackCache[cacheKey] = local; return local; }
        var query = $"{remote.Artist} {remote.Title}";
        // Searches "Artist Title" across all sources.
        var any = await MusicApiService.SearchAsync(query, "all");
        var exact = any.Where(t => string.Equals(t.Title.Trim(), remote.Title.Trim(), StringComparison.OrdinalIgnoreCase) &&
                                   string.Equals(t.Artist.Trim(), remote.Artist.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        // Prefers an exact title and artist match from the room's source, then an exact match from
        // any source, then a result whose title alone matches.
        var match = exact.FirstOrDefault(t => string.Equals(t.Source, remote.Source, StringComparison.OrdinalIgnoreCase))
                 ?? exact.FirstOrDefault()
                 ?? any.FirstOrDefault(t => string.Equals(t.Title.Trim(), remote.Title.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match != null) {
            // Fills in a missing duration from the snapshot so the local track shows a length.
            if (match.Duration <= TimeSpan.Zero && remote.DurationSeconds > 0) match.Duration = TimeSpan.FromSeconds(remote.DurationSeconds);
            _listenRoomTrackCache[cacheKey] = match;
        }
        return match;
    }
    /// <summary>
    /// Keys trim only the ends of the joined string and upper-case it invariantly: "Artist|Title"
    /// becomes "ARTIST|TITLE".
    /// </summary>
    private static string ListenTrackKey(ListenTogetherService.ListenTrackSnapshot track) => ($"{track.Artist}|{track.Title}").Trim().ToUpperInvariant();
    private static string ListenLocalTrackKey(Track? track) => track == null ? "" : ($"{track.Artist}|{track.Title}").Trim().ToUpperInvariant();
    /// <summary>
    /// Adding source and id makes the same song from different sources cache separately.
    /// </summary>
    private static string ListenRoomCacheKey(ListenTogetherService.ListenTrackSnapshot track) => $"{track.Source}|{track.Id}|{ListenTrackKey(track)}";
    /// <summary>
    /// Returns true outside a room, for the host, or while remote state is being applied. For a
    /// guest it shows why and blocks the action.
    /// </summary>
    private bool CanControlListenRoomPlayback() {
        if (string.IsNullOrWhiteSpace(_listenRoomCode) || _listenRoomIsHost || _listenRoomApplyingRemoteState) return true;
        ListenRoomStatusText.Text = "В этой комнате воспроизведением управляет ведущий.";
        return false;
    }
    /// <summary>
    /// Play/pause, next and previous are blocked for guests. Like, queue, clear and fullscreen
    /// below are not.
    /// </summary>
    private void PlayPause_Click(object sender, RoutedEventArgs e) { if (!CanControlListenRoomPlayback()) return; _vm.TogglePlay(); }
    private void Next_Click(object sender, RoutedEventArgs e) { if (!CanControlListenRoomPlayback()) return; _vm.NextTrack(); }
    private void Prev_Click(object sender, RoutedEventArgs e) { if (!CanControlListenRoomPlayback()) return; _vm.PrevTrack(); }

    private void Shuffle_Click(object sender, RoutedEventArgs e)
    {
        if (!CanControlListenRoomPlayback()) return;
        _vm.ToggleShuffle();
        // White marks shuffle on and grey marks it off. The same brush goes to the player and
        // fullscreen icons.
        var onBrush = new SolidColorBrush(_vm.IsShuffle ? Colors.White : Windows.UI.Color.FromArgb(255, 136, 136, 136));
        PlayerShuffleIcon.Foreground = onBrush;
        FsShuffleIcon.Foreground = onBrush;
    }

    private void Repeat_Click(object sender, RoutedEventArgs e)
    {
        if (!CanControlListenRoomPlayback()) return;
        _vm.ToggleRepeat();
        var onBrush = new SolidColorBrush(_vm.IsRepeat ? Colors.White : Windows.UI.Color.FromArgb(255, 136, 136, 136));
        PlayerRepeatIcon.Foreground = onBrush;
        FsRepeatIcon.Foreground = onBrush;
    }
    private void Like_Click(object sender, RoutedEventArgs e) { _vm.ToggleLike(_vm.CurrentTrack); }
    private void ToggleQueue_Click(object sender, RoutedEventArgs e) { _vm.ToggleQueue(); }
    private void ClearQueue_Click(object sender, RoutedEventArgs e)
    {
        _vm.ClearQueue();
        UpdateQueueList();
    }
    private void ToggleFullscreen_Click(object sender, RoutedEventArgs e) { _vm.ToggleFullscreen(); }
    private void PlayerLyrics_Click(object sender, RoutedEventArgs e)
    {
        // A second press leaves fullscreen. Otherwise lyrics open and fullscreen turns on.
        if (_vm.IsFullscreen) { _vm.IsFullscreen = false; return; }
        _isLyricsOpen = true;
        _vm.IsFullscreen = true;
        UpdateLyricsUi(true);
    }
    public void ToggleInWindowLyrics() => PlayerLyrics_Click(this, new RoutedEventArgs());
    public void OpenInWindowLyrics()
    {
        _isLyricsOpen = true;
        _vm.IsFullscreen = true;
        UpdateLyricsUi(true);
    }
    public void CloseInWindowLyrics()
    {
        if (_vm.IsFullscreen)
            _vm.IsFullscreen = false;
    }
    private void CloseInWindowLyrics_Click(object sender, RoutedEventArgs e) => CloseInWindowLyrics();
    /// <summary>
    /// Toggles only the lyrics flag and keeps the fullscreen state.
    /// </summary>
    private void ToggleLyrics_Click(object sender, RoutedEventArgs e) { _isLyricsOpen = !_isLyricsOpen; UpdateLyricsUi(true); }

    private void FsSpeed_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is parsed with the invariant culture, so "1.25" works on any locale. Other
        // senders or unparsable tags do nothing.
        if (sender is SoundyContextMenuItem item && item.Tag is string x && double.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            _vm.AudioService.SetPlaybackSpeed(v);
            UpdateSpeedUi();
        }
    }

    private void BtnFsSpeed_Click(object sender, RoutedEventArgs e)
    {
        // A new menu is built on each click. Each item carries its speed as a string Tag for
        // FsSpeed_Click.
        var flyout = new SoundyContextMenu { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft };
        foreach (var speed in new[] { ("0.5× · Медленно", "0.5"), ("0.75×", "0.75"), ("1× · Обычно", "1.0"), ("1.25×", "1.25"), ("1.5×", "1.5"), ("2× · Быстро", "2.0") })
        {
            var item = new SoundyContextMenuItem { Text = speed.Item1, Tag = speed.Item2 };
            item.Click += (itemSender, _) => FsSpeed_Click(itemSender, new RoutedEventArgs());
            flyout.Items.Add(item);
        }
        flyout.ShowAt(BtnFsSpeed);
    }

    private void UpdateSpeedUi()
    {
        if (TxtFsSpeed == null) return;
        var speed = _vm.AudioService.PlaybackSpeed;
        // "0.##" shows 1.0 as "1×" and 1.25 as "1.25×".
        TxtFsSpeed.Text = speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "×";
    }

    private void RefreshPlayerEq()
    {
        // The suppress flag stays set while controls are written with stored values, and the
        // finally block resets it even on failure.
        _playerEqSuppress = true;
        try
        {
            // Builds the preset list, with "Custom" last, and ten band columns only once. Later
            // calls just write values into them.
            if (!_playerEqBuilt)
            {
                PlayerEqPreset.Items.Clear();
                foreach (var n in EqualizerService.PresetOrder)
                    PlayerEqPreset.Items.Add(new ComboBoxItem { Content = n, Tag = n });
                PlayerEqPreset.Items.Add(new ComboBoxItem { Content = "Custom", Tag = "Custom" });
                for (int i = 0; i < 10; i++)
                {
                    var col = new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center, Width = 32 };
                    var valLabel = new TextBlock { Text = "0", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 165, 180, 252)), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center };
                    // Each band slider covers −12 to +12 in 0.5 steps. Its Tag holds the band
                    // index.
                    var slider = new Slider { Orientation = Orientation.Vertical, Minimum = -12, Maximum = 12, Value = EqualizerService.ManualGains[i], StepFrequency = 0.5, Height = 118, IsThumbToolTipEnabled = false, HorizontalAlignment = HorizontalAlignment.Center, Tag = i };
                    slider.ValueChanged += PlayerEqBand_ValueChanged;
                    var fLabel = new TextBlock { Text = EqualizerService.BandLabels[i], Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120)), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center };
                    col.Children.Add(valLabel);
                    col.Children.Add(slider);
                    col.Children.Add(fLabel);
                    PlayerEqBands.Children.Add(col);
                    _playerEqSliders.Add(slider);
                    _playerEqLabels.Add(valLabel);
                }
                _playerEqBuilt = true;
            }
            PlayerEqToggle.IsOn = EqualizerService.Enabled;
            PlayerEqPreamp.Value = EqualizerService.ManualPreamp;
            PlayerEqPreampText.Text = $"{EqualizerService.ManualPreamp:+0.0;-0.0;0.0} dB";
            for (int i = 0; i < _playerEqSliders.Count; i++)
            {
                _playerEqSliders[i].Value = EqualizerService.ManualGains[i];
                // Gains show signed with at most one decimal: 3.5 becomes "+3.5", −2 becomes "-2",
                // 0 becomes "0".
                _playerEqLabels[i].Text = $"{EqualizerService.ManualGains[i]:+0.#;-0.#;0}";
            }
            SelectPlayerEqPreset(EqualizerService.PresetName);
            UpdatePlayerEqEnabledVisual();
        }
        finally { _playerEqSuppress = false; }
    }
}
