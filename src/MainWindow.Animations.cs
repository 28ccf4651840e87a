/*
 * Runs the main window's small pointer and icon animations and pushes the current track into the
 * player bar, queue, fullscreen and standby views. Each animation samples DateTime.UtcNow on a 16
 * ms DispatcherTimer, turns elapsed seconds into progress, and writes straight into a
 * ScaleTransform, TranslateTransform or RotateTransform. The last tick snaps to the exact target.
 * Pointer handlers give the helpers their press and release targets. AnimateScaleAndTranslate
 * keeps one timer per element in _feAnimTimers, and the heart pulse and folder bounce each reuse
 * their own timer field; the other helpers keep no reference to their timer. UpdateTrackUi reads
 * _vm.CurrentTrack and fills the named controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;

namespace SoundyNative;

public sealed partial class MainWindow
{
    // ─── Heart icon pop ────────────────────────────────────────────────────
    private void AnimateHeartPop(FrameworkElement elem)
    {
        if (elem is null) return;
        // Only the ScaleTransform from the tuple is used; the pop scales X and Y together around
        // whatever origin that transform already has.
        var (st, _, _) = EnsureTransforms(elem);
        long startTicks = DateTime.UtcNow.Ticks;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow.Ticks - startTicks) / 1e7;
            // Progress over 0.42 s is not clamped here; the next line stops the timer and restores
            // scale 1.0 once it reaches 1.
            double raw = elapsed / 0.42;
            if (raw >= 1.0) { timer.Stop(); st.ScaleX = 1.0; st.ScaleY = 1.0; return; }
            // A single sine hump: at raw 0.25 (about 0.1 s) the scale is 1 + 0.45 × 0.707 ≈ 1.32,
            // it peaks at 1.45 at raw 0.5, and it comes back to 1.0 at raw 1.
            double scale = 1.0 + 0.45 * Math.Sin(raw * Math.PI);
            st.ScaleX = scale; st.ScaleY = scale;
        };
        timer.Start();
    }

    // ─── Spin 360 ──────────────────────────────────────────────────────────
    private void AnimateSpin360(FrameworkElement elem, double durationMs = 360)
    {
        if (elem is null) return;
        var (_, rt, _) = EnsureTransforms(elem);
        // The spin starts from the current angle, so each call adds a full turn on top of the
        // previous one instead of resetting to zero.
        double startAngle = rt.Angle;
        long startTicks = DateTime.UtcNow.Ticks;
        double durationSec = durationMs / 1000.0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow.Ticks - startTicks) / 1e7;
            double t = Math.Clamp(elapsed / durationSec, 0.0, 1.0);
            double u = t - 1.0;
            // Polynomial ease with a fast start. At t=0, u=-1 gives 1 − 1.2 + 0.2 = 0. At t=0.5 it
            // gives 0.9. At t=0.9 it gives about 1.0008, a slight overshoot of under a degree. It
            // settles at exactly 1 when t reaches 1.
            double eased = t >= 1.0 ? 1.0 : 1.0 + 1.20 * u * u * u + 0.20 * u * u;
            rt.Angle = startAngle + 360.0 * eased;
            // The final write pins the angle to exactly startAngle + 360 so the interpolated value
            // leaves no rounding residue.
            if (t >= 1.0) { timer.Stop(); rt.Angle = startAngle + 360.0; }
        };
        timer.Start();
    }

    // ─── Player button hover/press ─────────────────────────────────────────
    private void PlayerBtn_PointerEntered(object sender, PointerRoutedEventArgs e) { }

    /// <summary>
    /// Leaving and releasing both return to scale 1.0 over 90 ms, while pressing shrinks to 0.93
    /// over a quicker 60 ms.
    /// </summary>
    private void PlayerBtn_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe)
            AnimateSpringScale(fe, 1.0, 90);
    }

    private void PlayerBtn_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe)
            AnimateSpringScale(fe, 0.93, 60);
    }

    private void PlayerBtn_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe)
            AnimateSpringScale(fe, 1.0, 90);
    }

    private void BrandPanel_PointerEntered(object sender, PointerRoutedEventArgs e) { }
    private void BrandPanel_PointerExited(object sender, PointerRoutedEventArgs e) { }

    private void BrandPanel_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Marking the tap handled stops it from routing up to parent elements before navigation to
        // Home.
        e.Handled = true;
        NavigateTo("Home");
    }

    // ─── Side button hover/press ───────────────────────────────────────────
    private void SidebarToggleBtn_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The icon is null-checked because this can run when the named element is absent.
        if (SidebarToggleIcon is not null)
            SidebarToggleIcon.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
    }

    private void SidebarToggleBtn_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (SidebarToggleIcon is not null)
            SidebarToggleIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 136, 136, 136));
    }

    /// <summary>
    /// Works on the named Scale_SidebarToggleBtn transform directly rather than looking one up from
    /// the sender.
    /// </summary>
    private void SidebarToggleBtn_PointerPressed(object sender, PointerRoutedEventArgs e)
        => AnimateScale(Scale_SidebarToggleBtn, 0.93, 60);

    private void SidebarToggleBtn_PointerReleased(object sender, PointerRoutedEventArgs e)
        => AnimateScale(Scale_SidebarToggleBtn, 1.0, 90);

    private void SideBtn_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The active side button is skipped so hover styling never overwrites its selected look;
        // the exit handler applies the same rule.
        if (sender is Button btn && btn != _activeSideBtn)
        {
            btn.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(16, 255, 255, 255));
            btn.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 255, 255, 255));
            // The border thickness stays 1 in both hover states, only its brush changes, so the
            // button's size does not shift.
            btn.BorderThickness = new Thickness(1);
            btn.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 241, 241, 245));
        }
    }

    private void SideBtn_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Button btn && btn != _activeSideBtn)
        {
            btn.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            btn.BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            btn.BorderThickness = new Thickness(1);
            btn.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 154, 155, 163));
        }
    }

    private void SideBtn_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe)
        {
            // find ScaleTransform inside TransformGroup
            ScaleTransform? st = null;
            // Accepts a RenderTransform that is either a TransformGroup, using its first
            // ScaleTransform child, or a bare ScaleTransform; any other transform means no press
            // animation.
            if (fe.RenderTransform is TransformGroup tg) st = tg.Children.OfType<ScaleTransform>().FirstOrDefault();
            else if (fe.RenderTransform is ScaleTransform s) st = s;
            if (st is not null) AnimateScale(st, 0.96, 70);
        }
    }

    private void SideBtn_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe)
        {
            ScaleTransform? st = null;
            if (fe.RenderTransform is TransformGroup tg) st = tg.Children.OfType<ScaleTransform>().FirstOrDefault();
            else if (fe.RenderTransform is ScaleTransform s) st = s;
            if (st is not null) AnimateScale(st, 1.0, 100);
        }
    }

    // ─── Animation helpers ─────────────────────────────────────────────────
    private void AnimateScaleAndTranslate(FrameworkElement elem, double targetScale, double targetTranslateY, double durationMs)
    {
        if (elem is null) return;
        // Stops any animation still running on this element so two timers never write the same
        // transforms; the new run starts from the current mid-animation values.
        if (_feAnimTimers.TryGetValue(elem, out var existing)) { existing.Stop(); _feAnimTimers.Remove(elem); }

        ScaleTransform? st = null;
        TranslateTransform? tt = null;
        if (elem.RenderTransform is TransformGroup tg)
        {
            st = tg.Children.OfType<ScaleTransform>().FirstOrDefault();
            tt = tg.Children.OfType<TranslateTransform>().FirstOrDefault();
        }
        else if (elem.RenderTransform is ScaleTransform s) st = s;
        else if (elem.RenderTransform is TranslateTransform t) tt = t;

        // The start scale is read from ScaleX only, since every helper here sets ScaleX and ScaleY
        // to the same value.
        double startScale = st?.ScaleX ?? 1.0;
        double startY = tt?.Y ?? 0;
        double dScale = targetScale - startScale;
        double dY = targetTranslateY - startY;
        // When both values are already within 0.001 of their targets, no timer is created or
        // registered.
        if (Math.Abs(dScale) < 0.001 && Math.Abs(dY) < 0.001) return;

        long startTicks = DateTime.UtcNow.Ticks;
        double durationSec = durationMs / 1000.0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        // The timer is registered before it starts so a later call for the same element can find
        // and stop it.
        _feAnimTimers[elem] = timer;
        timer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow.Ticks - startTicks) / 1e7;
            double raw = Math.Clamp(elapsed / durationSec, 0.0, 1.0);
            // Quadratic ease-out: raw 0.5 gives 1 − 0.25 = 0.75, so three quarters of the change
            // happens in the first half of the duration.
            double eased = 1.0 - (1.0 - raw) * (1.0 - raw);
            if (st is not null) { double sv = startScale + dScale * eased; st.ScaleX = sv; st.ScaleY = sv; }
            if (tt is not null) tt.Y = startY + dY * eased;
            if (raw >= 1.0)
            {
                timer.Stop();
                // On completion the timer removes its own entry, and the targets are then written
                // exactly.
                _feAnimTimers.Remove(elem);
                if (st is not null) { st.ScaleX = targetScale; st.ScaleY = targetScale; }
                if (tt is not null) tt.Y = targetTranslateY;
            }
        };
        timer.Start();
    }

    private void AnimateTranslateX(FrameworkElement elem, double targetX, double durationMs)
    {
        if (elem is null) return;
        TranslateTransform? tt = null;
        // Without a TranslateTransform, either alone or inside a group, the method returns without
        // animating.
        if (elem.RenderTransform is TransformGroup tg) tt = tg.Children.OfType<TranslateTransform>().FirstOrDefault();
        else if (elem.RenderTransform is TranslateTransform t) tt = t;
        if (tt is null) return;

        double startX = tt.X;
        double dx = targetX - startX;
        if (Math.Abs(dx) < 0.001) return;

        long startTicks = DateTime.UtcNow.Ticks;
        double durationSec = durationMs / 1000.0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow.Ticks - startTicks) / 1e7;
            double raw = Math.Clamp(elapsed / durationSec, 0.0, 1.0);
            double eased = 1.0 - (1.0 - raw) * (1.0 - raw);
            tt.X = startX + dx * eased;
            if (raw >= 1.0) { timer.Stop(); tt.X = targetX; }
        };
        timer.Start();
    }

    private void AnimateRotate(RotateTransform rt, double targetAngle, double durationMs)
    {
        if (rt is null) return;
        double startAngle = rt.Angle;
        double dAngle = targetAngle - startAngle;
        // Angle changes under 0.01 degrees are ignored, and no timer is started.
        if (Math.Abs(dAngle) < 0.01) return;

        long startTicks = DateTime.UtcNow.Ticks;
        double durationSec = durationMs / 1000.0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow.Ticks - startTicks) / 1e7;
            double raw = Math.Clamp(elapsed / durationSec, 0.0, 1.0);
            double eased = 1.0 - (1.0 - raw) * (1.0 - raw);
            rt.Angle = startAngle + dAngle * eased;
            if (raw >= 1.0) { timer.Stop(); rt.Angle = targetAngle; }
        };
        timer.Start();
    }

    private void AnimateScale(ScaleTransform st, double targetScale, double durationMs)
    {
        if (st is null) return;
        // Example: pressing a side button from 1.0 to 0.96 over 70 ms gives, at 35 ms, raw 0.5,
        // eased 0.75 and scale 0.97.
        double startScale = st.ScaleX;
        double dScale = targetScale - startScale;
        if (Math.Abs(dScale) < 0.001) return;

        long startTicks = DateTime.UtcNow.Ticks;
        double durationSec = durationMs / 1000.0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow.Ticks - startTicks) / 1e7;
            double raw = Math.Clamp(elapsed / durationSec, 0.0, 1.0);
            double eased = 1.0 - (1.0 - raw) * (1.0 - raw);
            double sv = startScale + dScale * eased;
            st.ScaleX = sv; st.ScaleY = sv;
            if (raw >= 1.0) { timer.Stop(); st.ScaleX = targetScale; st.ScaleY = targetScale; }
        };
        timer.Start();
    }

    /// <summary>
    /// Two beats over 0.44 s. The first 35% of progress (about 0.15 s) peaks at 1.28. The next 35%
    /// peaks at 1.18. The icon then rests at 1.0 until the timer ends.
    /// </summary>
    private void PulseHeartIcon()
    {
        if (Scale_SideLikedIcon is null) return;
        // Stopping the previous pulse makes a repeated call restart from the first beat, with no
        // second timer writing the same transform.
        _heartPulseTimer?.Stop();
        long startTicks = DateTime.UtcNow.Ticks;
        _heartPulseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _heartPulseTimer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow.Ticks - startTicks) / 1e7;
            double raw = elapsed / 0.44;
            if (raw >= 1.0) { _heartPulseTimer?.Stop(); Scale_SideLikedIcon.ScaleX = 1.0; Scale_SideLikedIcon.ScaleY = 1.0; return; }
            double scale;
            // Each beat maps its 0.35-wide slice of progress onto half a sine period, so every
            // beat starts and ends at scale 1.0.
            if (raw < 0.35) scale = 1.0 + 0.28 * Math.Sin(raw / 0.35 * Math.PI);
            else if (raw < 0.7) scale = 1.0 + 0.18 * Math.Sin((raw - 0.35) / 0.35 * Math.PI);
            else scale = 1.0;
            Scale_SideLikedIcon.ScaleX = scale;
            Scale_SideLikedIcon.ScaleY = scale;
        };
        _heartPulseTimer.Start();
    }

    /// <summary>
    /// Lifts the folder icon up to 5 px (negative Y is upward) and back along a sine over 0.35 s,
    /// peaking at about 0.175 s.
    /// </summary>
    private void BounceFolderIcon()
    {
        if (Trans_SideFolderIcon is null) return;
        // As with the heart pulse, a running bounce is stopped so a new one restarts from Y = 0
        // instead of stacking.
        _folderBounceTimer?.Stop();
        long startTicks = DateTime.UtcNow.Ticks;
        _folderBounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _folderBounceTimer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow.Ticks - startTicks) / 1e7;
            double raw = elapsed / 0.35;
            if (raw >= 1.0) { _folderBounceTimer?.Stop(); Trans_SideFolderIcon.Y = 0; return; }
            double yy = -5.0 * Math.Sin(raw * Math.PI);
            Trans_SideFolderIcon.Y = yy;
        };
        _folderBounceTimer.Start();
    }

    // ─── Language UI ───────────────────────────────────────────────────────
    private void UpdateLanguageUi()
    {
        // Every sidebar and queue label is refilled from LocalizationService by key; of these,
        // only SideSettingsText is null-checked.
        SideHomeText.Text = LocalizationService.Get("Home");
        SideDiscoverText.Text = LocalizationService.Get("Discover");
        SideSearchText.Text = LocalizationService.Get("Search");
        SideLibraryText.Text = LocalizationService.Get("Library");
        SideLostMediaText.Text = LocalizationService.Get("LostMedia");
        if (SideSettingsText is not null) SideSettingsText.Text = LocalizationService.Get("Settings");
        SidePlaylistsHeader.Text = LocalizationService.Get("Playlists");
        SideLikedText.Text = LocalizationService.Get("LikedSongs");
        SideHistoryText.Text = LocalizationService.Get("History");
        SideNewPlaylistText.Text = LocalizationService.Get("NewPlaylist");
        QueueHeaderTitle.Text = LocalizationService.Get("Queue");
        QueueNowPlayingHeader.Text = LocalizationService.Get("NowPlaying");
        QueueUpNextHeader.Text = LocalizationService.Get("UpNext");
    }

    // ─── UpdateTrackUi ─────────────────────────────────────────────────────
    private void UpdateTrackUi()
    {
        var track = _vm.CurrentTrack;
        if (track is null)
        {
            // With no current track the view goes idle and the pill is animated out, returning
            // before any track field is read.
            ShowIdlePlayerState();
            AnimatePlayerPill(false);
            return;
        }

        AnimatePlayerPill(true);

        // A track change is detected by cover URL, with null treated as empty, so two tracks with
        // the same cover URL do not trigger the crossfades below.
        bool trackChanged = _lastCoverUrlForUi != (track.CoverUrl ?? string.Empty);
        _lastCoverUrlForUi = track.CoverUrl ?? string.Empty;

        // Cover images
        CoverCacheService.SetCover(PlayerCover, track.CoverUrl, 120);
        CoverCacheService.SetCover(QueueNowCover, track.CoverUrl, 120);
        // The fullscreen cover is requested at 720 while the player and queue covers use 120.
        CoverCacheService.SetCover(FsCover, track.CoverUrl, 720);

        // Animate cover crossfade on track change
        if (trackChanged)
        {
            // The blurred background fades over 520 ms, slower than the 320 ms cover fades.
            CrossfadeElement(FsCover, 320);
            CrossfadeElement(PlayerCover, 320);
            CrossfadeElement(FsBlurredBackground, 520);
            AnimateFullscreenTrackChange();
        }

        // Blurred background, falling back to the placeholder
        ImageSource? blurred = !string.IsNullOrWhiteSpace(track.CoverUrl)
            ? BlurService.GetBlurredCover(track.CoverUrl) : null;
        // PlaceholderBlur is used when the track has no cover URL or when the blur service returns
        // null.
        FsBlurredBackground.Source = blurred ?? PlaceholderBlur;

        // Player bar text
        PlayerTitle.Text = track.Title;
        PlayerArtist.Text = track.Artist;

        // The badge key prefers the track's own Source and otherwise infers one from its id and
        // audio URL.
        var srcKey = !string.IsNullOrEmpty(track.Source) ? track.Source
            : MusicSource.Infer(track.Id, null, track.AudioUrl);
        PlayerSourceBadge.Source = srcKey;
        if (PlayerCoverSourceBadge is not null) PlayerCoverSourceBadge.Source = srcKey;
        PlayerAiBadge.Visibility = track.IsAiGenerated ? Visibility.Visible : Visibility.Collapsed;
        // The fullscreen AI badge mirrors the player badge's visibility.
        FsAiBadge.Visibility = PlayerAiBadge.Visibility;

        // Queue panel
        QueueNowTitle.Text = track.Title;
        QueueNowArtist.Text = track.Artist;

        // Fullscreen metadata
        FsTitle.Text = track.Title;
        FsArtist.Text = track.Artist;

        // Like state
        var heartColor = track.IsLiked ? Microsoft.UI.Colors.Red : Windows.UI.Color.FromArgb(255, 136, 136, 136);
        PlayerLikeIcon.Foreground = new SolidColorBrush(heartColor);
        PlayerLikeIcon.Symbol = track.IsLiked ? SfSymbol.HeartFill : SfSymbol.Heart;
        FsLikeIcon.Foreground = track.IsLiked ? new SolidColorBrush(Microsoft.UI.Colors.Red) : new SolidColorBrush(Microsoft.UI.Colors.White);
        FsLikeIcon.Symbol = track.IsLiked ? SfSymbol.HeartFill : SfSymbol.Heart;

        // Standby
        if (StandByCenterCover is not null)
            CoverCacheService.SetCover(StandByCenterCover, track.CoverUrl, 320);
        if (StandByIntroCover is not null)
            CoverCacheService.SetCover(StandByIntroCover, track.CoverUrl, 720);
        if (StandByCenterTitle is not null) StandByCenterTitle.Text = track.Title;
        if (StandByCenterArtist is not null) StandByCenterArtist.Text = track.Artist;
        // The standby time and duration strings are copied once, at the moment the track UI is
        // refreshed.
        if (StandByCenterTime is not null) StandByCenterTime.Text = _vm.CurrentTimeStr;
        if (StandByDurationText is not null) StandByDurationText.Text = _vm.DurationStr;

        // Cover color
        Windows.UI.Color vibrantColor = GetVibrantColorForTrack(track);
        // A color is applied immediately. When CoverColorAnalyzer has no entry for this cover URL
        // yet, an extraction is started without awaiting it.
        ApplyCoverColor(vibrantColor);

        // If not extracted yet, queue async extraction
        if (!CoverColorAnalyzer.TryGet(track.CoverUrl, out _))
            _ = RefreshCoverColorAsync(track);

        // Standby blurred background
        if (StandByBlurredBg is not null)
            StandByBlurredBg.Source = blurred ?? PlaceholderBlur;

        // Queue list
        UpdateQueueList();

        // Lyrics
        if (_isLyricsOpen) _ = LoadLyricsForCurrentTrackAsync();
        // In-window lyrics reload when that panel is open. When neither lyrics view is open, the
        // cached lyrics and last track id are cleared so the next opening loads afresh.
        if (_isInWindowLyricsOpen) _ = LoadInWindowLyricsForCurrentTrackAsync();
        else if (!_isLyricsOpen) { _currentLyrics = null; _lastLyricsTrackId = null; }
    }
}
