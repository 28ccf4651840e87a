/*
 * Drives the Home page's release banner, its activation and theme handling, and the My Wave hero
 * with its mode and language chips. The banner is shown unless a session flag is set or settings
 * record that the same version was dismissed; dismissing it saves that version and fades the
 * banner out. Activation starts the clock, refreshes the hero, theme, wave stack and footer, and
 * begins wave preparation without awaiting it; deactivation stops the timer and pauses the stack
 * animation. A mode or language chip click changes WaveService state, clears the queue and the
 * upcoming list, rebuilds the chips, restarts the wave with PlayMyWave(null), and then refreshes
 * the hero and the stack. Footer buttons either start the wave and scroll to the top, or navigate
 * through MainWindow.Current.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Input;
using System;
using System.Linq;
using System.Collections.Generic;
using SoundyNative.Controls;
using SoundyNative.ViewModels;
using SoundyNative.Models;
using SoundyNative.Services;

namespace SoundyNative.Views
{
    public sealed partial class HomePage
    {
        /// <summary>
        /// Returns early if the flag is set or the saved dismissed version matches "1.0.3" ignoring
        /// case. The static string.Equals returns false for a null setting, so a fresh install
        /// shows the banner. Otherwise the banner fades from 0 to 1 over 260 ms and slides from Y =
        /// -7 down to 0 over 320 ms.
        /// </summary>
        private void ShowAppReleaseBannerIfNeeded()
        {
            // This literal must equal the one written in DismissAppReleaseBanner; if the two
            // differ, a dismissal never suppresses the banner.
            var currentVersion = "1.0.3";
            if (_appReleaseBannerShown ||
                string.Equals(SettingsService.Settings.DismissedAppReleaseVersion, currentVersion, StringComparison.OrdinalIgnoreCase))
                return;

            // The flag is set before the animation starts, so a second call while it is set
            // returns at once instead of replaying the entrance.
            _appReleaseBannerShown = true;
            AppReleaseBanner.Visibility = Visibility.Visible;
            // Both animations set only To, so they start from whatever values the banner holds
            // now; opacity 0 and the -7 offset are set first so the first frame starts hidden and
            // slightly raised.
            AppReleaseBanner.Opacity = 0;
            var translate = new TranslateTransform { Y = -7 };
            AppReleaseBanner.RenderTransform = translate;

            var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            var opacity = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
                {
                    EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
                }
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(opacity, AppReleaseBanner);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(opacity, "Opacity");
            storyboard.Children.Add(opacity);

            // Animating TranslateTransform.Y is a dependent animation in WinUI, which is why
            // EnableDependentAnimation is set below; without it the slide does not run and only
            // the fade is seen.
            var slide = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(320),
                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
                {
                    EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
                },
                EnableDependentAnimation = true
            };
            // The target is the transform object itself rather than the banner, so the property
            // path is the plain "Y" and not a RenderTransform path.
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(slide, translate);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(slide, "Y");
            storyboard.Children.Add(slide);

            storyboard.Begin();
        }

        /// <summary>
        /// Persists the dismissed version before animating, so the choice is saved even if the fade
        /// never completes. The fade-out is a 160 ms ease-in to opacity 0. The session flag is left
        /// as it is; the saved version is what keeps the banner hidden on later calls.
        /// </summary>
        private void DismissAppReleaseBanner()
        {
            SettingsService.Settings.DismissedAppReleaseVersion = "1.0.3";
            SettingsService.Save();

            var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            var opacity = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(160),
                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
                {
                    EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseIn
                }
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(opacity, AppReleaseBanner);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(opacity, "Opacity");
            storyboard.Children.Add(opacity);
            // Collapsing only once the fade completes lets the animation be seen; after that the
            // banner no longer takes layout space or input.
            storyboard.Completed += (_, _) => AppReleaseBanner.Visibility = Visibility.Collapsed;
            storyboard.Begin();
        }

        /// <summary>
        /// An async void handler has no caller to observe its exceptions, so any failure from the
        /// dialog is caught here and only written to debug output.
        /// </summary>
        private async void AppReleaseNotes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await new UpdateNotesDialog().ShowAsyncQueue();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AppReleaseNotes] {ex.Message}");
            }
        }

        private void AppReleaseDismiss_Click(object sender, RoutedEventArgs e)
        {
            DismissAppReleaseBanner();
        }

        #region LifecycleAndTheme

        /// <summary>
        /// Sets the active flag and starts the clock before refreshing the hero, theme, wave stack,
        /// footer and modern section; the modern section is loaded with forceRefresh set on every
        /// activation.
        /// </summary>
        public void OnPageActivated()
        {
            _isPageActive = true;
            StartClockTimer();
            UpdateWavePlayState();
            ApplyTheme();
            RefreshWaveStack();
            UpdateHomeFooter();
            LoadModernSection(forceRefresh: true);
            // My Wave is part of Home, so prepare it in the background without awaiting.
            _ = ViewModel.PrepareWaveAsync();
        }

        /// <summary>
        /// Undoes activation for the page's own work only: it clears the flag, stops the clock,
        /// cancels any update hold and pauses the stack animation, and leaves playback alone.
        /// </summary>
        public void OnPageDeactivated()
        {
            _isPageActive = false;
            StopClockTimer();
            CancelUpdateHold();
            PauseWaveStackAnimation();
        }

        private void OnThemeChanged(string theme)
        {
            // Routes ApplyTheme through the page's DispatcherQueue so that the brush and chip
            // changes run on the UI thread, whatever thread raised the theme event. The bool from
            // TryEnqueue is ignored, so a failed enqueue skips that update.
            DispatcherQueue.TryEnqueue(() => ApplyTheme());
        }

        /// <summary>
        /// Each control is null-checked before use. Pink mode uses the accent colour for the play
        /// button and a pink border at alpha 0x5A, about 35%; otherwise the button is white and the
        /// border is white at alpha 0x26, about 15%. The chips are rebuilt at the end because their
        /// colours are fixed when each chip is created.
        /// </summary>
        private void ApplyTheme()
        {
            var isPink = ThemeService.IsPink;
            if (BtnWaveHeroPlay != null)
            {
                BtnWaveHeroPlay.Background = new SolidColorBrush(isPink ? ThemeService.PinkAccentColor : Microsoft.UI.Colors.White);
            }

            var mutedBrush = new SolidColorBrush(isPink
                ? Windows.UI.Color.FromArgb(0x5A, 0xF4, 0xA6, 0xB8)
                : Windows.UI.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
            if (BtnWaveList != null) BtnWaveList.BorderBrush = mutedBrush;

            BuildWaveModeChips();
        }

        #endregion

        #region PlayAndModes

        private void UpdateWavePlayState()
        {
            // Playback counts as playing only when a current track exists, so the hero and the
            // badges stay on Play while nothing is loaded.
            var isPlaying = ViewModel.IsPlaying && ViewModel.CurrentTrack != null;
            var waveMode = ViewModel.IsWaveActive;
            // Playback from a selected playlist while My Wave is inactive gets
            // the playlist hero instead of the Wave one.
            var sourcePlaylist = ViewModel.SelectedPlaylist;
            // The playlist hero wins only when a playlist is selected and the wave is inactive; an
            // active wave always gets the wave hero, even if a playlist is selected.
            var isPlaylist = sourcePlaylist != null && !waveMode;

            var isEn = LocalizationService.CurrentLanguage == "EN";
            if (isPlaylist)
            {
                if (WaveHeroEyebrow != null) WaveHeroEyebrow.Text = isEn ? "From the playlist" : "Из плейлиста";
                if (WaveHeroTitle != null) WaveHeroTitle.Text = sourcePlaylist!.Title;
                // With no current track the index is 0, so upcoming is Count - 1; a track missing
                // from the queue gives -1, and the whole queue counts as upcoming. For example,
                // with 10 queued and the current track at index 3, 6 are up next. Math.Max keeps
                // an empty queue at 0 rather than -1.
                var currentIdx = ViewModel.CurrentTrack != null ? ViewModel.Queue.IndexOf(ViewModel.CurrentTrack) : 0;
                var upcoming = currentIdx >= 0 ? Math.Max(0, ViewModel.Queue.Count - (currentIdx + 1)) : ViewModel.Queue.Count;
                // The total prefers the playlist's own track count and falls back to the queue
                // length when Tracks is null.
                var total = sourcePlaylist!.Tracks?.Count ?? ViewModel.Queue.Count;
                if (WaveHeroSubtitle != null) WaveHeroSubtitle.Text = isEn
                    ? $"{total} tracks · {upcoming} up next"
                    : $"{total} {GetTrackWord(total)} · далее {upcoming}";
                if (TxtHeroTotalTracks != null) TxtHeroTotalTracks.Text = isEn ? "Playlist playback" : "Воспроизведение плейлиста";
                if (WaveCounterText != null) WaveCounterText.Text = isEn ? $"Playlist · {total}" : $"Плейлист · {total}";
                // Mode chips are hidden in playlist mode, because they only steer the wave.
                if (WaveModeChips != null) WaveModeChips.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (WaveHeroEyebrow != null) WaveHeroEyebrow.Text = isEn ? "Personal radio" : "Персональный поток";
                if (WaveHeroTitle != null) WaveHeroTitle.Text = LocalizationService.Get("MyWave");
                // In wave mode the upcoming count comes from WaveUpcomingTracks rather than from
                // the queue position.
                var upcoming = ViewModel.WaveUpcomingTracks.Count;
                if (WaveHeroSubtitle != null)
                {
                    WaveHeroSubtitle.Text = isEn
                        ? $"{WaveModeName(true)} · {upcoming} up next"
                        : $"{WaveModeName(false)} · далее {upcoming}";
                }
                if (TxtHeroTotalTracks != null) TxtHeroTotalTracks.Text = isEn ? "Personal recommendation stream" : "Персональный поток рекомендаций";
                if (WaveCounterText != null) WaveCounterText.Text = isEn ? $"Queue · {upcoming}" : $"Очередь · {upcoming}";
                if (WaveModeChips != null) WaveModeChips.Visibility = Visibility.Visible;
            }

            // The "now playing" line is not shown on the hero.
            if (WaveNowLabel != null)
            {
                WaveNowLabel.Text = string.Empty;
                WaveNowLabel.Visibility = Visibility.Collapsed;
            }

            if (WaveHeroPlayIcon != null) WaveHeroPlayIcon.Symbol = isPlaying ? SfSymbol.Pause : SfSymbol.Play;
            // The label chooses Pause while playing, Continue when a track is loaded but paused,
            // and Play (Слушать) when no track is loaded.
            if (WaveHeroPlayText != null) WaveHeroPlayText.Text = isEn ? (isPlaying ? "Pause" : (ViewModel.CurrentTrack != null ? "Continue" : "Play")) : (isPlaying ? "Пауза" : (ViewModel.CurrentTrack != null ? "Продолжить" : "Слушать"));
            if (BtnWaveHeroPlay != null) BtnWaveHeroPlay.Visibility = Visibility.Collapsed;

            if (BtnWaveShuffle != null)
            {
                // Shuffle on raises the fill alpha from 0x0F to 0x22 and the border alpha from
                // 0x18 to 0x3A, so the state shows as a brighter button.
                BtnWaveShuffle.Background = new SolidColorBrush(
                    ViewModel.IsShuffle
                        ? Windows.UI.Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)
                        : Windows.UI.Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF));
                BtnWaveShuffle.BorderBrush = new SolidColorBrush(
                    ViewModel.IsShuffle
                        ? Windows.UI.Color.FromArgb(0x3A, 0xFF, 0xFF, 0xFF)
                        : Windows.UI.Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
            }

            // Only the card in slot 0 whose track Id matches the current track shows the badge,
            // and only while playing; every other card's badge is collapsed, and cards without a
            // badge are skipped.
            foreach (var holder in _activeCards)
            {
                if (holder.EqBadge == null) continue;
                holder.EqBadge.Visibility = (holder.CurrentSlot == 0 && isPlaying && ViewModel.CurrentTrack?.Id == holder.Track.Id)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Chooses the Russian plural form from the last two digits. 11–19 give "треков" (e.g.
        /// 112), a last digit of 2–4 gives "трека" (22), a last digit of 1 gives "трек" (21, 101),
        /// and anything else gives "треков" (25, 30).
        /// </summary>
        private static string GetTrackWord(int count)
        {
            var abs = Math.Abs(count);
            var n = abs % 100;
            var n1 = n % 10;
            if (n > 10 && n < 20) return "треков";
            if (n1 > 1 && n1 < 5) return "трека";
            if (n1 == 1) return "трек";
            return "треков";
        }

        private static string WaveModeName(bool english)
        {
            // Any mode not listed here, including the default, falls back to the "Any mood" label.
            return WaveService.Mode switch
            {
                WaveService.WaveMode.Energetic => english ? "Energetic" : "Бодрое",
                WaveService.WaveMode.Calm      => english ? "Calm" : "Спокойное",
                WaveService.WaveMode.Drive     => english ? "On the road" : "В дорогу",
                WaveService.WaveMode.Favorites => english ? "Favorites" : "Любимое",
                WaveService.WaveMode.Discover  => english ? "Discovery" : "Незнакомое",
                WaveService.WaveMode.Niche     => english ? "Niche" : "Нишевое",
                _ => english ? "Any mood" : "Любое настроение",
            };
        }

        private void BuildWaveModeChips()
        {
            // The panel is cleared and refilled on every call, so each rebuild creates fresh
            // buttons and handlers and drops the old ones with the panel's children.
            if (WaveModeChips == null) return;
            WaveModeChips.Children.Clear();

            var isEn = LocalizationService.CurrentLanguage == "EN";
            // English labels are matched to WaveModes by index, so this array must keep the same
            // order and at least as many entries as WaveModes; the Russian labels come from
            // WaveModes itself.
            var labels = isEn
                ? new[] { "any", "energetic", "calm", "on the road", "favorites", "discovery", "niche" }
                : WaveModes.Select(x => x.Label).ToArray();
            for (var i = 0; i < WaveModes.Length; i++)
            {
                var (mode, _) = WaveModes[i];
                var active = WaveService.Mode == mode;

                // The mode is stored in Tag so that WaveModeChip_Click can read it back from the
                // sender.
                var chip = new Button
                {
                    Content = new TextBlock { Text = labels[i], FontSize = 10.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium },
                    Height = 27,
                    Padding = new Thickness(10, 0, 10, 0),
                    CornerRadius = new CornerRadius(14),
                    Background = new SolidColorBrush(active ? Microsoft.UI.Colors.White : Windows.UI.Color.FromArgb(0x0C, 0xFF, 0xFF, 0xFF)),
                    Foreground = new SolidColorBrush(active ? Microsoft.UI.Colors.Black : Windows.UI.Color.FromArgb(0xFF, 0x9E, 0x9E, 0xA4)),
                    BorderBrush = new SolidColorBrush(active ? Microsoft.UI.Colors.White : Windows.UI.Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF)),
                    BorderThickness = new Thickness(1),
                    Tag = mode,
                };
                // These per-button resources replace the default hover and pressed brushes, which
                // would otherwise override the chip's custom colours while the pointer is over it.
                chip.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(active ? Windows.UI.Color.FromArgb(0xFF, 0xE8, 0xE8, 0xEC) : Windows.UI.Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
                chip.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(active ? Windows.UI.Color.FromArgb(0xFF, 0xD4, 0xD4, 0xD8) : Windows.UI.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
                chip.Resources["ButtonForegroundPointerOver"] = new SolidColorBrush(active ? Microsoft.UI.Colors.Black : Microsoft.UI.Colors.White);
                chip.Click += WaveModeChip_Click;
                WaveModeChips.Children.Add(chip);
            }

            // Track-language filter chip: cycles through RU only, non-RU only and any.
            var langLabel = isEn
                ? WaveService.LanguageFilter switch
                {
                    WaveService.WaveLanguageFilter.RussianOnly    => "Language: RU",
                    WaveService.WaveLanguageFilter.NonRussianOnly => "Language: not RU",
                    _ => "Language: any",
                }
                : WaveService.LanguageFilter switch
                {
                    WaveService.WaveLanguageFilter.RussianOnly    => "Язык: RU",
                    WaveService.WaveLanguageFilter.NonRussianOnly => "Язык: не RU",
                    _ => "Язык: любой",
                };
            // The language chip is highlighted like an active mode chip whenever the filter is
            // anything other than Any.
            var langActive = WaveService.LanguageFilter != WaveService.WaveLanguageFilter.Any;
            // Its Tag is a string, not a WaveMode, so WaveModeChip_Click's pattern never matches
            // it; the chip has a handler of its own.
            var langChip = new Button
            {
                Content = new TextBlock { Text = langLabel, FontSize = 10.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium },
                Height = 27,
                Padding = new Thickness(10, 0, 10, 0),
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(langActive ? Microsoft.UI.Colors.White : Windows.UI.Color.FromArgb(0x0C, 0xFF, 0xFF, 0xFF)),
                Foreground = new SolidColorBrush(langActive ? Microsoft.UI.Colors.Black : Windows.UI.Color.FromArgb(0xFF, 0x9E, 0x9E, 0xA4)),
                BorderBrush = new SolidColorBrush(langActive ? Microsoft.UI.Colors.White : Windows.UI.Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                Tag = "wave-language-filter",
            };
            langChip.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(langActive ? Windows.UI.Color.FromArgb(0xFF, 0xE8, 0xE8, 0xEC) : Windows.UI.Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
            langChip.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(langActive ? Windows.UI.Color.FromArgb(0xFF, 0xD4, 0xD4, 0xD8) : Windows.UI.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
            langChip.Resources["ButtonForegroundPointerOver"] = new SolidColorBrush(langActive ? Microsoft.UI.Colors.Black : Microsoft.UI.Colors.White);
            langChip.Click += WaveLanguageFilterChip_Click;
            WaveModeChips.Children.Add(langChip);
        }

        private void WaveLanguageFilterChip_Click(object sender, RoutedEventArgs e)
        {
            // Cycles RussianOnly → NonRussianOnly → Any → RussianOnly; any other value starts
            // again at RussianOnly.
            WaveService.LanguageFilter = WaveService.LanguageFilter switch
            {
                WaveService.WaveLanguageFilter.RussianOnly    => WaveService.WaveLanguageFilter.NonRussianOnly,
                WaveService.WaveLanguageFilter.NonRussianOnly => WaveService.WaveLanguageFilter.Any,
                _ => WaveService.WaveLanguageFilter.RussianOnly,
            };
            // Rebuild the queue from scratch with the new filter, then
            // start it immediately.
            ViewModel.Queue.Clear();
            ViewModel.WaveUpcomingTracks.Clear();
            // The chips are rebuilt before the wave restarts so the new label is shown at once;
            // the hero and the stack are refreshed last so they read the queue that PlayMyWave
            // just built.
            BuildWaveModeChips();
            ViewModel.PlayMyWave(null);
            UpdateWavePlayState();
            RefreshWaveStack();
        }

        private void WaveModeChip_Click(object sender, RoutedEventArgs e)
        {
            // Senders that are not a button tagged with a WaveMode are ignored.
            if (sender is Button btn && btn.Tag is WaveService.WaveMode mode)
            {
                // Picking the current mode while the wave is inactive does not return here; it
                // still rebuilds the queue and starts the wave.
                if (WaveService.Mode == mode && ViewModel.IsWaveActive)
                    return; // Already running in this mode — nothing to do
                WaveService.Mode = mode;
                // The queue was generated for the previous mode —
                // rebuild it from scratch and start the new mode live.
                ViewModel.Queue.Clear();
                ViewModel.WaveUpcomingTracks.Clear();
                BuildWaveModeChips();
                ViewModel.PlayMyWave(null);
                UpdateWavePlayState();
                RefreshWaveStack();
            }
        }

        private void WaveShuffle_Click(object sender, RoutedEventArgs e)
        {
            // Shuffle is toggled first, so a click from idle both flips shuffle and starts the
            // wave in one step.
            ViewModel.ToggleShuffle();
            // Start the wave if it isn't running yet.
            if (!ViewModel.IsWaveActive || ViewModel.CurrentTrack == null)
            {
                ViewModel.PlayMyWave(null);
            }
            UpdateWavePlayState();
        }

        private void WaveHeroPlay_Click(object sender, RoutedEventArgs e)
        {
            // Play/pause toggles only an active wave that has a track; in every other case,
            // including playlist playback, a fresh wave is started.
            if (ViewModel.IsWaveActive && ViewModel.CurrentTrack != null)
                ViewModel.TogglePlay();
            else
                ViewModel.PlayMyWave(null);
            UpdateWavePlayState();
        }

        private void FooterWave_Click(object sender, RoutedEventArgs e)
        {
            // Start the wave only if it isn't already playing, then scroll up
            // to the hero so the wave UI itself is in view.
            var alreadyPlaying = ViewModel.IsWaveActive && ViewModel.IsPlaying;
            // A paused wave counts as not playing, so the footer goes through WaveHeroPlay_Click,
            // which resumes it with TogglePlay.
            if (!alreadyPlaying)
            {
                WaveHeroPlay_Click(sender, e);
            }
            // Scrolls to vertical offset 0 and keeps horizontal offset and zoom; passing false
            // leaves the scroll animation enabled.
            ContentView.ChangeView(null, 0, null, false);
        }

        private void FooterSearch_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional call means no navigation happens when no current window is set.
            MainWindow.Current?.NavigateTo("Search");
        }

        private void FooterDiscover_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.NavigateTo("Discover");
        }

        private void FooterLibrary_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.NavigateTo("Library");
        }

        private void FooterSettings_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.NavigateTo("Settings");
        }

        #endregion
    }
}
