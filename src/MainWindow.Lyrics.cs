/*
 * Drives the lyrics views of the main window: the full-screen lyrics panel beside the center grid,
 * and an in-window lyrics layout with its own header and gradient background. Opening or closing
 * the full-screen panel goes through UpdateLyricsUi, which restyles the toggle button, slides the
 * center grid and starts LoadLyricsForCurrentTrackAsync without awaiting it. Both loaders fetch
 * through LyricsService and hand the result to a LyricsPresenter that reads playback position and
 * state from the audio service. They share one cache, _lastLyricsTrackId plus _currentLyrics, so
 * whichever view loaded a track first spares the other a second fetch. Small storyboard helpers do
 * the sliding, fading and tweening, and a DispatcherTimer bounces the three waiting dots.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using SoundyNative.Services;

namespace SoundyNative
{
    public sealed partial class MainWindow : Window
    {
        // ======================== LYRICS ========================
        private void FsUtilityButton_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // Only Button senders are restyled; the handler can be shared by several utility
            // buttons.
            if (sender is not Button button)
            {
                return;
            }

            // While lyrics are open, the lyrics button keeps the active styling set by
            // UpdateLyricsUi, so hover must not overwrite it.
            if (button == BtnFsLyrics && _isLyricsOpen)
            {
                return;
            }

            // Alpha 30 of 255 gives roughly 12% white fill, with a slightly stronger 44-alpha
            // border for the hover outline.
            button.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(30, 255, 255, 255));
            button.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(44, 255, 255, 255));
            button.BorderThickness = new Thickness(1);
        }

        private void FsUtilityButton_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            // Same guard as on enter: leaving the open lyrics button must not clear its active
            // look.
            if (button == BtnFsLyrics && _isLyricsOpen)
            {
                return;
            }

            button.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            button.BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            button.BorderThickness = new Thickness(0);
        }

        /// <summary>
        /// Applies the current _isLyricsOpen state to the panel, the lyrics button and both lyrics
        /// icons. With animate false, the grid offset and visibility are set at once with no
        /// storyboard.
        /// </summary>
        private void UpdateLyricsUi(bool animate = true)
        {
            if (FsLyricsPanel == null) return;

            if (_isLyricsOpen)
            {
                FsLyricsPanel.Visibility = Visibility.Visible;

                if (BtnFsLyrics != null)
                {
                    BtnFsLyrics.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(122, 36, 56, 78));
                    BtnFsLyrics.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(160, 119, 150, 184));
                    BtnFsLyrics.BorderThickness = new Thickness(1);
                }
                if (IconFsLyrics != null)
                {
                    IconFsLyrics.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 218, 235, 255));
                }
                if (PlayerLyricsIcon != null)
                {
                    PlayerLyricsIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 218, 235, 255));
                }

                // Opening slides the center grid from LyricsShiftX back to its resting X of 0.
                // Without animation the offset is simply reset.
                if (animate)
                {
                    SlideCenterGrid(LyricsShiftX, 0, null);
                }
                else if (Trans_FsCenterGrid != null)
                {
                    Trans_FsCenterGrid.X = 0;
                }

                AnimateLyricsEntrance();
                // The load runs without being awaited; it handles its own empty and stale states.
                _ = LoadLyricsForCurrentTrackAsync();
            }
            else
            {
                // Closing: the lyrics panel fades out while the center grid slides back.
                if (BtnFsLyrics != null)
                {
                    BtnFsLyrics.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                    BtnFsLyrics.BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                    BtnFsLyrics.BorderThickness = new Thickness(0);
                }
                if (IconFsLyrics != null)
                {
                    IconFsLyrics.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 231, 235));
                }
                if (PlayerLyricsIcon != null)
                {
                    PlayerLyricsIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 136, 136, 136));
                }

                // Animates only if the panel is actually showing; an already-collapsed panel goes
                // straight to the reset branch.
                if (animate && FsLyricsPanel.Visibility == Visibility.Visible)
                {
                    // The slide takes 460 ms while the fade takes 240 ms, so the panel is already
                    // transparent before it is collapsed. The callback then restores Opacity to 1
                    // so the next opening is not invisible, and returns X to 0.
                    SlideCenterGrid(0, LyricsShiftX, () =>
                    {
                        FsLyricsPanel.Visibility = Visibility.Collapsed;
                        FsLyricsPanel.Opacity = 1.0;
                        if (Trans_FsCenterGrid != null)
                        {
                            Trans_FsCenterGrid.X = 0;
                        }
                    });
                    FadeElement(FsLyricsPanel, 1.0, 0.0, 240);
                }
                else
                {
                    FsLyricsPanel.Visibility = Visibility.Collapsed;
                    if (Trans_FsCenterGrid != null) Trans_FsCenterGrid.X = 0;
                }
            }
        }

        /// <summary>
        /// Animates the shared TranslateTransform on FsCenterGrid between two X offsets.
        /// </summary>
        private void SlideCenterGrid(double fromX, double toX, Action? onComplete = null)
        {
            // With no transform to animate, the callback still runs at once, so the closing
            // cleanup (collapse and reset) is never skipped.
            if (Trans_FsCenterGrid == null)
            {
                onComplete?.Invoke();
                return;
            }

            try
            {
                // Stops any slide still running so two storyboards do not fight over the same X
                // property; the new one starts by jumping X to fromX.
                _centerSlideSb?.Stop();
                Trans_FsCenterGrid.X = fromX;

                var sb = new Storyboard();
                var anim = new DoubleAnimation
                {
                    From = fromX,
                    To = toX,
                    Duration = TimeSpan.FromMilliseconds(460),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    EnableDependentAnimation = true
                };
                Storyboard.SetTarget(anim, Trans_FsCenterGrid);
                // TranslateTransform exposes the axis on XAML property "X".
                Storyboard.SetTargetProperty(anim, "X");
                sb.Children.Add(anim);

                if (onComplete != null)
                {
                    // Completion runs the caller's cleanup, such as collapsing the panel after the
                    // close slide.
                    sb.Completed += (s, e) => onComplete();
                }

                // Keeping the storyboard in _centerSlideSb is what lets the next call stop it.
                _centerSlideSb = sb;
                sb.Begin();
            }
            catch
            {
                // If building or starting the storyboard throws, the callback still runs so the UI
                // ends in its final state without the animation.
                onComplete?.Invoke();
            }
        }

        /// <summary>
        /// Fades Opacity linearly with no easing. These storyboards are not kept, so overlapping
        /// fades on one element are not stopped; any failure is swallowed and the element keeps its
        /// current opacity.
        /// </summary>
        private static void FadeElement(UIElement el, double from, double to, double durationMs)
        {
            try
            {
                var sb = new Storyboard();
                var anim = new DoubleAnimation
                {
                    From = from,
                    To = to,
                    Duration = TimeSpan.FromMilliseconds(durationMs),
                    EnableDependentAnimation = true
                };
                Storyboard.SetTarget(anim, el);
                Storyboard.SetTargetProperty(anim, "Opacity");
                sb.Children.Add(anim);
                sb.Begin();
            }
            catch
            {
            }
        }

        // =============== TIMED LYRICS: LOADER + RENDERER ===============

        private static string LyricsTrackIdentity(Models.Track? track)
        {
            // Key for the lyrics cache and the stale-result check. For Source "x", Id "7", Artist
            // " A " and Title "B" it yields "x|7|A|B"; trimming makes whitespace-only differences
            // in artist or title map to the same key.
            return track == null ? string.Empty : $"{track.Source}|{track.Id}|{track.Artist.Trim()}|{track.Title.Trim()}";
        }

        /// <summary>
        /// Full-screen loader: reuses cached lyrics for the same track, otherwise clears the old
        /// presenter content, shows a skeleton, fetches, and then shows either the lines or an
        /// empty-state message.
        /// </summary>
        private async Task LoadLyricsForCurrentTrackAsync()
        {
            var track = _vm.CurrentTrack;
            if (track == null)
            {
                ShowLyricsEmptyState("Нет трека для отображения слов");
                return;
            }

            var trackId = LyricsTrackIdentity(track);
            // A cache hit needs both a matching key and non-null data, so a fetch that returned
            // null is retried the next time the panel opens.
            if (_lastLyricsTrackId == trackId && _currentLyrics != null)
            {
                // Same track, same data — just re-apply UI (size/anchor) without a fetch.
                PopulateLyricsUi(_currentLyrics);
                return;
            }

            // The key is recorded before the await, so another load for the same track started
            // during the fetch does not see a cache hit, because _currentLyrics stays null until
            // the fetch returns.
            _lastLyricsTrackId = trackId;
            _currentLyrics = null;
            if (FsLyricsStatusPanel != null)
            {
                FsLyricsStatusPanel.Visibility = Visibility.Collapsed;
            }
            // Width 590 matches the presenter layout's MaxWidth, so the skeleton lines span the
            // same width as the real lyrics.
            SetLyricsSkeleton(FsLyricsSkeletonHost, true, 590);
            if (FsLyricsScrollViewer != null) FsLyricsScrollViewer.Visibility = Visibility.Collapsed;
            _fsLyrics?.Clear();
            FsLyricsStack?.Children.Clear();
            // The old lines are cleared from the presenter, the stack and the button list, so
            // nothing from the previous track stays visible during the fetch.
            _lyricButtons.Clear();

            var lyrics = await LyricsService.GetLyricsAsync(track);

            // Track might have changed while we were fetching — drop stale result.
            if (!string.Equals(LyricsTrackIdentity(_vm.CurrentTrack), trackId, StringComparison.Ordinal))
            {
                return;
            }

            _currentLyrics = lyrics;

            SetLyricsSkeleton(FsLyricsSkeletonHost, false, 590);
            if (lyrics == null || !lyrics.HasLyrics)
            {
                ShowLyricsEmptyState("Слова для этой песни пока не найдены");
                return;
            }

            if (FsLyricsStatusPanel != null)
            {
                FsLyricsStatusPanel.Visibility = Visibility.Collapsed;
            }
            if (FsLyricsScrollViewer != null) FsLyricsScrollViewer.Visibility = Visibility.Visible;

            PopulateLyricsUi(lyrics);
        }

        /// <summary>
        /// Builds the seven skeleton lines only the first time a host is empty; later calls just
        /// toggle visibility, so the width argument matters only on that first build.
        /// </summary>
        private static void SetLyricsSkeleton(StackPanel host, bool loading, double width)
        {
            if (host == null)
            {
                return;
            }

            if (loading && host.Children.Count == 0)
            {
                host.Children.Add(Controls.Skeleton.Lines(count: 7, height: 26, spacing: 24, maxWidth: width));
            }

            host.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Hides the skeleton and lyrics and shows the message. The sync badge is blanked so it
        /// does not describe lyrics that are no longer shown.
        /// </summary>
        private void ShowLyricsEmptyState(string message)
        {
            SetLyricsSkeleton(FsLyricsSkeletonHost, false, 590);
            if (FsLyricsStatusPanel != null)
            {
                FsLyricsStatusPanel.Visibility = Visibility.Visible;
            }
            if (TxtFsLyricsStatus != null) TxtFsLyricsStatus.Text = message;
            if (FsLyricsScrollViewer != null) FsLyricsScrollViewer.Visibility = Visibility.Collapsed;
            if (TxtLyricsBadge != null) TxtLyricsBadge.Text = "";
        }

        /// <summary>
        /// Shows the lyrics through the shared <see cref="Controls.LyricsPresenter"/> instance,
        /// creating it on first use, and updates the sync badge.
        /// </summary>
        private void PopulateLyricsUi(LyricsResult lyrics)
        {
            // Without both the stack and the scroll viewer there is nowhere to render, and the
            // presenter cannot be built.
            if (FsLyricsStack == null || FsLyricsScrollViewer == null)
            {
                return;
            }

            // The presenter is built once and reused for every track, so the layout values here
            // apply for the window's lifetime. AnchorFraction 0.40 places the active line at 40%
            // of the viewport height, judging by its name.
            _fsLyrics ??= CreateLyricsPresenter(
                FsLyricsScrollViewer,
                FsLyricsStack,
                new Controls.LyricsLayout
                {
                    FontSize = 40,
                    MaxWidth = 590,
                    LineGap = 7,
                    AnchorFraction = 0.40,
                    ActiveScale = 1.04,
                    InactiveOpacity = 0.44
                });

            _fsLyrics.Show(lyrics);

            if (TxtLyricsBadge != null)
            {
                // IsEstimated decides the badge: grey for lyrics without sync, green for
                // synchronized lyrics.
                TxtLyricsBadge.Text = _fsLyrics.IsEstimated ? "• текст без синхронизации" : "• синхронизировано";
                TxtLyricsBadge.Foreground = new SolidColorBrush(_fsLyrics.IsEstimated
                    ? Windows.UI.Color.FromArgb(255, 180, 180, 180)
                    : Windows.UI.Color.FromArgb(255, 16, 185, 129));
            }

            // The presenter runs only while the full-screen panel is open, so a closed panel does
            // not keep tracking playback.
            _fsLyrics.SetRunning(_isLyricsOpen);
        }

        /// <summary>
        /// Called to keep the open panel live: it does nothing unless the panel is open and the
        /// presenter has lines, then hides the waiting placeholder and makes sure the presenter
        /// runs.
        /// </summary>
        private void UpdateLiveLyrics()
        {
            if (!_isLyricsOpen || _fsLyrics == null || !_fsLyrics.HasLines)
            {
                return;
            }

            // Once lyrics are available, the waiting placeholder yields to the scrolling text.
            if (FsLyricsWaitingPanel != null)
            {
                FsLyricsWaitingPanel.Visibility = Visibility.Collapsed;
            }

            _fsLyrics.SetRunning(true);
        }

        private Controls.LyricsPresenter CreateLyricsPresenter(
            ScrollViewer sv, StackPanel stack, Controls.LyricsLayout layout)
        {
            // Playback is passed as delegates, not values, so the presenter reads position, play
            // state and duration fresh each time, and can seek the audio service through the last
            // callback.
            return new Controls.LyricsPresenter(
                sv,
                stack,
                layout,
                () => _vm.AudioService.CurrentPosition,
                () => _vm.AudioService.IsPlaying,
                () => _vm.AudioService.Duration,
                t => _vm.AudioService.Seek(t));
        }

        /// <summary>
        /// Tweens a numeric DP (e.g. Zoom.ZoomFactor) from its current value to <paramref name="to"/> over <paramref name="durationMs"/>.
        /// Uses Storyboard so the value update flows correctly; no-op if the storyboard isn't supported on the target type.
        /// </summary>
        private static void AnimateDouble(DependencyObject target, string property, double to, double durationMs)
        {
            // No From is set, so the tween starts from the property's current value. Any
            // exception, such as an unsupported target property, is swallowed and the value stays
            // as it is.
            try
            {
                var sb = new Storyboard();
                var anim = new DoubleAnimation
                {
                    To = to,
                    Duration = TimeSpan.FromMilliseconds(durationMs),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    EnableDependentAnimation = true
                };
                Storyboard.SetTarget(anim, target);
                Storyboard.SetTargetProperty(anim, property);
                sb.Children.Add(anim);
                sb.Begin();
            }
            catch { }
        }

        /// <summary>
        /// The timer is created once and reused; calling this again while it is running changes
        /// nothing.
        /// </summary>
        private void StartWaitingDotsAnim()
        {
            if (_waitingDotsTimer == null)
            {
                _waitingDotsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                _waitingDotsTimer.Tick += (s, e) => {
                    // Each 30 ms tick adds 0.18 rad, so one cycle takes about 35 ticks, roughly
                    // 1.05 s. The 0.6 rad offsets delay each dot by about 3 ticks (about 100 ms),
                    // giving a wave. Math.Max clamps the negative half of the sine, so each dot
                    // rises up to 7 px, then rests for half the cycle.
                    _waitingDotsPhase += 0.18;
                    if (Trans_Dot1 != null) Trans_Dot1.Y = -7.0 * Math.Max(0.0, Math.Sin(_waitingDotsPhase));
                    if (Trans_Dot2 != null) Trans_Dot2.Y = -7.0 * Math.Max(0.0, Math.Sin(_waitingDotsPhase - 0.6));
                    if (Trans_Dot3 != null) Trans_Dot3.Y = -7.0 * Math.Max(0.0, Math.Sin(_waitingDotsPhase - 1.2));
                };
            }
            if (!_waitingDotsTimer.IsEnabled) _waitingDotsTimer.Start();
        }

        private void StopWaitingDotsAnim()
        {
            // Stopping leaves the dots at their last offsets; the phase carries over to the next
            // start.
            _waitingDotsTimer?.Stop();
        }

        /// <summary>
        /// Picks a fallback background color from a fixed palette by hashing title and artist. For
        /// example, a hash of 25 gives 25 % 12 = 1, the second entry.
        /// </summary>
        private Windows.UI.Color GetSpotifyLyricsColor(Models.Track track)
        {
            if (track == null) return Windows.UI.Color.FromArgb(255, 60, 70, 35); // Oliveish default
            
            int hash = Math.Abs((track.Title + " " + track.Artist).GetHashCode());
            var palettes = new (byte r, byte g, byte b)[]
            {
                (104, 115, 48),  // Olive Yellow
                (38, 85, 75),    // Deep Teal
                (85, 45, 100),   // Plum Purple
                (42, 68, 105),   // Navy Blue
                (110, 52, 38),   // Rust Red
                (58, 82, 48),    // Forest Green
                (102, 68, 35),   // Warm Mustard
                (45, 75, 92),    // Slate Blue
                (95, 38, 68),    // Crimson Mauve
                (50, 50, 85),    // Midnight Indigo
                (90, 80, 45),    // Muted Gold
                (35, 78, 60)     // Sea Green
            };
            var p = palettes[hash % palettes.Length];
            return Windows.UI.Color.FromArgb(255, p.r, p.g, p.b);
        }

        /// <summary>
        /// Tweens the three stops of the in-window gradient together over the same duration, 700 ms
        /// by default.
        /// </summary>
        private void AnimateLyricsBackgroundTo(Windows.UI.Color top, Windows.UI.Color mid, Windows.UI.Color bottom, int durationMs = 700)
        {
            AnimateBrushColor(InWindowLyricsGradStop1, top, durationMs);
            AnimateBrushColor(InWindowLyricsGradStop2, mid, durationMs);
            AnimateBrushColor(InWindowLyricsGradStop3, bottom, durationMs);
        }

        /// <summary>
        /// Whatever dominant color is passed, all three gradient stops are set to black, either
        /// tweened or assigned directly.
        /// </summary>
        private void ApplyLyricsPaletteFromDominant(Windows.UI.Color dominant, bool animate)
        {
            // Clean super-black gradient (overriding all gray colors)
            var top = Colors.Black;
            var mid = Colors.Black;
            var bottom = Colors.Black;
            if (animate)
            {
                AnimateLyricsBackgroundTo(top, mid, bottom);
            }
            else
            {
                if (InWindowLyricsGradStop1 != null) InWindowLyricsGradStop1.Color = top;
                if (InWindowLyricsGradStop2 != null) InWindowLyricsGradStop2.Color = mid;
                if (InWindowLyricsGradStop3 != null) InWindowLyricsGradStop3.Color = bottom;
            }
        }

        /// <summary>
        /// In-window loader: fills the header and background first, then follows the same cache,
        /// skeleton, fetch and stale-check steps as the full-screen loader, with its own controls
        /// and a 480 width.
        /// </summary>
        private async Task LoadInWindowLyricsForCurrentTrackAsync()
        {
            var track = _vm.CurrentTrack;
            if (track == null)
            {
                ShowInWindowLyricsEmptyState("Включите трек для отображения слов");
                return;
            }

            // Populate header metadata for the in-window layout
            if (InWindowLyricsTitle != null) InWindowLyricsTitle.Text = track.Title ?? "";
            if (InWindowLyricsArtist != null) InWindowLyricsArtist.Text = track.Artist ?? "";
            // A malformed cover URL makes the Uri constructor throw. The catch leaves the previous
            // image in place rather than failing the load.
            if (InWindowLyricsCoverImg != null && !string.IsNullOrEmpty(track.CoverUrl))
            {
                try { InWindowLyricsCoverImg.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(track.CoverUrl)); } catch { }
            }

            // Apply a fallback background palette derived from the track
            var fallbackColor = GetSpotifyLyricsColor(track);
            ApplyLyricsPaletteFromDominant(fallbackColor, animate: false);

            // Asynchronously extract the cover's dominant color
            var coverForPalette = track.CoverUrl;
            // Cover analysis runs on a thread-pool thread. The result is applied only if the
            // current track still has the same cover URL, and is queued back to the UI thread
            // because gradient stops can only be changed there.
            _ = Task.Run(async () =>
            {
                var dominant = await CoverColorAnalyzer.ExtractAsync(coverForPalette);
                if (dominant is { } colorToApply && _vm.CurrentTrack?.CoverUrl == coverForPalette)
                {
                    DispatcherQueue.TryEnqueue(() => ApplyLyricsPaletteFromDominant(colorToApply, animate: true));
                }
            });

            // The header and palette above are set before this cache check, so even a cache hit
            // refreshes the title, artist and cover for the current track.
            var trackId = LyricsTrackIdentity(track);
            if (_lastLyricsTrackId == trackId && _currentLyrics != null)
            {
                PopulateInWindowLyricsUi(_currentLyrics);
                return;
            }

            _lastLyricsTrackId = trackId;
            _currentLyrics = null;
            if (InWindowLyricsStatusPanel != null)
            {
                InWindowLyricsStatusPanel.Visibility = Visibility.Collapsed;
            }
            SetLyricsSkeleton(InWindowLyricsSkeletonHost, true, 480);
            if (InWindowLyricsScrollViewer != null) InWindowLyricsScrollViewer.Visibility = Visibility.Collapsed;
            _inWindowLyrics?.Clear();
            InWindowLyricsStack?.Children.Clear();
            // The in-window view keeps its own presenter, stack and button list, but shares the
            // cache fields with the full-screen view.
            _inWindowLyricButtons.Clear();

            var lyrics = await LyricsService.GetLyricsAsync(track);

            // Track might have changed while we were fetching — drop stale result.
            if (!string.Equals(LyricsTrackIdentity(_vm.CurrentTrack), trackId, StringComparison.Ordinal))
            {
                return;
            }

            _currentLyrics = lyrics;

            SetLyricsSkeleton(InWindowLyricsSkeletonHost, false, 480);
            if (lyrics == null || !lyrics.HasLyrics)
            {
                ShowInWindowLyricsEmptyState("Слова для этой песни пока не найдены");
                return;
            }

            if (InWindowLyricsStatusPanel != null)
            {
                InWindowLyricsStatusPanel.Visibility = Visibility.Collapsed;
            }
            if (InWindowLyricsScrollViewer != null) InWindowLyricsScrollViewer.Visibility = Visibility.Visible;

            PopulateInWindowLyricsUi(lyrics);
        }

        /// <summary>
        /// In-window counterpart of ShowLyricsEmptyState: hides the skeleton and lyrics, shows the
        /// message and blanks this view's badge.
        /// </summary>
        private void ShowInWindowLyricsEmptyState(string message)
        {
            SetLyricsSkeleton(InWindowLyricsSkeletonHost, false, 480);
            if (InWindowLyricsStatusPanel != null)
            {
                InWindowLyricsStatusPanel.Visibility = Visibility.Visible;
            }
            if (TxtInWindowLyricsStatus != null) TxtInWindowLyricsStatus.Text = message;
            if (InWindowLyricsScrollViewer != null) InWindowLyricsScrollViewer.Visibility = Visibility.Collapsed;
            if (InWindowLyricsBadgeText != null) InWindowLyricsBadgeText.Text = "";
        }
    }
}
