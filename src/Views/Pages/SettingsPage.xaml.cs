/*
 * Event handlers and helpers for the settings page: output device switching, test notifications,
 * storage and cache actions, settings export and import, and the animated switch between setting
 * categories with a live appearance preview. Most handlers write a status string in English when
 * LocalizationService.CurrentLanguage is "EN" and in Russian otherwise. The shared _isInitializing
 * flag, together with _isLoadingOutputDevices, makes selection handlers ignore changes made while
 * controls are being filled from code. Import first coerces the file's values into valid ranges
 * with NormalizeImportedSettings, then ApplyImportedSettings swaps the settings in and pushes them
 * to the theme, window and audio services, restoring the previous settings if any step throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Management.Deployment;
using Windows.Devices.Enumeration;
using System.Collections.Generic;
using Microsoft.Win32;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using SoundyNative.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Numerics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Security.Credentials.UI;
using System.Net.Http;

namespace SoundyNative.Views
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Exceptions from OpenVkAuth are only written to debug output, and the account card is
        /// refreshed afterwards whether or not the call threw.
        /// </summary>
        async void VkAccount_Click(object sender, RoutedEventArgs e)
        {
            try { OpenVkAuth(); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); }
            UpdateAccountCard();
        }
        async void RefreshAudioDevices_Click(object sender, RoutedEventArgs e)
        {
            // Clears _outputDevicesLoaded before reloading, so the refresh starts from the
            // unloaded state.
            _outputDevicesLoaded = false;
            await LoadOutputDevicesAsync();
        }

        async void OutputDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes raised while the page fills its controls or while the device list is rebuilt
            // are ignored, so changes made from code do not reroute audio or mark settings dirty.
            if (_isInitializing || _isLoadingOutputDevices)
                return;
            if (!(OutputDeviceCombo.SelectedItem is ComboBoxItem item))
                return;

            // An item whose Tag is not a DeviceInformation gives null, which is passed on as is;
            // the status then reports the current Windows default output.
            var device = item.Tag as DeviceInformation;
            try
            {
                // When MainViewModel.Instance is null the device is not applied, but the status
                // text and dirty mark still update.
                if (SoundyNative.ViewModels.MainViewModel.Instance != null)
                    await SoundyNative.ViewModels.MainViewModel.Instance.AudioService.SetOutputDeviceAsync(device);
                OutputDeviceStatus.Text = device == null
                    ? (LocalizationService.CurrentLanguage == "EN"
                        ? "Using the current windows default output."
                        : "Используется текущее устройство windows по умолчанию.")
                    : (LocalizationService.CurrentLanguage == "EN"
                        ? $"Soundy is routed to {device.Name}."
                        : $"Звук Soundy направлен на «{device.Name}».");
                // MarkDirty runs only after a successful switch; if the switch throws, only the
                // error message is shown.
                MarkDirty();
            }
            catch (Exception ex)
            {
                OutputDeviceStatus.Text = (LocalizationService.CurrentLanguage == "EN"
                    ? "Could not switch output: "
                    : "Не удалось переключить устройство: ") + ex.Message;
            }
        }
        void TestNotification_Click(object sender, RoutedEventArgs e)
        {
            var en = LocalizationService.CurrentLanguage == "EN";
            // The toast is sent only while the notifications switch is on; otherwise the status
            // explains how to see the test.
            if (!NotificationsSwitch.IsOn)
            {
                NotificationTestStatus.Text = en
                    ? "Turn notifications on to see the test message."
                    : "Включите уведомления, чтобы увидеть тестовое сообщение.";
                return;
            }
            NotificationTestStatus.Text = en
                ? "Test message sent."
                : "Тестовое сообщение отправлено.";
            MainWindow.Instance?.ShowNotificationToast(
                en ? "Soundy notification" : "Уведомление Soundy",
                en ? "Notifications are working." : "Уведомления работают.");
        }
        async void ClearListeningHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // History is cleared before the home data is reloaded; an exception from either
                // step replaces the success message with the error text.
                MainViewModel.Instance.ClearUserHistory();
                await MainViewModel.Instance.LoadHomeAsync(true);
                StorageActionStatus.Text = LocalizationService.CurrentLanguage == "EN" ? "Listening history cleared." : "История прослушиваний очищена.";
            }
            catch (Exception ex)
            {
                StorageActionStatus.Text = (LocalizationService.CurrentLanguage == "EN" ? "Could not clear history: " : "Не удалось очистить историю: ") + ex.Message;
            }
        }
        async void OpenSoundyCommunity_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri(ServicesPage.SoundyCommunityUrl));
            }
            catch (Exception ex)
            {
                // A failed launch is only written to the app log and shows nothing in the UI.
                App.AppLog("Community link could not be opened: " + ex.Message);
            }
        }
        void ShortcutAction_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag is a string acts, and the Tag picks the action; a tag not in
            // the switch does nothing.
            if (!(sender is Button btn) || !(btn.Tag is string shortcutAction))
                return;

            switch (shortcutAction)
            {
                case "PlayPause":
                    SoundyNative.ViewModels.MainViewModel.Instance?.TogglePlay();
                    break;
                case "Search":
                    MainWindow.Instance?.NavigateTo("Search");
                    break;
                case "Fullscreen":
                    MainWindow.Instance?.ToggleWindowFullScreen();
                    break;
            }
        }
        void RefreshStorageStats()
        {
            // Returns early while either storage text block is still null.
            if (StorageUsageText == null || StorageFilesText == null)
                return;

            var usage = CoverCacheService.GetDiskUsage();
            var bytes = usage.Bytes;
            var files = usage.Files;
            var en = LocalizationService.CurrentLanguage == "EN";
            // Byte counts of at least 1 MiB show in MB, the rest in KB, and "0.#" keeps one
            // decimal at most, dropping a trailing zero: 1,572,864 bytes shows "1.5 MB", 512,000
            // bytes shows "500 KB".
            StorageUsageText.Text = bytes >= 1024 * 1024
                ? $"{(double)bytes / (1024 * 1024):0.#} MB"
                : $"{(double)bytes / 1024:0.#} KB";
            // N0 groups thousands by the current culture, e.g. 1234 files shows "1,234 Covers"
            // under an English culture.
            StorageFilesText.Text = $"{files:N0} {(en ? "Covers" : "Обложек")}";
        }
        async void ClearArtworkCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await CoverCacheService.ClearAsync();
                // Stats are reread only after the clear has finished, so the shown size reflects
                // the emptied cache.
                RefreshStorageStats();
                StorageActionStatus.Text = LocalizationService.CurrentLanguage == "EN" ? "Artwork cache cleared." : "Кэш обложек очищен.";
            }
            catch (Exception ex)
            {
                StorageActionStatus.Text = (LocalizationService.CurrentLanguage == "EN" ? "Could not clear cache: " : "Не удалось очистить кэш: ") + ex.Message;
            }
        }
        async void ExportSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileSavePicker();
                picker.FileTypeChoices.Add("Soundy settings", new List<string> { ".soundy" });
                picker.SuggestedFileName = "Soundy settings";
                // In a desktop WinUI app a picker must be tied to a window handle before it is
                // shown, otherwise showing it fails.
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(MainWindow.Instance);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                var file = await picker.PickSaveFileAsync();
                // Cancelling the picker returns null and leaves the status unchanged.
                if (file == null)
                    return;
                // The live settings object is written as indented JSON; on success the status
                // shows just the file name.
                var json = JsonSerializer.Serialize(SettingsService.Settings, new JsonSerializerOptions { WriteIndented = true });
                await Windows.Storage.FileIO.WriteTextAsync(file, json);
                StorageActionStatus.Text = $"{file.Name}";
            }
            catch (Exception ex)
            {
                StorageActionStatus.Text = (LocalizationService.CurrentLanguage == "EN" ? "Could not export settings: " : "Не удалось экспортировать настройки: ") + ex.Message;
            }
        }
        async void ImportSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                picker.FileTypeFilter.Add(".soundy");
                // Both .soundy exports and plain .json files are offered.
                picker.FileTypeFilter.Add(".json");
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(MainWindow.Instance);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                var file = await picker.PickSingleFileAsync();
                if (file == null)
                    return;
                var json = await Windows.Storage.FileIO.ReadTextAsync(file);
                // Deserialize returns null for a JSON null literal, which is turned into an
                // InvalidDataException so it reaches the error status; malformed JSON throws its
                // own exception, caught the same way.
                var imported = JsonSerializer.Deserialize<AppSettings>(json);
                if (imported == null)
                    throw new InvalidDataException("Empty settings file.");
                // Normalizing first means out-of-range numbers or unknown names are replaced
                // before any service sees them.
                NormalizeImportedSettings(imported);
                ApplyImportedSettings(imported);
                StorageActionStatus.Text = $"{file.Name}";
            }
            catch (Exception ex)
            {
                StorageActionStatus.Text = (LocalizationService.CurrentLanguage == "EN" ? "Could not import settings: " : "Не удалось импортировать настройки: ") + ex.Message;
            }
        }
        void ApplyImportedSettings(AppSettings imported)
        {
            // Holds the current settings object so the catch block can put it back.
            var original = SettingsService.Settings;
            try
            {
                // While the flag is set, control change handlers see the controls being refilled
                // from the new settings as programmatic and skip them; it is cleared before the
                // theme and window changes.
                _isInitializing = true;
                SettingsService.ReplaceAll(imported);
                LoadUiFromSettings();
                BuildEqualizerUi();
                // The language is switched while the flag is still set, so controls it updates are
                // treated the same way.
                LocalizationService.SetLanguage(imported.Language);
                _isInitializing = false;
                ThemeService.SetTheme(imported.Theme);
                ThemeService.ApplyPreset(imported.CurrentPreset);
                // The window and view model calls use ?. so a missing instance skips that step
                // instead of throwing.
                MainWindow.Instance?.ApplyNavigationLayout();
                MainWindow.Instance?.ApplyInterfaceScale(imported.InterfaceScale);
                MainWindow.Instance?.ApplyBackgroundSettings();
                MainWindow.Instance?.ApplyPlayerViewMode(imported.PlayerViewMode);
                MainViewModel.Instance?.AudioService?.SetPlaybackSpeed(imported.PlaybackSpeed);
                MainViewModel.Instance?.AudioService?.SetDirectAudioMode(imported.DirectAudioMode);
                MainViewModel.Instance?.SetShowTips(imported.ShowTips);
                // Proxy settings may have changed with the import, so the network service is
                // notified.
                NetworkService.NotifyProxySettingsChanged();
                RefreshAppearancePreview();
                UpdateAccountCard();
                // Marks the page dirty only after every step above has succeeded.
                MarkDirty();
            }
            catch
            {
                // On any failure the previous settings are restored and the controls refilled
                // under the flag, then the exception is rethrown so ImportSettings_Click shows it.
                SettingsService.ReplaceAll(original);
                _isInitializing = true;
                LoadUiFromSettings();
                BuildEqualizerUi();
                _isInitializing = false;
                throw;
            }
        }
        static void NormalizeImportedSettings(AppSettings settings)
        {
            // A fresh AppSettings supplies fallback values; the passed object is changed in place.
            var defaults = new AppSettings();
            // A theme outside the five accepted names reverts to the default.
            settings.Theme = settings.Theme is "OLED" or "Dark" or "Light" or "System" or "Pink" ? settings.Theme : defaults.Theme;
            // Any value other than "EN", null included, becomes "RU".
            settings.Language = settings.Language == "EN" ? "EN" : "RU";
            // Null strings become the default or an empty string, so code reading them later gets
            // a string.
            settings.AudioQuality ??= defaults.AudioQuality;
            settings.VisualizerMode ??= defaults.VisualizerMode;
            settings.LyricsAnimation ??= defaults.LyricsAnimation;
            // The accent must be # followed by exactly six hex digits; a three-digit form such as
            // "#FFF" or null falls back to the default.
            settings.AccentColor = Regex.IsMatch(settings.AccentColor ?? "", "^#[0-9A-Fa-f]{6}$") ? settings.AccentColor : defaults.AccentColor;
            settings.AccentIntensity ??= defaults.AccentIntensity;
            settings.Contrast ??= defaults.Contrast;
            settings.CurrentPreset ??= defaults.CurrentPreset;
            settings.BackgroundType ??= defaults.BackgroundType;
            settings.CustomBackgroundPath ??= "";
            settings.PlayerViewMode ??= defaults.PlayerViewMode;
            settings.HomeCardSize ??= defaults.HomeCardSize;
            settings.HomeCoverSize ??= defaults.HomeCoverSize;
            settings.HomeGridDensity ??= defaults.HomeGridDensity;
            settings.VisualEffectsAnimations ??= defaults.VisualEffectsAnimations;
            settings.VisualEffectsBlur ??= defaults.VisualEffectsBlur;
            settings.WaveLanguageFilter ??= defaults.WaveLanguageFilter;
            settings.OutputDeviceId ??= "";
            settings.EqPreset ??= defaults.EqPreset;
            settings.AutoEqProfileName ??= "";
            settings.ProxyMode ??= defaults.ProxyMode;
            settings.CustomProxyUrl ??= defaults.CustomProxyUrl;
            settings.ZapretExePath ??= "";
            settings.ZapretArgs ??= "";
            settings.ZapretStrategy ??= defaults.ZapretStrategy;
            settings.ZapretIpsetMode ??= defaults.ZapretIpsetMode;
            settings.ZapretGameFilter ??= defaults.ZapretGameFilter;
            settings.FollowedArtists ??= new List<string>();
            // Non-finite values fall back to the default first because Math.Clamp returns NaN
            // unchanged; then the range is enforced, e.g. a scale of 1.5 becomes 1.3 and 0.5
            // becomes 0.85.
            settings.InterfaceScale = Math.Clamp(double.IsFinite(settings.InterfaceScale) ? settings.InterfaceScale : defaults.InterfaceScale, .85, 1.3);
            settings.Volume = Math.Clamp(double.IsFinite(settings.Volume) ? settings.Volume : defaults.Volume, 0, 100);
            settings.PlaybackSpeed = Math.Clamp(double.IsFinite(settings.PlaybackSpeed) ? settings.PlaybackSpeed : defaults.PlaybackSpeed, .5, 2);
            // These fields are clamped without a finiteness check, e.g. a crossfade of 20 becomes
            // 12 and 1 home column becomes 2.
            settings.CrossfadeSeconds = Math.Clamp(settings.CrossfadeSeconds, 0, 12);
            settings.BackgroundIntensity = Math.Clamp(settings.BackgroundIntensity, 0, 100);
            settings.HomeColumns = Math.Clamp(settings.HomeColumns, 2, 5);
            settings.BorderRadius = Math.Clamp(settings.BorderRadius, 0, 24);
            settings.HomeCardCornerRadius = Math.Clamp(settings.HomeCardCornerRadius, 0, 24);
            // A non-finite preamp becomes 0 rather than the default, then is kept within -12 to
            // 12.
            settings.EqPreamp = Math.Clamp(double.IsFinite(settings.EqPreamp) ? settings.EqPreamp : 0, -12, 12);
            settings.AutoEqPreamp = Math.Clamp(double.IsFinite(settings.AutoEqPreamp) ? settings.AutoEqPreamp : 0, -12, 12);
            settings.EqBands = NormalizeBands(settings.EqBands, defaults.EqBands);
            settings.AutoEqBands = NormalizeBands(settings.AutoEqBands, defaults.AutoEqBands);
            // The version marker is always written as 1 on import.
            settings.InterfaceScaleNormalizationVersion = 1;
        }
        static List<double> NormalizeBands(List<double> values, List<double> defaults)
        {
            // Always returns exactly ten values: entries missing from a null or short list come
            // from defaults, entries past the tenth are dropped, non-finite ones become 0, and
            // each is clamped to -12..12. Example: {3, NaN, 20} gives 3, 0, 12, then defaults[3]
            // to defaults[9].
            var result = new List<double>(10);
            for (var i = 0; i < 10; i++)
            {
                var raw = values != null && i < values.Count ? values[i] : defaults[i];
                result.Add(Math.Clamp(double.IsFinite(raw) ? raw : 0, -12, 12));
            }
            return result;
        }
        /// <summary>
        /// Uses the same 1 MiB threshold and "0.#" format as RefreshStorageStats.
        /// </summary>
        static string FormatBytes(long bytes)
        {
            if (bytes < 1024 * 1024) return $"{(double)bytes / 1024:0.#} KB";
            return $"{(double)bytes / (1024 * 1024):0.#} MB";
        }
        void OpenDataFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A button tagged "Config" opens the folder holding the settings file; any other
                // tag, or a sender that is not a Button, opens a folder under local app data named
                // by StartupValueName.
                var folder = (sender as Button)?.Tag as string == "Config"
                    ? System.IO.Path.GetDirectoryName(SettingsService.SettingsFilePath)
                    : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StartupValueName);
                // Creates the folder if absent so Explorer gets an existing path; it does nothing
                // when the folder already exists.
                Directory.CreateDirectory(folder);
                // The path is quoted so a folder with spaces reaches Explorer as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
                StorageActionStatus.Text = folder;
            }
            catch (Exception ex)
            {
                StorageActionStatus.Text = (LocalizationService.CurrentLanguage == "EN" ? "Could not open folder: " : "Не удалось открыть папку: ") + ex.Message;
            }
        }

        void NavigateToCategory(string category)
        {
            // Choosing the category already shown does nothing.
            if (category == _currentCategory)
                return;
            // A running transition is stopped and forgotten first, so two storyboards never drive
            // the same surface.
            _settingsCategoryTransition?.Stop();
            _settingsCategoryTransition = null;
            var returningHome = category == "Home";
            ShowCategory(category);
            // With animations off the switch is instant and no storyboard is kept.
            if (!SettingsService.Settings.AnimationsEnabled)
                return;
            var target = (UIElement)(returningHome ? SettingsHomePanel : SettingsDetailSurface);
            // Going home slides in from 22 px to the left, going into a detail from 30 px to the
            // right; both fade from 0.86 to full over 145 ms.
            _settingsCategoryTransition = AnimateSettingsSurface(target, returningHome ? -22 : 30, 0, .86, 1, 145);
        }
        Storyboard AnimateSettingsSurface(UIElement surface, double fromX, double toX,
            double fromOpacity, double toOpacity, int durationMs)
        {
            // Each call replaces the surface's RenderTransform with a new one and sets the start
            // offset and opacity at once, so the surface starts at its from values.
            var transform = new TranslateTransform { X = fromX };
            surface.RenderTransform = transform;
            surface.Opacity = fromOpacity;
            var storyboard = new Storyboard();
            var move = new DoubleAnimation
            {
                From = fromX,
                To = toX,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The move animation targets the transform object itself, animating its X property.
            Storyboard.SetTarget(move, transform);
            Storyboard.SetTargetProperty(move, "X");
            storyboard.Children.Add(move);
            var fade = new DoubleAnimation
            {
                From = fromOpacity,
                To = toOpacity,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, surface);
            Storyboard.SetTargetProperty(fade, "Opacity");
            storyboard.Children.Add(fade);
            // Clears the field only if it still holds this storyboard, so an older animation
            // finishing cannot wipe a newer one stored by NavigateToCategory.
            storyboard.Completed += (_, _) =>
            {
                if (ReferenceEquals(_settingsCategoryTransition, storyboard))
                    _settingsCategoryTransition = null;
            };
            storyboard.Begin();
            return storyboard;
        }
        /// <summary>
        /// Maps each category to its group name; any unlisted category, "Home" included, gives
        /// "Profile".
        /// </summary>
        static string SettingsGroupForCategory(string category)
        {
            switch (category)
            {
                case "Playback":
                case "Equalizer":
                case "OutputDevice":
                    return "Sound";
                case "Interface":
                case "Shortcuts":
                case "Appearance":
                case "HomeScreen":
                case "Effects":
                    return "InterfaceGroup";
                case "Services":
                case "Integrations":
                case "Network":
                    return "ServicesGroup";
                case "General":
                case "Storage":
                case "Privacy":
                case "Startup":
                case "MyWave":
                case "Notifications":
                    return "General";
                case "About":
                    return "About";
                default:
                    return "Profile";
            }
        }
        void RefreshAppearancePreview()
        {
            // Returns early while the preview controls are still null.
            if (AppearancePreviewAccent == null)
                return;
            var settings = SettingsService.Settings;
            var accent = ThemeService.GetAccentColor();
            var accentBrush = new SolidColorBrush(accent);
            AppearancePreviewAccent.Fill = accentBrush;
            AppearancePreviewPlay.Background = accentBrush;
            AppearancePreviewProgress.Background = accentBrush;
            // Weighted brightness with 299/587/114 per mille, the BT.601 luma weights; above
            // 140000 (about 140 of 255) the icon is near-black, else white. Yellow (255,255,0)
            // gives 225930, a dark icon; blue (0,0,255) gives 29070, a white icon.
            AppearancePreviewTransportIcon.Foreground = new SolidColorBrush(accent.R * 299 + accent.G * 587 + accent.B * 114 > 140000
                ? Windows.UI.Color.FromArgb(255, 20, 20, 24)
                : Microsoft.UI.Colors.White);
            AppearancePreviewAccentHex.Text = $"#{accent.R:X2}{accent.G:X2}{accent.B:X2}";
            AppearancePreviewPreset.Text = string.IsNullOrWhiteSpace(settings.CurrentPreset) ? "Custom" : settings.CurrentPreset;
            AppearancePreviewRadius.Text = $"{settings.BorderRadius} px";
            // The frame is clamped to 24 and the cover to 22, while the label above shows the raw
            // value.
            AppearancePreviewFrame.CornerRadius = new CornerRadius(Math.Clamp(settings.BorderRadius, 0, 24));
            AppearancePreviewCoverBorder.CornerRadius = new CornerRadius(Math.Clamp(settings.BorderRadius, 0, 22));
            // Unknown or null text sizes use the medium 13.
            AppearancePreviewTitle.FontSize = settings.TextSize switch { "Small" => 11, "Large" => 15, _ => 13 };
            // Any theme not matched here, Dark included, shows the last fallback label.
            AppearancePreviewTheme.Text = settings.Theme switch
            {
                "OLED" => "AMOLED",
                "Light" => "Светлая",
                "Pink" or "Rose" => "Rose",
                "System" => "Системная",
                _ => "Графит"
            };
        }
        void AppearancePreviewVm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only track and play-state changes refresh the preview; the refresh is queued on the
            // page's DispatcherQueue so it runs on the UI thread even if the event is raised
            // elsewhere.
            if (e.PropertyName is "CurrentTrack" or "IsPlaying")
                DispatcherQueue?.TryEnqueue(RefreshAppearancePreviewTrack);
        }

        void RefreshAppearancePreviewTrack()
        {
            // Returns early while the preview controls are still null.
            if (AppearancePreviewTitle == null)
                return;
            var track = MainViewModel.Instance?.CurrentTrack;
            // Empty or missing titles and artists show fixed placeholder texts.
            AppearancePreviewTitle.Text = string.IsNullOrWhiteSpace(track?.Title) ? "Трек для настроения" : track.Title;
            AppearancePreviewArtist.Text = string.IsNullOrWhiteSpace(track?.Artist) ? "Текущая музыка" : track.Artist;
            AppearancePreviewTransportIcon.Symbol = MainViewModel.Instance?.IsPlaying == true ? SfSymbol.PauseFilled : SfSymbol.PlayFilled;
            // The cover is cleared first so a track without a valid absolute URL shows no old
            // artwork; if building the BitmapImage throws, the cover stays empty.
            AppearancePreviewCover.Source = null;
            if (Uri.TryCreate(track?.CoverUrl, UriKind.Absolute, out var cover))
            {
                try { AppearancePreviewCover.Source = new BitmapImage(cover); } catch { }
            }
        }
    }
}
