/*
 * Runs the stand-by screen's reveal animation and the window's pointer and keyboard shortcuts.
 * RevealStandByContent tears down the intro and builds one storyboard that slides the cover aside
 * while the text slides in. Both the storyboard's Completed event and a 1.5 s dispatcher timer
 * lead to CompleteStandByContentTransition, which pins the final values and starts the endless
 * cover bob. Pointer movement past 15 DIPs, pointer presses and keys leave stand-by through
 * ExitStandByMode, and two key handlers map F11, navigation, search, settings, Escape and Space to
 * actions. The cover colour helpers use a cached colour or extract one in the background, and
 * apply it only while that track is still playing.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Media.Playback;
using WinRT.Interop;

namespace SoundyNative {
    public sealed partial class MainWindow : Window {


        /// <summary>
        /// Reveals the stand-by content at most once per session. It returns early when stand-by is
        /// off or the content is already revealed.
        /// </summary>
        private void RevealStandByContent() {
            if (!_isStandByActive || _standByContentRevealed) {
                return;
            }

            // If the intro swell never played, jump straight to its end state and start the
            // particles, so the move below starts from a full-size, fully visible cover.
            if (!_standByIntroSwellShown) {
                _standByIntroSwellShown = true;
                _standByIntroEntranceStoryboard?.Stop();
                StandByIntroVisual.Opacity = 1;
                StandByIntroScale.ScaleX = 1;
                StandByIntroScale.ScaleY = 1;
                StandByBlurredBg.Opacity = 0.22;
                StartStandByParticles();
            }

            // The revealed flag is set before any animation is built, so a second call returns at
            // the top. Stopping a storyboard puts its animated values back to their base values,
            // which is why each intro property is written again right after.
            _standByIntroPollTimer?.Stop();
            _standByContentRevealed = true;
            StopStandByIntro();
            _standByIntroEntranceStoryboard?.Stop();
            StandByIntroVisual.Opacity = 1.0;
            StandByIntroScale.ScaleX = 1;
            StandByIntroScale.ScaleY = 1;
            StandByBlurredBg.Opacity = 0.22;

            // Sets the starting frame: the text is hidden and shifted 100 px left, and the cover
            // motion layer is hidden until the transition completes.
            _standByContentStoryboard?.Stop();
            StandByMainContent.Opacity = 1.0;
            StandByTextContent.Opacity = 0.0;
            StandByTextTranslate.X = -100;
            StandByCoverMotion.Opacity = 0.0;

            // Cover target X is 28.75% of the overlay width minus 50.6, clamped to 12%–32% of the
            // width. At width 1000: 287.5 − 50.6 = 236.9, which lies inside 120–320. At width 200:
            // 6.9, raised to the 24 minimum. At width 0 everything clamps to 0.
            var targetCoverX = Math.Clamp(StandByOverlay.ActualWidth * 0.2875 - 50.6, StandByOverlay.ActualWidth * 0.12, StandByOverlay.ActualWidth * 0.32);

            // The cover slides from wherever it currently is to the target over 980 ms, while the
            // two scale animations below shrink it to 93% over the same time.
            var introTranslateX = new DoubleAnimation {
                From = StandByIntroTranslate.X,
                To = targetCoverX,
                Duration = System.TimeSpan.FromMilliseconds(980),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(introTranslateX, StandByIntroTranslate);
            Storyboard.SetTargetProperty(introTranslateX, "X");

            var introScaleX = new DoubleAnimation {
                From = 1.0,
                To = 0.93,
                Duration = TimeSpan.FromMilliseconds(980),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(introScaleX, StandByIntroScale);
            Storyboard.SetTargetProperty(introScaleX, "ScaleX");

            var introScaleY = new DoubleAnimation {
                From = 1.0,
                To = 0.93,
                Duration = TimeSpan.FromMilliseconds(980),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(introScaleY, StandByIntroScale);
            Storyboard.SetTargetProperty(introScaleY, "ScaleY");

            // The text fades in from 90 ms to 810 ms and slides in from 70 ms to 910 ms, so both
            // finish before the 980 ms cover move.
            var mainContentOp = new DoubleAnimation { From = 0.0, To = 1.0, BeginTime = System.TimeSpan.FromMilliseconds(90), Duration = System.TimeSpan.FromMilliseconds(720), EnableDependentAnimation = true, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(mainContentOp, StandByTextContent);
            Storyboard.SetTargetProperty(mainContentOp, "Opacity");

            var textTranslateX = new DoubleAnimation { From = -100, To = 0, BeginTime = System.TimeSpan.FromMilliseconds(70), Duration = System.TimeSpan.FromMilliseconds(840), EnableDependentAnimation = true, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(textTranslateX, StandByTextTranslate);
            Storyboard.SetTargetProperty(textTranslateX, "X");

            var blurOp = new DoubleAnimation { From = StandByBlurredBg.Opacity, To = 0.22, Duration = System.TimeSpan.FromMilliseconds(620), EnableDependentAnimation = true, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(blurOp, StandByBlurredBg);
            Storyboard.SetTargetProperty(blurOp, "Opacity");

            _standByContentStoryboard = new Storyboard();
            _standByContentStoryboard.Children.Add(introTranslateX);
            _standByContentStoryboard.Children.Add(introScaleX);
            _standByContentStoryboard.Children.Add(introScaleY);
            _standByContentStoryboard.Children.Add(mainContentOp);
            _standByContentStoryboard.Children.Add(textTranslateX);
            _standByContentStoryboard.Children.Add(blurOp);
            // The storyboard and the safety timer both call the same completion method. That
            // method stops the timer and the storyboard first, so whichever fires first ends the
            // transition.
            _standByContentStoryboard.Completed += (_, _) => CompleteStandByContentTransition();

            // 1500 ms is longer than the longest child animation (980 ms), so the timer only takes
            // over when Completed does not arrive. A timer from an earlier reveal is stopped
            // before it is replaced.
            _standByContentSafetyTimer?.Stop();
            _standByContentSafetyTimer = new DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(1500)
            };
            _standByContentSafetyTimer.Tick += (_, _) => CompleteStandByContentTransition();
            _standByContentSafetyTimer.Start();

            // If Begin throws, the content jumps straight to its end state instead of staying
            // hidden.
            try {
                _standByContentStoryboard.Begin();
            } catch (Exception) {
                CompleteStandByContentTransition();
            }
        }

        /// <summary>
        /// Writes every animated property to its final value, because the storyboard is stopped
        /// here and would otherwise revert them. It then hides the intro cover, resets its X to 0
        /// and starts the idle bob. The timer is stopped before the stand-by check, so it never
        /// keeps ticking after stand-by has been left.
        /// </summary>
        private void CompleteStandByContentTransition() {
            _standByContentSafetyTimer?.Stop();
            if (!_isStandByActive) {
                return;
            }

            try {
                _standByContentStoryboard?.Stop();
            } catch {
            }

            StandByMainContent.Opacity = 1.0;
            StandByTextContent.Opacity = 1.0;
            StandByTextTranslate.X = 0;
            StandByCoverMotion.Opacity = 1.0;
            
            StandByIntroVisual.Opacity = 0.0;
            StandByIntroVisual.Visibility = Visibility.Collapsed;
            StandByIntroTranslate.X = 0;
            StandByBlurredBg.Opacity = 0.22;

            StartStandByMotion();
        }

        /// <summary>
        /// Stops the intro timers and entrance storyboard and releases the media player. Clearing
        /// Source and Dispose are guarded separately, so a failure in one still runs the other and
        /// still nulls the field, and later calls skip the player.
        /// </summary>
        private void StopStandByIntro() {
            _standByIntroPollTimer?.Stop();
            _standByIntroFallbackTimer?.Stop();
            _standByIntroEntranceStoryboard?.Stop();
            _standByIntroPlayer?.Pause();
            if (_standByIntroPlayer is not null) {
                try {
                    _standByIntroPlayer.Source = null;
                } catch {
                }

                try {
                    _standByIntroPlayer.Dispose();
                } catch {
                }

                _standByIntroPlayer = null;
            }
        }

        /// <summary>
        /// Does nothing unless the cover motion's RenderTransform is a TranslateTransform. The
        /// earlier bob is stopped so repeated calls don't stack. Each cycle drifts up 9 px and back
        /// over 14 s and repeats forever.
        /// </summary>
        private void StartStandByMotion() {
            if (StandByCoverMotion?.RenderTransform is not TranslateTransform motion) {
                return;
            }

            _standByMotionStoryboard?.Stop();
            var animation = new DoubleAnimation {
                From = 0,
                To = -9,
                Duration = TimeSpan.FromSeconds(7),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EnableDependentAnimation = true,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(animation, motion);
            Storyboard.SetTargetProperty(animation, "Y");

            _standByMotionStoryboard = new Storyboard();
            _standByMotionStoryboard.Children.Add(animation);
            _standByMotionStoryboard.Begin();
        }

        /// <summary>
        /// Fades the overlay to targetOpacity over 360 ms, then keeps that value as the local
        /// opacity and runs the optional callback.
        /// </summary>
        private void AnimateStandByOpacity(double targetOpacity, Action? completed = null) {
            // Read current opacity safely
            double startOpacity = StandByOverlay.Opacity;

            // Stop any active storyboard then reset the base opacity to match current state
            _standByTransitionStoryboard?.Stop();
            // If the overlay is at 0.6 midway through a fade-in when exit starts, this new fade
            // runs 0.6 → 0 instead of jumping to 1 first.
            StandByOverlay.Opacity = startOpacity;

            var animation = new DoubleAnimation {
                From = startOpacity,
                To = targetOpacity,
                Duration = System.TimeSpan.FromMilliseconds(360),
                EnableDependentAnimation = true,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(animation, StandByOverlay);
            Storyboard.SetTargetProperty(animation, "Opacity");

            _standByTransitionStoryboard = new Storyboard();
            _standByTransitionStoryboard.Children.Add(animation);
            if (completed is not null) {
                // The final opacity is written before the callback runs, so the callback sees the
                // overlay already at its target and Stop can no longer revert it.
                _standByTransitionStoryboard.Completed += (_, _) => {
                    StandByOverlay.Opacity = targetOpacity;
                    completed();
                };
            } else {
                _standByTransitionStoryboard.Completed += (_, _) => {
                    StandByOverlay.Opacity = targetOpacity;
                };
            }
            _standByTransitionStoryboard.Begin();
        }

        private void TriggerStandBy_Click(object sender, RoutedEventArgs? e) {
            EnterStandByMode();
        }

        private void Fullscreen_PointerMoved(object sender, PointerRoutedEventArgs e) {
            ResetStandByIdleTimer();
        }

        private void Fullscreen_PointerPressed(object sender, PointerRoutedEventArgs e) {
            ResetStandByIdleTimer();
        }

        /// <summary>
        /// While stand-by is on, every move hides the cursor. The first move only records a
        /// baseline. The baseline is not updated on small moves, so drift adds up: moves of 10 then
        /// 8 px along X reach 18 from the baseline and exit.
        /// </summary>
        private void StandBy_PointerMoved(object? sender, PointerRoutedEventArgs e) {
            if (!_isStandByActive) return;
            SetNativeCursor(IntPtr.Zero);
            var pt = e.GetCurrentPoint(StandByOverlay).Position;
            if (!_standByPointerPositionInitialized) {
                _lastStandByPointerPos = pt;
                _standByPointerPositionInitialized = true;
                return;
            }
            if (Math.Abs(pt.X - _lastStandByPointerPos.X) > 15 || Math.Abs(pt.Y - _lastStandByPointerPos.Y) > 15) {
                _lastStandByPointerPos = pt;
                ExitStandByMode();
            }
        }

        private void StandBy_PointerPressed(object? sender, PointerRoutedEventArgs e) {
            ExitStandByMode();
        }

        /// <summary>
        /// After opening the folder, the local tracks are rescanned and the list is refreshed
        /// immediately.
        /// </summary>
        private void OpenMusicFolder_Click(object sender, RoutedEventArgs e) {
            LocalMusicService.OpenMusicFolder();
            LocalMusicService.SyncTracks();
            _vm.RefreshLocalTracks();
        }

        /// <summary>
        /// Switches between full-screen and overlapped presenters, then recomputes the title bar
        /// regions. Any exception is swallowed, leaving the window as it was.
        /// </summary>
        public void ToggleWindowFullScreen() {
            try {
                if (AppWindow == null) {
                    return;
                }
                if (AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen) {
                    AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
                } else {
                    AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
                }
                UpdateTitleBarRegions();
            } catch (Exception) {
            }
        }

        /// <summary>
        /// As a preview (tunnelling) handler, this sees keys before the focused control does. F11
        /// is checked before the modifier state is read, so it works with or without modifiers.
        /// </summary>
        private void RootElement_PreviewKeyDown(object sender, KeyRoutedEventArgs e) {
            if (e.Key == Windows.System.VirtualKey.F11) {
                ToggleWindowFullScreen();
                e.Handled = true;
                return;
            }

            // The key state can carry other flags besides Down, so each state is masked with Down
            // before comparing.
            bool ctrlDown = (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;
            bool altDown = (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu) & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;


            // Alt + Left or Mouse X1 = Back
            if ((altDown && e.Key == Windows.System.VirtualKey.Left) || e.Key == Windows.System.VirtualKey.GoBack) {
                GoBack();
                e.Handled = true;
                return;
            }
            // Alt + Right or Mouse X2 = Forward
            if ((altDown && e.Key == Windows.System.VirtualKey.Right) || e.Key == Windows.System.VirtualKey.GoForward) {
                GoForward();
                e.Handled = true;
                return;
            }
            
            // Ctrl + F or Ctrl + K
            if (ctrlDown && (e.Key == Windows.System.VirtualKey.K || e.Key == Windows.System.VirtualKey.F)) {
                AppSpotlight?.Toggle();
                e.Handled = true;
                return;
            }
            // Ctrl + Comma or Ctrl + I opens Settings
            if (ctrlDown && (e.Key == (Windows.System.VirtualKey)188 || e.Key == Windows.System.VirtualKey.I)) {
                NavigateTo("Settings");
                e.Handled = true;
                return;
            }

            // Any other key dismisses the hello intro while it is visible. Because this check
            // comes after the shortcuts above, F11, back, forward, search and settings act without
            // dismissing it.
            if (!_helloDismissed && HelloIntroOverlay != null && HelloIntroOverlay.Visibility == Visibility.Visible) {
                DismissHelloIntro();
                e.Handled = true;
                return;
            }

            // Escape closes one layer per press, in this order: stand-by, artist card, search,
            // in-app fullscreen, window fullscreen, queue, and finally back out of Settings.
            if (e.Key == Windows.System.VirtualKey.Escape) {
                if (_isStandByActive) {
                    ExitStandByMode();
                    e.Handled = true;
                    return;
                }
                if (ArtistCardOverlay != null && ArtistCardOverlay.Visibility == Visibility.Visible) {
                    CloseArtistCard_Click(null, null);
                    e.Handled = true;
                    return;
                }
                if (AppSpotlight is not null && AppSpotlight.IsOpen) {
                    AppSpotlight.Hide();
                    e.Handled = true;
                    return;
                }
                if (_vm.IsFullscreen) {
                    _vm.IsFullscreen = false;
                    e.Handled = true;
                    return;
                }
                if (AppWindow?.Presenter?.Kind == AppWindowPresenterKind.FullScreen) {
                    ToggleWindowFullScreen();
                    e.Handled = true;
                    return;
                }
                if (_vm.IsQueueOpen) {
                    _vm.IsQueueOpen = false;
                    e.Handled = true;
                    return;
                }
                
                if (_currentPage == "Settings" && _navBack.Count > 0) {
                    GoBack();
                    e.Handled = true;
                    return;
                }
            }
            // Space toggles playback, except when focus is in a text-entry control. There it is
            // left unhandled so the space is typed.
            if (e.Key == Windows.System.VirtualKey.Space) {
                var focusedElement = FocusManager.GetFocusedElement(Content?.XamlRoot);
                if (focusedElement is TextBox || focusedElement is AutoSuggestBox || focusedElement is PasswordBox) {
                    return;
                }

                _vm.TogglePlay();
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Escape inside the fullscreen overlay only leaves in-app fullscreen and marks the key
        /// handled.
        /// </summary>
        private void FullscreenOverlay_KeyDown(object sender, KeyRoutedEventArgs e) {
            if (e.Key == Windows.System.VirtualKey.Escape) {
                _vm.IsFullscreen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ctrl together with key code 192, read from either Key or OriginalKey, toggles the
        /// creator console before any other check runs.
        /// </summary>
        private void RootGrid_KeyDown(object sender, KeyRoutedEventArgs e) {
            if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) {
                if ((int)e.Key == 192 || (int)e.OriginalKey == 192) {
                    ToggleCreatorConsole();
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == Windows.System.VirtualKey.F11) {
                ToggleWindowFullScreen();
                e.Handled = true;
                return;
            }

            // During stand-by, any other key exits stand-by and is consumed, so it triggers
            // nothing else.
            if (_isStandByActive) {
                ExitStandByMode();
                e.Handled = true;
                return;
            }

            // While the hello intro is visible, only Space, Enter or Escape dismiss it, but every
            // key returns here, so nothing below runs until the intro is gone.
            if (!_helloDismissed && HelloIntroOverlay.Visibility == Visibility.Visible) {
                if (e.Key == Windows.System.VirtualKey.Space || e.Key == Windows.System.VirtualKey.Enter || e.Key == Windows.System.VirtualKey.Escape) {
                    DismissHelloIntro();
                    e.Handled = true;
                }
                return;
            }

            // Escape closes one layer per press, in this order: in-window lyrics, creator console,
            // artist card, in-app fullscreen, window fullscreen, queue, then back out of Settings.
            if (e.Key == Windows.System.VirtualKey.Escape) {
                if (_isInWindowLyricsOpen) {
                    CloseInWindowLyrics();
                    e.Handled = true;
                    return;
                }
                if (CreatorConsoleOverlay != null && CreatorConsoleOverlay.Visibility == Visibility.Visible) {
                    CreatorConsoleOverlay.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                    return;
                }
                if (_isStandByActive) {
                    ExitStandByMode();
                    e.Handled = true;
                    return;
                }
                if (ArtistCardOverlay != null && ArtistCardOverlay.Visibility == Visibility.Visible) {
                    CloseArtistCard_Click(null, null);
                    e.Handled = true;
                    return;
                }
                if (_vm.IsFullscreen) {
                    _vm.IsFullscreen = false;
                    e.Handled = true;
                    return;
                }
                if (AppWindow?.Presenter?.Kind == AppWindowPresenterKind.FullScreen) {
                    ToggleWindowFullScreen();
                    e.Handled = true;
                    return;
                }
                if (_vm.IsQueueOpen) {
                    _vm.IsQueueOpen = false;
                    e.Handled = true;
                    return;
                }
                if (_currentPage == "Settings" && _navBack.Count > 0) {
                    GoBack();
                    e.Handled = true;
                }
            }
        } // End RootGrid_KeyDown

        /// <summary>
        /// Returns the cached colour for the track's cover URL, or the neutral colour when none is
        /// cached. A null track passes a null URL.
        /// </summary>
        private Windows.UI.Color GetVibrantColorForTrack(Models.Track track) {
            if (CoverColorAnalyzer.TryGet(track?.CoverUrl, out var color)) {
                return color;
            }
            return CoverColorAnalyzer.Neutral;
        }

        /// <summary>
        /// The track must be non-null. A null extraction result leaves the current colour
        /// unchanged.
        /// </summary>
        private async Task RefreshCoverColorAsync(Models.Track track) {
            var color = await CoverColorAnalyzer.ExtractAsync(track.CoverUrl);
            if (color is null) {
                return;
            }

            // The colour is applied on the UI thread, and only if the current track still has the
            // same cover URL, so a late result for a skipped track is dropped.
            DispatcherQueue.TryEnqueue(() => {
                if (_vm.CurrentTrack?.CoverUrl == track.CoverUrl) {
                    ApplyCoverColor(color.Value);
                }
            });
        }
    }
}
