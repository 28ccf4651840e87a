/*
 * Code-behind for the settings page, one part of a larger partial class. It moves values between
 * the page's controls and the app's services. Most handlers return early while _isInitializing is
 * set, so loading saved values into the controls does not write them back. When not initializing,
 * they write to SettingsService.Settings and call MarkDirty, or call a service directly. The
 * account section follows AuthService state. The equalizer section builds its band sliders in code
 * and keeps two lists, _eqSliders and _eqValueLabels, indexed by band. The _suppressBandEvents
 * flag stops loops between the preset combo and the sliders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;

namespace SoundyNative.Views
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Relabels the account, privacy and shortcut texts for the current language. Only the
        /// exact value "EN" gives English; any other language value gives Russian.
        /// </summary>
        private void UpdateAccountSettingsLanguage()
        {
            bool en = LocalizationService.CurrentLanguage == "EN";

            AccountPrivacyTitle.Text = en ? "Listening history" : "История прослушивания";
            AccountPrivacyDesc.Text = en ? "Add new plays to this device's history and your account" : "Добавлять новые прослушивания в историю устройства и аккаунта";
            AccountNotificationsTitle.Text = en ? "Soundy notifications" : "Уведомления soundy";
            AccountNotificationsDesc.Text = en ? "Show in-app status messages, download results and alerts" : "Показывать статусы, результаты загрузок и сообщения приложения";
            TxtSecShortcutsIntro.Text = en ? "These shortcuts work across soundy. some are ignored while you type into a text field." : "Эти сочетания работают в soundy. часть из них не срабатывает, пока курсор находится в поле ввода.";
            ShortcutsPlaybackTitle.Text = en ? "Playback" : "Воспроизведение";
            ShortcutsSearchTitle.Text = en ? "Search and navigation" : "Поиск и навигация";
            ShortcutsWindowTitle.Text = en ? "Window" : "Окно";
            ShortcutsSearchActionText.Text = en ? "Open search" : "Открыть поиск";
            ShortcutsFullscreenActionText.Text = en ? "Toggle fullscreen" : "Переключить полный экран";
            ShortcutsPlaybackActionText.Text = en ? "Play / pause" : "Воспроизвести / пауза";
            ShortcutSpaceLabel.Text = en ? "Play or pause" : "Воспроизведение / пауза";
            ShortcutSearchLabel.Text = en ? "Open spotlight search" : "Открыть поиск spotlight";
            ShortcutSettingsLabel.Text = en ? "Open settings" : "Открыть настройки";
            ShortcutBackLabel.Text = en ? "Back / forward" : "Назад / вперёд";
            ShortcutFullscreenLabel.Text = en ? "Toggle full screen" : "Включить / выключить полный экран";
            ShortcutEscapeLabel.Text = en ? "Close the top layer" : "Закрыть верхний экран или оверлей";
        }

        /// <summary>
        /// Relabels the storage, backup and folder texts. It uses the same "EN" test as the account
        /// method, so any other language value shows Russian.
        /// </summary>
        private void UpdateStorageSettingsLanguage()
        {
            bool en = LocalizationService.CurrentLanguage == "EN";
            TxtSecStorageIntro.Text = en ? "Back up soundy settings and manage local application data." : "Резервное копирование настроек и обслуживание локальных данных soundy.";
            StorageArtworkTitle.Text = en ? "Artwork cache" : "Кэш обложек";
            StorageArtworkDesc.Text = en ? "Temporary album and artist images. downloaded music is not affected." : "Временные изображения альбомов и артистов. загрузки музыки не затрагиваются.";
            StorageClearButtonText.Text = en ? "Clear artwork cache" : "Очистить кэш обложек";
            StorageBackupHeading.Text = en ? "Backup" : "Резервная копия";
            StorageBackupDesc.Text = en ? "Export all soundy preferences to json or restore them from a file." : "Экспортируйте все параметры soundy в json или восстановите их из файла.";
            StorageExportButtonText.Text = en ? "Export settings" : "Экспортировать настройки";
            StorageImportButtonText.Text = en ? "Import backup" : "Импортировать файл";
            StorageLocationsHeading.Text = en ? "App folders" : "Папки приложения";
            StorageLocationsDesc.Text = en ? "Open soundy data or the settings file location in windows explorer." : "Откройте локальные данные или файл настроек в проводнике windows.";
            StorageOpenDataButtonText.Text = en ? "Soundy data folder" : "Папка данных soundy";
            StorageOpenConfigButtonText.Text = en ? "Settings folder" : "Папка настроек";
        }

        private void LangCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during initialization so that setting the combo from saved settings does not
            // call SetLanguage again.
            if (_isInitializing) return;
            // Index 0 maps to "RU" and every other index maps to "EN", including -1 when nothing
            // is selected.
            var lang = LangCombo.SelectedIndex == 0 ? "RU" : "EN";
            MainViewModel.Instance.SetLanguage(lang);
        }

        private void LyricsAnimCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads the style from the selected item's Tag, so items without a LyricsAnimStyle tag
            // are ignored.
            if (LyricsAnimCombo.SelectedItem is ComboBoxItem it && it.Tag is SoundyNative.Controls.LyricsAnimStyle style)
            {
                // Calls SetStyle only when the style differs from LyricsPresenter.CurrentStyle, so
                // selecting the current style again does nothing.
                if (style != SoundyNative.Controls.LyricsPresenter.CurrentStyle)
                    SoundyNative.Controls.LyricsPresenter.SetStyle(style);
            }
        }

        private void VisualizerCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during initialization so the saved mode is not sent back to the view model
            // while the combo is being filled.
            if (_isInitializing) return;
            // 0 = Audio-reactive, 1 = Random, 2 = Off
            var mode = VisualizerCombo.SelectedIndex switch
            {
                1 => "Random",
                2 => "Off",
                _ => "AudioReactive",
            };
            MainViewModel.Instance.SetVisualizerMode(mode);
        }

        /// <summary>
        /// Maps the combo index to seconds: 0 gives 60, 1 gives 120, 2 gives 300. Index 3, or any
        /// other index including -1, stores 999999.
        /// </summary>
        private void IdleTimeoutCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            int seconds = IdleTimeoutCombo.SelectedIndex switch
            {
                0 => 60,
                1 => 120,
                2 => 300,
                _ => 999999,
            };
            SettingsService.Settings.IdleTimeoutSeconds = seconds;
            MarkDirty();
        }

        /// <summary>
        /// Shared handler for the toggle switches. It copies every switch into the settings, not
        /// just the one that changed, so one toggle rewrites the whole set from the current UI
        /// state.
        /// </summary>
        private void SettingChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            var s = SettingsService.Settings;
            s.Autoplay          = AutoplaySwitch.IsOn;
            s.NormalizeVolume   = NormalizeSwitch.IsOn;
            s.ShowTips          = ShowTipsSwitch.IsOn;
            s.AnimationsEnabled = AnimationsSwitch.IsOn;
            s.CompactMode       = CompactSwitch.IsOn;
            s.ListeningHistoryEnabled = ListeningHistorySwitch.IsOn;
            s.NotificationsEnabled = NotificationsSwitch.IsOn;
            // Checked for null so the handler can run even when ThemeCombo has not been created
            // yet. In that case the theme step is skipped.
            if (ThemeCombo != null)
            {
                // Indexes 0, 2, 3 and 4 map to named themes. Index 1 and any other index,
                // including -1, fall through to "Dark".
                string theme = ThemeCombo.SelectedIndex switch
                {
                    0 => "OLED",
                    2 => "Light",
                    3 => "System", 
                    4 => "Pink",
                    _ => "Dark"
                };
                ThemeService.SetTheme(theme);
            }
            // Passes the new tips value to the view model right away. The other switches only
            // update the settings object here.
            MainViewModel.Instance.SetShowTips(s.ShowTips);
            MarkDirty();
        }

        private void WaveLanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also returns when nothing is selected (index -1), so clearing the combo leaves the
            // current filter unchanged.
            if (_isInitializing || WaveLanguageCombo.SelectedIndex < 0) return;
            // Sets the filter straight on WaveService; this handler does not call MarkDirty. Index
            // 0 keeps Russian only, 1 excludes Russian, and any other index allows any language.
            WaveService.LanguageFilter = WaveLanguageCombo.SelectedIndex switch
            {
                0 => WaveService.WaveLanguageFilter.RussianOnly,
                1 => WaveService.WaveLanguageFilter.NonRussianOnly,
                _ => WaveService.WaveLanguageFilter.Any
            };
        }

        /// <summary>
        /// Copies the Discord presence switch into the settings and marks them changed.
        /// </summary>
        private void DiscordPresence_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            SettingsService.Settings.DiscordRpcEnabled = DiscordPresenceSwitch.IsOn;
            MarkDirty();
        }

        /// <summary>
        /// Builds the command stored for launch at sign-in from the running process path.
        /// </summary>
        private static string GetStartupCommand()
        {
            // Environment.ProcessPath can be null. A null or blank path throws, and
            // LaunchAtStartup_Toggled turns that into its failure branch.
            string? executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath))
                throw new InvalidOperationException("Не удалось определить путь к приложению.");

            // Wraps the path in quotes so a path containing spaces is read as one executable path.
            // For example, C:\Program Files\Soundy\Soundy.exe is stored with quotes around it.
            return $"\"{executablePath}\"";
        }

        /// <summary>
        /// Reports whether the current-user key named by StartupRunKeyPath holds a non-blank string
        /// under StartupValueName. A missing key, missing value, non-string value or any exception
        /// counts as not registered.
        /// </summary>
        private static bool IsRegisteredForStartup()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(StartupRunKeyPath, writable: false);
                return key?.GetValue(StartupValueName) is string value && !string.IsNullOrWhiteSpace(value);
            }
            catch
            {
                return false;
            }
        }

        private void LaunchAtStartup_Toggled(object sender, RoutedEventArgs e)
        {
            // _isUpdatingLaunchSwitch is set while the failure branch flips the switch back. That
            // programmatic flip raises Toggled again, and this check stops it from touching the
            // registry a second time.
            if (_isInitializing || _isUpdatingLaunchSwitch) return;

            bool enable = LaunchAtStartupSwitch.IsOn;

            try
            {
                // CreateSubKey opens the key or creates it if missing. A null result is turned
                // into an exception so it reaches the catch below.
                using var key = Registry.CurrentUser.CreateSubKey(StartupRunKeyPath, writable: true)
                    ?? throw new InvalidOperationException("Не удалось открыть параметры запуска Windows.");

                // Turning on writes the quoted command as a string value. Turning off deletes the
                // value and ignores it being absent, so turning off twice does not fail.
                if (enable)
                    key.SetValue(StartupValueName, GetStartupCommand(), RegistryValueKind.String);
                else
                    key.DeleteValue(StartupValueName, throwOnMissingValue: false);

                bool english = LocalizationService.CurrentLanguage == "EN";
                LaunchAtStartupStatus.Text = enable
                    ? (english ? "Soundy will open when you sign in to windows" : "Soundy откроется при входе в windows")
                    : (english ? "Soundy will start when you open it" : "Soundy будет запускаться только вручную");
            }
            catch
            {
                // On any failure the switch is reset to its previous state, with the re-entry
                // guard set around the assignment. The status text then reports that the change
                // did not take effect.
                _isUpdatingLaunchSwitch = true;
                LaunchAtStartupSwitch.IsOn = !enable;
                _isUpdatingLaunchSwitch = false;
                bool english = LocalizationService.CurrentLanguage == "EN";
                LaunchAtStartupStatus.Text = english ? "Windows startup setting could not be changed" : "Не удалось изменить параметр запуска windows";
            }
        }

        /// <summary>
        /// The label updates even during initialization so it shows the loaded value. The setting
        /// is only written afterwards.
        /// </summary>
        private void CrossfadeSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (CrossfadeSecText != null)
                CrossfadeSecText.Text = FormatCrossfade((int)e.NewValue);
            if (!_isInitializing)
            {
                // The cast truncates toward zero, so a slider value of 3.7 is stored and shown as
                // 3.
                SettingsService.Settings.CrossfadeSeconds = (int)e.NewValue;
                MarkDirty();
            }
        }

        /// <summary>
        /// Formats whole seconds with a language-specific suffix. For example, 5 becomes "5s" when
        /// the language is "EN" and uses the Cyrillic suffix otherwise.
        /// </summary>
        private static string FormatCrossfade(int seconds)
            => LocalizationService.CurrentLanguage == "EN" ? $"{seconds}s" : $"{seconds}с";

        private void Quality_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;

            // Lossless and High are checked in that order. If neither radio is checked, the
            // quality falls back to "Normal (160k)".
            if (RadioLossless.IsChecked == true)
                SettingsService.Settings.AudioQuality = "Lossless";
            else if (RadioHigh.IsChecked == true)
                SettingsService.Settings.AudioQuality = "High (320k)";
            else
                SettingsService.Settings.AudioQuality = "Normal (160k)";

            MarkDirty();
        }

        /// <summary>
        /// Fills the three profile areas (main card, home and desktop) from AuthService.Current. It
        /// is called again through the dispatcher after sign-in.
        /// </summary>
        private void UpdateAccountCard()
        {
            var account = AuthService.Current;
            // Clears the badge host before either branch, so repeated calls do not stack badge
            // rows and guests show no badges.
            AccountBadgesHost.Children.Clear();
            if (account != null)
            {
                // Uses the email when the display name is blank. The initials below take the first
                // character of that shown name, upper-cased with the invariant culture.
                TxtAccountName.Text = string.IsNullOrWhiteSpace(account.DisplayName) ? account.Email : account.DisplayName;
                TxtAccountInitial.Text = TxtAccountName.Text[..1].ToUpperInvariant();
                TxtAccountSub.Text     = account.Email;
                TxtAccountButton.Text  = "Профиль";
                SettingsHomeProfileName.Text = TxtAccountName.Text;
                SettingsHomeProfileInitial.Text = SettingsHomeProfileName.Text[..1].ToUpperInvariant();
                SettingsHomeProfileDescription.Text = account.Email;
                SettingsDesktopProfileName.Text = TxtAccountName.Text;
                SettingsDesktopProfileInitial.Text = SettingsDesktopProfileName.Text[..1].ToUpperInvariant();
                SettingsDesktopProfileDescription.Text = account.Email;
                BtnChangePassword.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

                // Adds one badge row built from the account's badges, at size 18 with spacing 4.
                AccountBadgesHost.Children.Add(SoundyNative.Controls.Badges.Row(account.Badges, size: 18, spacing: 4));
            }
            else
            {
                // Guest state: the initials become "?" and the change-password button is collapsed
                // so it cannot be used while signed out.
                TxtAccountName.Text    = "Гость";
                TxtAccountInitial.Text = "?";
                TxtAccountSub.Text     = "Войдите, чтобы синхронизировать музыку с телефоном";
                TxtAccountButton.Text  = "Войти";
                SettingsHomeProfileName.Text = "Гость";
                SettingsHomeProfileInitial.Text = "?";
                SettingsHomeProfileDescription.Text = LocalizationService.CurrentLanguage == "EN" ? "Sign in and manage your account" : "Вход и управление аккаунтом";
                SettingsDesktopProfileName.Text = LocalizationService.CurrentLanguage == "EN" ? "Guest" : "Гость";
                SettingsDesktopProfileInitial.Text = "?";
                SettingsDesktopProfileDescription.Text = LocalizationService.CurrentLanguage == "EN" ? "Manage your soundy account" : "Управление аккаунтом soundy";
                BtnChangePassword.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds a two-field dialog in code. Primary tries the change, Secondary starts the
        /// forgot-password flow, and Close cancels.
        /// </summary>
        private async void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            // Returns when not signed in, because the dialog only makes sense for a signed-in
            // account.
            if (!AuthService.IsSignedIn) return;
            var cur = new PasswordBox { PlaceholderText = "Текущий пароль", PasswordRevealMode = PasswordRevealMode.Peek };
            var nw  = new PasswordBox { PlaceholderText = (LocalizationService.CurrentLanguage == "EN" ? "New password (min 8 characters)" : "Новый пароль (мин. 8 символов)"), PasswordRevealMode = PasswordRevealMode.Peek };
            var panel = new StackPanel { Spacing = 8, Children = { cur, nw } };
            var dlg = new ContentDialog
            {
                Title = (LocalizationService.CurrentLanguage == "EN" ? "Change password" : "Сменить пароль"),
                Content = panel,
                PrimaryButtonText       = (LocalizationService.CurrentLanguage == "EN" ? "Change" : "Сменить"),
                SecondaryButtonText     = (LocalizationService.CurrentLanguage == "EN" ? "Forgot password?" : "Забыли пароль?"),
                CloseButtonText         = (LocalizationService.CurrentLanguage == "EN" ? "Cancel" : "Отмена"),
                DefaultButton           = ContentDialogButton.Primary,
                XamlRoot                = XamlRoot,
            };
            // Shown with ShowRegisteredAsync, the same call used for every dialog on this page.
            var res = await dlg.ShowRegisteredAsync();
            // The forgot-password choice skips the password fields entirely and returns after
            // ForgotPasswordAsync.
            if (res == ContentDialogResult.Secondary)
            {
                await AuthService.ForgotPasswordAsync();
                return;
            }
            if (res != ContentDialogResult.Primary) return;
            // ChangePasswordAsync returns a success flag and an error message. Only a failure gets
            // feedback here, a second dialog showing err; success shows nothing.
            var (changed, err) = await AuthService.ChangePasswordAsync(cur.Password, nw.Password);
            if (!changed)
            {
                var fail = new ContentDialog
                {
                    Title = LocalizationService.CurrentLanguage == "EN" ? "Password was not changed" : "Не удалось сменить пароль",
                    Content = err,
                    CloseButtonText = LocalizationService.OkText,
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot,
                };
                await fail.ShowRegisteredAsync();
            }
        }

        /// <summary>
        /// Signed-in users go to the Profile page. Guests get a new AuthWindow instead.
        /// </summary>
        private void OpenProfile_Click(object sender, RoutedEventArgs e)
        {
            if (AuthService.IsSignedIn)
            {
                MainViewModel.Instance.RequestNavigation("Profile");
                return;
            }
            var w = new AuthWindow();
            // After authentication, UpdateAccountCard is queued on this page's DispatcherQueue so
            // the card is updated on the page's UI thread.
            w.Authenticated += (_, _) => DispatcherQueue.TryEnqueue(UpdateAccountCard);
            w.Activate();
        }

        /// <summary>
        /// Asks the view model to navigate to the Library page.
        /// </summary>
        private void OpenLibrary_Click(object sender, RoutedEventArgs e)
            => MainViewModel.Instance.RequestNavigation("Library");

        /// <summary>
        /// Opens the download target through the shell. Any exception is swallowed, so a failed
        /// launch does nothing visible.
        /// </summary>
        private void DownloadAndroid_Click(object sender, RoutedEventArgs e)
        {
            // Direct APK link
            try { Process.Start(new ProcessStartInfo("https://downloads.example/Soundy.apk")
            { UseShellExecute = true }); } catch { }
        }

        // ---------------- Проверка обновлений ----------------

        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // Disables the button while the check runs. Every exit path below turns it back on.
            TxtUpdateStatus.Text       = "Проверяем...";
            BtnCheckUpdates.IsEnabled  = false;

            try
            {
                // A null result is treated as a failed check, and the status asks the user to
                // check the internet connection.
                var api = await UpdateService.CheckAsync();
                if (api is null)
                {
                    TxtUpdateStatus.Text = "Не удалось проверить обновления. Проверьте интернет-соединение.";
                    BtnCheckUpdates.IsEnabled = true;
                    return;
                }

                // Only a newer version goes on to SoundyUpdater.Check(). Otherwise the status
                // shows UpdateService.CurrentVersion and the method returns.
                if (api.IsNewer)
                {
                    TxtUpdateStatus.Text = $"Доступна версия {api.Version}. Запускаем обновление...";
                }
                else
                {
                    TxtUpdateStatus.Text = $"Версия {UpdateService.CurrentVersion} — обновлений нет ✓";
                    BtnCheckUpdates.IsEnabled = true;
                    return;
                }

                SoundyUpdater.Check();
                BtnCheckUpdates.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any exception is shown with its message in the status text, and the button is
                // re-enabled.
                TxtUpdateStatus.Text = $"Ошибка: {ex.Message}";
                BtnCheckUpdates.IsEnabled = true;
            }
        }

        // ---------------- Лицензии библиотек ----------------

        private async void ShowLicenses_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The licenses folder is placed under DownloadService.DownloadDir.
                var licPath = Path.Combine(DownloadService.DownloadDir, "Licenses");

                // A short-lived client with a 30-second timeout that sends SoundyUpdater.UserAgent
                // as its User-Agent header.
                using var http = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(30),
                    DefaultRequestHeaders = { { "User-Agent", SoundyUpdater.UserAgent } },
                };
                var resp = await http.GetAsync(SoundyUpdater.LicensesUrl);
                await using var zipStream = await resp.Content.ReadAsStreamAsync();
                // The response body is read as a zip archive and extracted into the folder.
                // Existing files are overwritten, so repeated clicks refresh the same folder.
                using var zipArchive   = new ZipArchive(zipStream);
                Directory.CreateDirectory(licPath);
                zipArchive.ExtractToDirectory(licPath, overwriteFiles: true);

                // Opens the extracted folder through the shell. If that fails, it is ignored
                // without a message.
                try { Process.Start(new ProcessStartInfo(licPath) { UseShellExecute = true }); }
                catch { }
            }
            catch (Exception ex)
            {
                // Errors from the download, zip reading or extraction end up here and are shown in
                // a dialog with the exception message.
                var dlg = new ContentDialog
                {
                    Title    = "Лицензии",
                    Content  = $"Не удалось загрузить лицензии: {ex.Message}",
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot,
                };
                await dlg.ShowRegisteredAsync();
            }
        }

        // ---------------- Прокси ----------------

        private void ProxyModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            // Maps the combo index to a mode: 1 Zapret, 2 Custom, 3 Direct. Index 0 and any other
            // index give "BuiltIn".
            var mode = ProxyModeCombo.SelectedIndex switch
            {
                1 => "Zapret",
                2 => "Custom",
                3 => "Direct",
                _ => "BuiltIn"
            };
            SettingsService.Settings.ProxyMode = mode;
            MarkDirty();
            // Only the panel for the chosen mode is visible. The custom proxy fields show for
            // Custom and the Zapret panel for Zapret.
            CustomProxyPanel.Visibility = mode == "Custom" ? Visibility.Visible : Visibility.Collapsed;
            ZapretPanel.Visibility = mode == "Zapret" ? Visibility.Visible : Visibility.Collapsed;
            // NetworkService is notified after the new mode is stored in the settings. For
            // BuiltIn, the status text then shows NetworkService.RouteDescription.
            NetworkService.NotifyProxySettingsChanged();
            TxtConnectionStatus.Text = mode switch
            {
                "Zapret" => "Zapret / DPI-bypass выбран",
                "Custom" => "Режим своего прокси включен",
                "Direct" => "Прямое подключение (прокси отключен)",
                _ => NetworkService.RouteDescription
            };
            // Resets the status colour to light grey, whatever colour it had before.
            TxtConnectionStatus.Foreground = new SolidColorBrush(Microsoft.UI.Colors.LightGray);
        }

        // ---------------- Скорость воспроизведения ----------------

        private void SpeedCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            // Index 0 to 4 map to 0.5x, 0.75x, 1x, 1.25x and 1.5x. Index 5 or any other index
            // gives 2x.
            double speed = SpeedCombo.SelectedIndex switch
            {
                0 => 0.50,
                1 => 0.75,
                2 => 1.00,
                3 => 1.25,
                4 => 1.50,
                _ => 2.00
            };
            // The speed is sent straight to the audio service and not written to SettingsService
            // here. The null-conditional calls make this a no-op when the view model or its audio
            // service is missing.
            MainViewModel.Instance?.AudioService?.SetPlaybackSpeed(speed);
        }

        // ---------------- Прямое аудио ----------------

        private void DirectAudioMode_Toggled(object sender, RoutedEventArgs e)
        {
            // Saves the direct audio flag and passes it to the audio service.
            if (_isInitializing) return;
            bool on = DirectAudioModeSwitch.IsOn;
            SettingsService.Settings.DirectAudioMode = on;
            // The speed combo is disabled while direct audio is on, and enabled again when it is
            // off.
            SpeedCombo.IsEnabled = !on;
            MainViewModel.Instance?.AudioService?.SetDirectAudioMode(on);
            MarkDirty();
        }

        // ---------------- Equalizer ----------------

        private void BuildEqualizerUi()
        {
            // Preset combo
            EqPresetCombo.Items.Clear();
            // Each preset is added with its localized text as Content and its service name as Tag.
            // SelectPresetInCombo and EqPreset_SelectionChanged match on that Tag.
            foreach (var p in EqualizerService.PresetOrder)
                EqPresetCombo.Items.Add(new ComboBoxItem { Content = LocalizePreset(p), Tag = p });
            // The extra "Custom" entry lets a manual band edit be shown as the current preset.
            EqPresetCombo.Items.Add(new ComboBoxItem { Content = "Пользовательский", Tag = "Custom" });
            SelectPresetInCombo(EqualizerService.PresetName);

            // Band sliders
            EqBandsPanel.Children.Clear();
            // The two lists are cleared together and refilled in band order, so index i in each
            // list refers to band i.
            _eqSliders.Clear();
            _eqValueLabels.Clear();

            // Builds ten fixed columns. ManualGains and BandLabels are read at indexes 0 to 9 for
            // these bands.
            for (int i = 0; i < 10; i++)
            {
                var col = new StackPanel
                {
                    Spacing = 4,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Width = 40
                };

                var valueLabel = new TextBlock
                {
                    Text = FormatDb(EqualizerService.ManualGains[i]),
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 200, 200, 205)),
                    FontSize = 10,
                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // Each band runs from -12 to +12 in 0.5 steps. Tag holds the band index that
                // EqBand_ValueChanged reads back. Value is set before ValueChanged is attached, so
                // building the slider does not raise the handler.
                var slider = new Slider
                {
                    Orientation = Orientation.Vertical,
                    Minimum = -12,
                    Maximum = 12,
                    Value = EqualizerService.ManualGains[i],
                    StepFrequency = 0.5,
                    Height = 150,
                    IsThumbToolTipEnabled = false,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Tag = i
                };
                slider.ValueChanged += EqBand_ValueChanged;

                var freqLabel = new TextBlock
                {
                    Text = EqualizerService.BandLabels[i],
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 136, 136, 136)),
                    FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                col.Children.Add(valueLabel);
                col.Children.Add(slider);
                col.Children.Add(freqLabel);

                EqBandsPanel.Children.Add(col);
                _eqSliders.Add(slider);
                _eqValueLabels.Add(valueLabel);
            }

            // Applies the current enabled state to the new sliders and the preset combo.
            UpdateEqEnabledVisual();
        }

        private void AutoEq_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;

            // Sets the AutoEQ state on the equalizer first. Turning it on then starts device
            // matching without awaiting it; turning it off sets a status message.
            EqualizerService.SetAutoEqEnabled(AutoEqSwitch.IsOn);
            if (AutoEqSwitch.IsOn)
                _ = AutoEqService.MatchCurrentOutputDeviceAsync();
            else
                AutoEqService.SetDeviceStatus("Автоподбор AutoEQ выключен");
        }

        /// <summary>
        /// Three format sections give positive, negative and zero output. For example, 3 gives
        /// "+3", 2.5 gives "+2.5", -1.5 gives "-1.5" and 0 gives "0".
        /// </summary>
        private static string FormatDb(double v) => $"{v:+0.#;-0.#;0}";

        /// <summary>
        /// Gives the display text for a preset name. Names not in the list are shown unchanged.
        /// </summary>
        private static string LocalizePreset(string name) => name switch
        {
            "Flat" => "Плоский (Flat)",
            "Bass Boost" => "Бас (Bass Boost)",
            "Bass & Treble" => "Бас + Высокие",
            "Vocal Boost" => "Вокал",
            "Rock" => "Рок",
            "Pop" => "Поп",
            "Electronic" => "Электроника",
            "Hip-Hop" => "Хип-хоп",
            "Jazz" => "Джаз",
            "Classical" => "Классика",
            "Loudness" => "Громкость (Loudness)",
            _ => name
        };

        /// <summary>
        /// Finds the item whose string Tag equals presetName exactly. If none matches, it selects
        /// index 0, which is the first entry from PresetOrder.
        /// </summary>
        private void SelectPresetInCombo(string presetName)
        {
            for (int i = 0; i < EqPresetCombo.Items.Count; i++)
            {
                if (EqPresetCombo.Items[i] is ComboBoxItem item
                    && (item.Tag as string) == presetName)
                {
                    EqPresetCombo.SelectedIndex = i;
                    return;
                }
            }
            // Fallback (preset not found) - default to first preset
            EqPresetCombo.SelectedIndex = 0;
        }

        private void EqEnable_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            // Sets Enabled on the equalizer service, then refreshes the dimmed or active look.
            EqualizerService.Enabled = EqEnableSwitch.IsOn;
            UpdateEqEnabledVisual();
        }

        /// <summary>
        /// Dims the panel to 40% opacity and disables the sliders, preamp and preset combo when the
        /// equalizer switch is off. The null checks let this run before every control exists.
        /// </summary>
        private void UpdateEqEnabledVisual()
        {
            if (EqPanel != null)
                EqPanel.Opacity = EqEnableSwitch.IsOn ? 1.0 : 0.4;

            foreach (var s in _eqSliders)
                s.IsEnabled = EqEnableSwitch.IsOn;
            if (EqPreampSlider != null)
                EqPreampSlider.IsEnabled = EqEnableSwitch.IsOn;
            if (EqPresetCombo != null)
                EqPresetCombo.IsEnabled = EqEnableSwitch.IsOn;
        }

        private void EqPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;

            var item = EqPresetCombo.SelectedItem as ComboBoxItem;
            if (item is null) return;

            // An item whose Tag is not a string is treated as "Flat".
            var preset = item.Tag as string ?? "Flat";
            // Choosing "Custom" changes nothing. That includes the automatic switch to "Custom"
            // after a band edit, so the manual gains are not overwritten.
            if (preset == "Custom")
                return;

            EqualizerService.ApplyPreset(preset);

            // While the sliders take the preset's gains, _suppressBandEvents makes
            // EqBand_ValueChanged only refresh labels. Without it, each slider would call SetBand
            // and switch the combo back to "Custom".
            _suppressBandEvents = true;
            for (int i = 0; i < _eqSliders.Count; i++)
            {
                _eqSliders[i].Value = EqualizerService.ManualGains[i];
                _eqValueLabels[i].Text = FormatDb(EqualizerService.ManualGains[i]);
            }
            _suppressBandEvents = false;
        }

        private void EqBand_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            var slider = sender as Slider;
            // Ignores senders that are not a slider tagged with an int band index.
            if (slider?.Tag is not int band) return;

            // UI label always updates (independent of suppress state)
            if (band >= 0 && band < _eqValueLabels.Count)
            {
                // The label is refreshed before the suppression check, and only if the index is
                // inside the labels list.
                _eqValueLabels[band].Text = FormatDb(e.NewValue);
            }

            // Below this point run only real user edits, not initialization or preset loading.
            if (_isInitializing || _suppressBandEvents) return;

            // Writes the one band to the equalizer, then shows "Custom" in the preset combo. That
            // selection raises EqPreset_SelectionChanged, which returns at its "Custom" check, so
            // the manual gains are kept.
            EqualizerService.SetBand(band, e.NewValue);

            // Switch preset combo to 'Custom' label without triggering SelectionChanged recursion
            SelectPresetInCombo("Custom");
        }

        /// <summary>
        /// Always updates the preamp label, but only writes ManualPreamp outside initialization.
        /// </summary>
        private void EqPreamp_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (EqPreampText != null)
            {
                // Uses one decimal place and an explicit sign. For example, 1.5 gives "+1.5 dB",
                // -3 gives "-3.0 dB" and 0 gives "0.0 dB".
                EqPreampText.Text = $"{e.NewValue:+0.0;-0.0;0.0} dB";
            }

            if (_isInitializing) return;
            EqualizerService.ManualPreamp = e.NewValue;
        }
    }
}
