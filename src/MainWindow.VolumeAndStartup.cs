/*
 * Runs several MainWindow features: the in-window lyrics panel and its sync-offset controls, the
 * network status dot, the volume controls with their expanding capsule, small storyboard helpers,
 * the startup intro and the stand-by clock. The mute button, both sliders and the mouse wheel all
 * write to _vm and then call UpdateVolumeUi. UpdateVolumeUi writes the value back to both sliders
 * while _isUpdatingVolume is set, so the ValueChanged events this raises are ignored.
 * RunAppStartupLoadingAsync reports staged progress to the intro, syncs the library off the UI
 * thread, keeps the intro up for at least 3.1 seconds, then sets _isLoadingComplete and starts the
 * entrance animation. Clicking the intro can only shorten that animation, and only after loading
 * has finished. The animation ends in CompleteIntroDismiss, which closes the intro web view and
 * hides its overlay.
 */
#pragma warning disable CS8305, CS0219
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.UI;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Net.Sockets;
using SoundyNative.Controls;
using SoundyNative.Services;

namespace SoundyNative
{
    /// <summary>
    /// Declared at namespace level rather than inside MainWindow, so code refers to them without a
    /// MainWindow prefix.
    /// </summary>
    public enum LiquidGlassDepth { Thick, Medium, Ultra }
    public enum ScreensaverMode { Showcase, Random }

    public sealed partial class MainWindow : Window
    {
        // ======================
        // lyrics (LyricsPresenter — общий парсинг и кадровый текст)
        // ======================
        private void PopulateInWindowLyricsUi(LyricsResult lyrics)
        {
            // Returns when the lyrics elements are missing, so calling this before the layout
            // exists creates no presenter and changes nothing.
            if (InWindowLyricsStack == null || InWindowLyricsScrollViewer == null)
                return;

            if (_inWindowLyrics == null)
            {
                // Created on the first call only; later calls reuse this presenter and just pass
                // it new lyrics through Show.
                _inWindowLyrics = CreateLyricsPresenter(
                    InWindowLyricsScrollViewer,
                    InWindowLyricsStack,
                    new LyricsLayout
                    {
                        FontSize = 32,
                        MaxWidth = 760,
                        LineGap = 4,
                        AnchorFraction = 0.36,
                        ActiveScale = 1.05
                    });
            }

            // Show must come before the badge and offset panel below, because both read
            // IsEstimated from the lyrics that were just shown.
            _inWindowLyrics.Show(lyrics);

            if (InWindowLyricsBadgeText != null)
            {
                // IsEstimated picks both the badge text and its colour, so the label and the
                // colour always describe the same state.
                InWindowLyricsBadgeText.Text = _inWindowLyrics.IsEstimated
                    ? "• текст без синхронизации"
                    : "• синхронизировано";
                InWindowLyricsBadgeText.Foreground = new SolidColorBrush(
                    _inWindowLyrics.IsEstimated
                        ? ColorHelper.FromArgb(255, 220, 220, 220)
                        : ColorHelper.FromArgb(255, 30, 215, 96));
            }

            // Панель LRC-сдвига видна только для не-синхронизированных текстов
            if (InWindowLyricsOffsetPanel != null)
            {
                // The code shows the offset panel only when IsEstimated is false, meaning the
                // lyrics are synchronized, and collapses it for estimated text. The offset label
                // is refreshed in either case.
                InWindowLyricsOffsetPanel.Visibility = _inWindowLyrics.IsEstimated
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                UpdateLyricsOffsetUi();
            }

            // Called last, once content and badge are set, and passes the panel's current open
            // state.
            _inWindowLyrics.SetRunning(_isInWindowLyricsOpen);
        }

        // Кнопки ручной настройки сдвига синхронизации
        private void LyricsOffsetMinus_Click(object sender, RoutedEventArgs e)
        {
            // Each click shifts the offset by 0.2 s. Both the in-window and full-screen presenters
            // are force-redrawn, so the shift shows even when playback time has not changed. For
            // example, three clicks from zero give -0.6, shown as "-0.6с".
            LyricsPresenter.UserOffsetSec -= 0.2;
            UpdateLyricsOffsetUi();
            _inWindowLyrics?.UpdateFrame(force: true);
            _fsLyrics?.UpdateFrame(force: true);
        }

        private void LyricsOffsetPlus_Click(object sender, RoutedEventArgs e)
        {
            // The mirror of the minus button: each click adds 0.2 s and then makes the same label
            // update and forced redraws.
            LyricsPresenter.UserOffsetSec += 0.2;
            UpdateLyricsOffsetUi();
            _inWindowLyrics?.UpdateFrame(force: true);
            _fsLyrics?.UpdateFrame(force: true);
        }

        private void LyricsOffsetReset_Click(object sender, RoutedEventArgs e)
        {
            // Sets the offset exactly to zero, which clears any drift that repeated 0.2 steps may
            // leave in the double.
            LyricsPresenter.UserOffsetSec = 0;
            UpdateLyricsOffsetUi();
            _inWindowLyrics?.UpdateFrame(force: true);
            _fsLyrics?.UpdateFrame(force: true);
        }

        private void UpdateLyricsOffsetUi()
        {
            double off = LyricsPresenter.UserOffsetSec;
            // A ±0.01 dead band makes a near-zero sum print "0.0с" rather than a signed zero.
            // Other values get one decimal: 0.4 gives "+0.4с", and -0.2 gives "-0.2с" with the
            // minus from the number itself.
            string text = off > 0.01 ? $"+{off:0.0}с" : off < -0.01 ? $"{off:0.0}с" : "0.0с";
            if (TxtInWindowLyricsOffset != null) TxtInWindowLyricsOffset.Text = text;
        }


        private void UpdateInWindowLiveLyrics()
        {
            // Acts only when the panel is open and the presenter has lines; in every other case it
            // leaves the running state as it is.
            if (!_isInWindowLyricsOpen || _inWindowLyrics == null || !_inWindowLyrics.HasLines)
                return;
            _inWindowLyrics.SetRunning(true);
        }

        // Helper to animate SolidColorBrush color
        private void AnimateBrushColor(DependencyObject brush, Windows.UI.Color to, int durationMs)
        {
            // A null target makes this a no-op instead of a storyboard with nothing to animate.
            if (brush == null)
                return;

            var sb = new Storyboard();

            // EnableDependentAnimation is required here, because WinUI does not run animations of
            // brush Color unless they are marked dependent.
            var anim = new ColorAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true
            };

            Storyboard.SetTarget(anim, brush);
            Storyboard.SetTargetProperty(anim, "Color");
            sb.Children.Add(anim);

            // The storyboard is local and never stored, so it cannot be stopped later; a new call
            // just starts another animation on the same brush.
            sb.Begin();
        }

        // Helper to animate ScaleTransform
        private void AnimateScaleTransform(ScaleTransform st, double toScale, int durationMs)
        {
            if (st == null)
                return;

            var sb = new Storyboard();

            // Both axes are animated in one storyboard with equal duration and easing, so the
            // transform stays uniform during the animation.
            foreach (string prop in new[] { "ScaleX", "ScaleY" })
            {
                var anim = new DoubleAnimation
                {
                    To = toScale,
                    Duration = TimeSpan.FromMilliseconds(durationMs),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    EnableDependentAnimation = true
                };

                Storyboard.SetTarget(anim, st);
                Storyboard.SetTargetProperty(anim, prop);
                sb.Children.Add(anim);
            }

            sb.Begin();
        }

        private void PlayerBar_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            // Marking the event handled stops a double tap on the player bar from reaching parent
            // elements' handlers.
            e.Handled = true;
        }

        // === NETWORK STATUS ===
        private void UpdateNetworkStatusUi(MusicApiService.NetworkStatus status)
        {
            if (NetworkStatusDot == null || TxtNetworkStatus == null) return;

            switch (status)
            {
                case MusicApiService.NetworkStatus.Connected:
                    NetworkStatusDot.Fill = new SolidColorBrush(ColorHelper.FromArgb(255, 16, 185, 129)); // Green
                    TxtNetworkStatus.Text = "Подключено";
                    break;
                case MusicApiService.NetworkStatus.Limited:
                    NetworkStatusDot.Fill = new SolidColorBrush(ColorHelper.FromArgb(255, 245, 158, 11)); // Orange
                    TxtNetworkStatus.Text = "Ограничено";
                    break;
                // Every status other than Connected and Limited, including any value added later,
                // is shown as offline.
                default:
                    NetworkStatusDot.Fill = new SolidColorBrush(ColorHelper.FromArgb(255, 239, 68, 68));  // Red
                    TxtNetworkStatus.Text = "Офлайн";
                    break;
            }
        }

        // === VOLUME HANDLERS ===
        private void ToggleMute_Click(object sender, RoutedEventArgs e)
        {
            // ToggleMute changes only the view-model state; UpdateVolumeUi then redraws the
            // sliders, icons and level bar.
            _vm.ToggleMute();
            UpdateVolumeUi();
        }

        private void VolSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // Ignores the echo raised when UpdateVolumeUi sets this slider's Value, so a
            // programmatic write does not feed back into _vm.
            if (_isUpdatingVolume) return;
            if (_vm != null)
            {
                _vm.Volume = e.NewValue;
                UpdateVolumeUi();
            }
        }

        private void FsVolumeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // Same path as the main slider: both sliders write the one _vm.Volume, and
            // UpdateVolumeUi then syncs the other slider.
            if (_isUpdatingVolume) return;
            if (_vm != null)
            {
                _vm.Volume = e.NewValue;
                UpdateVolumeUi();
            }
        }

        private void UpdateVolumeUi()
        {
            // The flag stays set only around the slider writes, the steps that raise ValueChanged
            // back into the handlers above.
            _isUpdatingVolume = true;
            if (VolumeSlider != null)
                VolumeSlider.Value = _vm.Volume;
            if (FsVolumeSlider != null)
                FsVolumeSlider.Value = _vm.Volume;
            if (FsVolumeLevelBar != null)
                FsVolumeLevelBar.Height = 300 * Math.Clamp(_vm.Volume / 100.0, 0.0, 1.0);
            _isUpdatingVolume = false;

            // Rounding gives whole percents: a volume of 49.6 shows "50%".
            int vol = (int)Math.Round(_vm.Volume);
            if (FsVolumePercent != null)
                FsVolumePercent.Text = $"{vol}%";

            SfSymbol symbol;
            SolidColorBrush iconColor;

            // Mute or zero volume shows the slashed speaker, volumes 1–34 show one wave, and 35
            // and above show two waves. Each range has its own icon colour.
            if (_vm.IsMuted || _vm.Volume <= 0)
            {
                symbol = SfSymbol.SpeakerSlash;
                iconColor = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 102, 102, 102));
            }
            else if (_vm.Volume < 35)
            {
                symbol = SfSymbol.SpeakerWave1;
                iconColor = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 170, 170, 170));
            }
            else
            {
                symbol = SfSymbol.SpeakerWave2;
                iconColor = new SolidColorBrush(Colors.White);
            }

            if (VolumeIcon != null)
            {
                VolumeIcon.Symbol = symbol;
                // While the pointer is over the control, the main icon stays white whatever the
                // level colour; HideVolumeCapsule calls this method again after hover ends to
                // restore that colour.
                VolumeIcon.Foreground = _isVolumeHovered ? new SolidColorBrush(Colors.White) : iconColor;
            }

            if (FsVolumeIcon != null)
            {
                FsVolumeIcon.Symbol = symbol;
                // The full-screen icon always uses the level colour, because hover state applies
                // only to the main capsule.
                FsVolumeIcon.Foreground = iconColor;
            }
        }

        // Volume Capsule expand/collapse + wheel + slider drag handlers
        private void VolumeHost_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // Stopping a pending hide means a quick exit and re-entry does not collapse the
            // capsule under the pointer.
            _isVolumeHovered = true;
            _volumeHideTimer?.Stop();
            ShowVolumeCapsule();
        }

        private void VolumeHost_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            _isVolumeHovered = false;
            // While the slider is being dragged no hide is scheduled; the release and capture-lost
            // handlers close the capsule instead.
            if (!_isVolumeSliderDragging)
            {
                _volumeHideTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                // Removing the handler before adding it keeps exactly one subscription, however
                // many times the pointer leaves.
                _volumeHideTimer.Tick -= VolumeHideTimer_Tick;
                _volumeHideTimer.Tick += VolumeHideTimer_Tick;
                _volumeHideTimer.Start();
            }
        }

        private void VolumeHideTimer_Tick(object sender, object e)
        {
            _volumeHideTimer?.Stop();
            // Checks the state again at tick time, because the pointer may have come back, or a
            // drag may have started, during the 350 ms delay.
            if (!_isVolumeHovered && !_isVolumeSliderDragging)
            {
                HideVolumeCapsule();
            }
        }

        private void ShowVolumeCapsule()
        {
            // The expanded size and opacities here mirror the collapsed values in
            // HideVolumeCapsule (width 34, opacity 0, slider offset 10).
            if (VolumeHost != null) AnimateDouble(VolumeHost, "Width", 156, 240);
            if (VolumeCapsuleBg != null) AnimateDouble(VolumeCapsuleBg, "Opacity", 1, 200);
            if (VolumeSliderContainer != null)
            {
                // Hit testing is switched on before the fade-in starts, so the slider can be
                // grabbed while it is still appearing.
                VolumeSliderContainer.IsHitTestVisible = true;
                AnimateDouble(VolumeSliderContainer, "Opacity", 1, 220);
                if (Trans_VolumeSlider != null) AnimateDouble(Trans_VolumeSlider, "X", 0, 240);
            }
            if (VolumeIcon != null)
            {
                VolumeIcon.Foreground = new SolidColorBrush(Colors.White);
            }
        }

        private void HideVolumeCapsule()
        {
            if (VolumeHost != null) AnimateDouble(VolumeHost, "Width", 34, 220);
            if (VolumeCapsuleBg != null) AnimateDouble(VolumeCapsuleBg, "Opacity", 0, 160);
            if (VolumeSliderContainer != null)
            {
                VolumeSliderContainer.IsHitTestVisible = false;
                AnimateDouble(VolumeSliderContainer, "Opacity", 0, 160);
                if (Trans_VolumeSlider != null) AnimateDouble(Trans_VolumeSlider, "X", 10, 200);
            }
            // Showing the capsule forced the icon white; this call resets it to the colour for the
            // current volume, now that hover is false.
            UpdateVolumeUi();
        }

        private void VolumeHost_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
        {
            try
            {
                // The delta is read relative to VolumeHost, but only its sign is used below.
                int delta = e.GetCurrentPoint(VolumeHost).Properties.MouseWheelDelta;
                if (delta != 0 && _vm != null)
                {
                    // Every notch moves the volume by a fixed 4 points, clamped to 0–100. For
                    // example, 98 scrolled up becomes 100, not 102.
                    double step = delta > 0 ? 4.0 : -4.0;
                    _vm.Volume = Math.Clamp(_vm.Volume + step, 0, 100);
                    UpdateVolumeUi();
                    // The event is marked handled only when the volume changed, so a zero delta
                    // still reaches parent elements.
                    e.Handled = true;
                }
            }
            catch { }
        }

        private void VolumeSlider_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // This flag keeps the capsule open while the pointer drags outside VolumeHost.
            _isVolumeSliderDragging = true;
        }

        private void VolumeSlider_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            _isVolumeSliderDragging = false;
            // Closes at once, with no delay, if the drag ended with the pointer already outside
            // the host.
            if (!_isVolumeHovered)
            {
                HideVolumeCapsule();
            }
        }

        private void VolumeSlider_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            // Capture loss is handled like a release, so the drag flag cannot be left set and hold
            // the capsule open.
            _isVolumeSliderDragging = false;
            if (!_isVolumeHovered)
            {
                HideVolumeCapsule();
            }
        }

        // === NEON LIQUID GLASS ANIMATION ===
        private void StartNeonLiquidAnimation()
        {
        }

        // === PLAY SCREEN BACKGROUND BLOB ANIMATIONS ===
        private void AnimateBlob(TranslateTransform tt, double toX, double toY, TimeSpan duration)
        {
            var sb = new Storyboard();
            // Repeats forever with auto-reverse, so every blob drifts back and forth with no end.
            sb.RepeatBehavior = RepeatBehavior.Forever;
            sb.AutoReverse = true;

            // X moves from -0.4·toX to toX. For example, toX = 100 swings between -40 and 100.
            var animX = new DoubleAnimation
            {
                From = -toX * 0.4,
                To = toX,
                Duration = duration,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(animX, tt);
            Storyboard.SetTargetProperty(animX, "X");

            var animY = new DoubleAnimation
            {
                From = -toY * 0.4,
                To = toY,
                Duration = TimeSpan.FromSeconds(duration.TotalSeconds * 1.15),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(animY, tt);
            Storyboard.SetTargetProperty(animY, "Y");

            sb.Children.Add(animX);
            sb.Children.Add(animY);
            sb.Begin();
        }

        private async Task ReportProgressAsync(double percent, string status)
        {
            // The intro update is queued onto the UI thread and its task is discarded, so callers
            // do not wait for the progress to render.
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                _ = UpdateIntroProgressAsync(percent, status);
            });
            await Task.Delay(0);
        }

        // === STARTUP LOADING ===
        private async Task RunAppStartupLoadingAsync()
        {
            // The start time is recorded first, so the minimum display time below counts from the
            // very start of loading.
            _helloStartTime = DateTime.UtcNow;

            // 1. Initial delay
            await Task.Delay(200);
            // Progress values rise through fixed steps (15, 30, 50, 72, 88, 100). Each is preceded
            // by a short fixed delay, so the bar moves visibly even when the work is instant.
            await ReportProgressAsync(15, "Инициализация...");

            // 2. Step 2: Loading config
            await Task.Delay(150);
            await ReportProgressAsync(30, "Загрузка конфигурации...");

            // 3. Step 3: Loading audio engine
            await Task.Delay(150);
            await ReportProgressAsync(50, "Инициализация аудио...");
            // Reads Volume once on a worker thread; any exception is swallowed, so this step never
            // stops startup.
            await Task.Run(() =>
            {
                try { _ = _vm.Volume; } catch { }
            });

            // 4. Step 4: Syncing media library
            await Task.Delay(180);
            await ReportProgressAsync(72, "Синхронизация медиатеки...");
            // Run sync off the UI thread
            await Task.Run(() =>
            {
                // Library sync runs on the thread pool so the intro keeps animating. Its failures
                // are swallowed and loading carries on.
                try { LocalMusicService.SyncTracks(); } catch { }
            });

            // 5. Step 5: Rendering UI
            await Task.Delay(180);
            await ReportProgressAsync(88, "Подготовка интерфейса...");

            // Perform UI compositions on dispatcher queue
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                // All UI refreshes are queued as one batch on the UI thread. An exception in one
                // skips the remaining refreshes in the batch but not the rest of startup.
                try
                {
                    UpdateTrackUi();
                    UpdatePlayState();
                    UpdateQueueList();
                    UpdateUserPlaylists();
                    UpdateLanguageUi();
                    UpdateVolumeUi();
                }
                catch { }
            });

            // 6. Final completed state
            await ReportProgressAsync(100, "Готово");

            // 7. Ensure minimum 3.1 seconds display
            TimeSpan elapsed = DateTime.UtcNow - _helloStartTime;
            // For example, if the steps took 1.2 s, the method waits 1.9 s more; at least 3.1 s
            // plus 0.95 s passes before the entrance starts.
            TimeSpan minDuration = TimeSpan.FromSeconds(3.1);
            if (elapsed < minDuration)
            {
                await Task.Delay(minDuration - elapsed);
            }

            // Short wait allowing user to read "Готово" and view completed progress bar
            await Task.Delay(950);

            // Set only after the hold times, and this is the flag that lets clicks on the intro
            // start the fast entrance.
            _isLoadingComplete = true;

            _ = DispatcherQueue.TryEnqueue(() =>
            {
                // The automatic, slow entrance. If a click already started the fast one, the guard
                // in StartInterfaceEntranceAnimation ignores this call.
                StartInterfaceEntranceAnimation(false);
            });
        }

        private void StartInterfaceEntranceAnimation(bool fast = false)
        {
            // Runs at most once: the flags block a second start from a click racing the automatic
            // call, and any start after dismissal.
            if (_isEntering || _helloDismissed) return;
            _isEntering = true;

            // 1. Hide intro page immediately
            try
            {
                // Blanks the intro page right away through script; the task is not awaited and any
                // exception is swallowed.
                _ = _introWebView?.ExecuteScriptAsync("document.body.style.opacity = '0';");
            }
            catch { }

            // 2. Main layout scales up/fades in while the intro fades out (550ms, 300ms when fast)
            double durationSec = fast ? 0.30 : 0.55;
            _entranceStartTime = DateTime.UtcNow;

            // A 16 ms timer drives the frames by hand. Progress comes from elapsed wall time, so
            // slow ticks make the motion jumpier but not longer.
            _entranceTimer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _entranceTimer.Tick += (s, e) =>
            {
                double elapsed = (DateTime.UtcNow - _entranceStartTime).TotalSeconds;
                // t is clamped to 0–1, so a late final tick still lands exactly on the end values.
                double t = Math.Clamp(elapsed / durationSec, 0, 1);
                
                // Cubic ease-out: 1 - (1 - t)^3
                double ease = 1.0 - Math.Pow(1.0 - t, 3);

                // With t = 0.5, ease = 1 − 0.125 = 0.875, so the overlay is at 0.125 opacity and
                // the layout at 0.875.
                if (HelloIntroOverlay != null)
                {
                    HelloIntroOverlay.Opacity = Math.Max(0, 1 - ease);
                }

                if (_introWebView != null)
                {
                    _introWebView.Opacity = Math.Max(0, 1 - ease);
                }

                if (MainAppLayout != null)
                {
                    MainAppLayout.Opacity = ease;
                    if (MainAppScale != null)
                    {
                        // Scale grows from 0.96 to 1.0 (0.995 at ease 0.875), while Y below slides
                        // from 18 to 0 (2.25 at ease 0.875).
                        double scale = 0.96 + 0.04 * ease;
                        MainAppScale.ScaleX = scale;
                        MainAppScale.ScaleY = scale;
                    }
                    if (MainAppTrans != null)
                    {
                        MainAppTrans.Y = 18 * (1 - ease);
                    }
                }

                // The timer stops before dismissal, so CompleteIntroDismiss runs only once.
                if (t >= 1.0)
                {
                    _entranceTimer?.Stop();
                    CompleteIntroDismiss();
                }
            };
            _entranceTimer.Start();
        }

        private void CompleteIntroDismiss()
        {
            // Set first, so any later call to StartInterfaceEntranceAnimation returns at its
            // guard.
            _helloDismissed = true;

            // Release intro web view resources to free memory
            if (_introWebView != null)
            {
                _introWebView.Opacity = 0;
                _introWebView.Visibility = Visibility.Collapsed;
                try
                {
                    // Close may throw; that is ignored, and the field is cleared anyway so the
                    // tick handler's null checks skip the web view.
                    _introWebView.Close();
                }
                catch { }
                _introWebView = null;
            }

            if (HelloIntroOverlay != null)
            {
                // Clearing the children, collapsing the overlay and turning off hit testing stop
                // the invisible overlay from catching clicks meant for the main layout.
                HelloIntroOverlay.Children.Clear();
                HelloIntroOverlay.Visibility = Visibility.Collapsed;
                HelloIntroOverlay.IsHitTestVisible = false;
                HelloIntroOverlay.Opacity = 0;
            }

            if (MainAppLayout != null)
            {
                // Writes the exact final values, so the layout ends fully visible and unscaled
                // whatever the last tick produced.
                MainAppLayout.Opacity = 1.0;
                if (MainAppScale != null)
                {
                    MainAppScale.ScaleX = 1.0;
                    MainAppScale.ScaleY = 1.0;
                }
                if (MainAppTrans != null)
                {
                    MainAppTrans.Y = 0;
                }
            }

            // Title-bar regions are recomputed only now that the overlay is gone and the layout is
            // at its final size.
            UpdateTitleBarRegions();
        }

        private void DismissHelloIntro()
        {
            // The fast entrance is blocked until loading finishes, so clicks during loading cannot
            // cut the progress sequence short.
            if (!_isLoadingComplete) return; // Prevent clicks during loading
            StartInterfaceEntranceAnimation(fast: true);
        }

        private void HelloIntro_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Same guard and fast entrance as DismissHelloIntro, for a pointer press on the intro.
            if (!_isLoadingComplete) return; // Prevent clicks during loading
            StartInterfaceEntranceAnimation(fast: true);
        }

        private void InitStandByTimers()
        {
            // Idle timeout timer
            int timeout = SettingsService.Settings?.IdleTimeoutSeconds ?? 60;
            // A missing setting or one that is zero or negative falls back to 60 seconds.
            if (timeout <= 0) timeout = 60;

            // Created but not started here; ResetStandByIdleTimer starts it only in full screen.
            _standByIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(timeout) };
            _standByIdleTimer.Tick += (s, e) =>
            {
                // Checks again at tick time, because the window may have left full screen or
                // entered stand-by since the timer was started.
                if (_vm.IsFullscreen && !_isStandByActive)
                {
                    EnterStandByMode();
                }
            };

            // Ticker timer for updating clock display
            _standByClockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // The clock timer runs all the time once started, but changes the display only while
            // stand-by is active.
            _standByClockTimer.Tick += (s, e) =>
            {
                if (_isStandByActive)
                {
                    UpdateStandByTimeAndDate();
                }
            };
            _standByClockTimer.Start();
        }

        private void ResetStandByIdleTimer()
        {
            if (_standByIdleTimer == null) return;
            // Stopping and restarting restarts the countdown from zero after each activity.
            _standByIdleTimer.Stop();

            int timeout = SettingsService.Settings?.IdleTimeoutSeconds ?? 60;
            if (timeout <= 0) timeout = 60;
            // The timeout is read again on each reset, so a changed setting applies from the next
            // reset on. For example, IdleTimeoutSeconds = 0 still gives 60 s.
            _standByIdleTimer.Interval = TimeSpan.FromSeconds(timeout);

            // Outside full screen, or while stand-by is showing, the timer stays stopped.
            if (_vm.IsFullscreen && !_isStandByActive)
            {
                _standByIdleTimer.Start();
            }
        }

        private void UpdateStandByTimeAndDate()
        {
            DateTime now = DateTime.Now;
            // HH gives a 24-hour clock with leading zeros.
            string hour = now.ToString("HH:mm");
            StandByClockText.Text = hour;

            // The Russian culture sets the weekday and month names whatever the system locale is.
            // The weekday is title-cased because the culture returns it in lowercase.
            var culture = new System.Globalization.CultureInfo("ru-RU");
            string weekdayName = culture.TextInfo.ToTitleCase(now.ToString("dddd", culture));
            string datePart = now.ToString("d MMMM", culture);
            StandByDateText.Text = $"{weekdayName}, {datePart}";
        }
    }
}
