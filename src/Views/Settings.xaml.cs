/*
 * Settings-page actions: backing up and restoring app settings as a JSON file, importing a
 * SoundCloud account's likes and playlists, filling the audio output device list, opening the
 * Telegram channel link, showing open-source licenses, and connecting or disconnecting VK Music.
 * Most actions read LocalizationService.CurrentLanguage at call time and pick English text only
 * when it equals "EN"; otherwise they use Russian. Backup and restore report their outcome through
 * StorageActionStatus. The device loader and the SoundCloud import set page flags
 * (_isLoadingOutputDevices, _scBusy) for the length of their work and clear them in finally
 * blocks. SpotlightItem is a separate data holder for one search result.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Pickers;
using Windows.Storage.FileProperties;
using Windows.System;
using SoundyNative.Services;
using SoundyNative.Models;
using WinRT.Interop;
using Windows.Media;
using Windows.Graphics.Imaging;
using Windows.Media.Playback;

namespace SoundyNative.Views

{
    public sealed partial class SettingsPage : Page
    {
        // ── Export/import dialog flow ─────────────────────────────────────────

        private async void ExportSettings()
        {
            try
            {
                // Read once here and used for the picker label and the success text; the catch
                // block reads the language again because this local only exists inside the try.
                bool en = LocalizationService.CurrentLanguage == "EN";
                var picker = new FileSavePicker
                {
                    SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                    SuggestedFileName = "Soundy-settings"
                };
                // Desktop WinUI pickers must be bound to the app window handle before they are
                // shown, or showing them fails.
                InitializeWithWindow.Initialize(picker, App.WindowHandle);
                picker.FileTypeChoices.Add(en ? "JSON settings" : "Настройки JSON", new List<string> { ".json" });
                var file = await picker.PickSaveFileAsync();
                // The picker returns null when the user cancels, so the status text is left
                // unchanged.
                if (file == null) return;
                // Serializes the live SettingsService.Settings object as it is now, indented so
                // the backup can be read by eye.
                var json = JsonSerializer.Serialize(
                    SettingsService.Settings, new JsonSerializerOptions { WriteIndented = true });
                await FileIO.WriteTextAsync(file, json);
                StorageActionStatus.Text = en
                    ? $"Backup exported: {file.Name}"
                    : $"Резервная копия сохранена: {file.Name}";
            }
            catch (Exception ex)
            {
                StorageActionStatus.Text = (LocalizationService.CurrentLanguage == "EN"
                    ? "Export failed: "
                    : "Не удалось экспортировать: ") + ex.Message;
            }
        }

        /// <summary>
        /// Sets _scBusy and disables the account button for the whole import. The finally block
        /// re-enables the button and clears the flag even if ImportAsync throws, then calls
        /// RefreshScAccountAsync after the flag is cleared.
        /// </summary>
        private async System.Threading.Tasks.Task ImportScAccountAsync()
        {
            _scBusy = true;
            BtnScAccount.IsEnabled = false;
            TxtScAccountBtn.Text = "Импорт…";
            TxtScAccountDesc.Text = "Забираем лайки и плейлисты из soundcloud";
            try
            {
                // A non-null error means failure and is shown in place of the description;
                // otherwise the counts go into a toast.
                var (likes, playlists, error) = await SoundCloudAccount.ImportAsync();
                if (error != null)
                {
                    TxtScAccountDesc.Text = error;
                }
                else
                {
                    MainWindow.Instance?.ShowNotificationToast("SoundCloud подключён", $"В Медиатеке: {likes} лайков и {playlists} плейлистов");
                    // Asks the main window to refresh its user playlists after the import.
                    MainWindow.Current?.UpdateUserPlaylists();
                }
            }
            finally
            {
                _scBusy = false;
                BtnScAccount.IsEnabled = true;
                await RefreshScAccountAsync();
            }
        }

        private async void ImportSettings()
        {
            bool en = LocalizationService.CurrentLanguage == "EN";
            try
            {
                var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
                InitializeWithWindow.Initialize(picker, App.WindowHandle);
                picker.FileTypeFilter.Add(".json");
                var file = await picker.PickSingleFileAsync();
                if (file == null) return;
                // Checks the size on disk before reading anything: 2 * 1024 * 1024 is 2,097,152
                // bytes. A larger file throws, and the catch below shows the message.
                var info = new System.IO.FileInfo(file.Path);
                if (info.Length > 2 * 1024 * 1024)
                    throw new InvalidOperationException(en ? "The backup file is too large." : "Файл резервной копии слишком большой.");
                // Malformed JSON makes Deserialize throw a JsonException, which is shown through
                // the catch. The JSON literal null gives a null result, which is rejected on the
                // next line.
                var value = JsonSerializer.Deserialize<AppSettings>(await FileIO.ReadTextAsync(file));
                if (value == null) throw new InvalidOperationException(en ? "This is not a Soundy settings backup." : "Это не резервная копия настроек Soundy.");
                // Normalizing runs before applying, so the page only receives the corrected
                // values. The status text then asks the user to save, so keeping the import
                // depends on that later save.
                NormalizeImportedSettings(value);
                ApplyImportedSettings(value);
                StorageActionStatus.Text = en
                    ? "Settings imported. review the preview, then use save changes at the bottom to keep them."
                    : "Настройки импортированы. проверьте результат и нажмите «сохранить изменения» внизу.";
            }
            catch (Exception ex)
            {
                StorageActionStatus.Text = (en
                    ? "Import failed: "
                    : "Не удалось импортировать: ") + ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds the device list from scratch each time it is called. _isLoadingOutputDevices
        /// stays true while items and SelectedIndex change, and finally clears it even when
        /// enumeration fails.
        /// </summary>
        private async System.Threading.Tasks.Task LoadOutputDevicesAsync()
        {
            if (OutputDeviceCombo is null) return;
            _isLoadingOutputDevices = true;
            try
            {
                OutputDeviceCombo.Items.Clear();
                // Index 0 is always the "Windows default" entry and has no Tag, so device entries
                // start at index 1.
                OutputDeviceCombo.Items.Add(new ComboBoxItem { Content = LocalizationService.CurrentLanguage == "EN" ? "Windows default" : "По умолчанию Windows" });
                var devices = await AudioDeviceService.GetOutputDevicesAsync();
                foreach (var device in devices) OutputDeviceCombo.Items.Add(new ComboBoxItem { Content = device.Name, Tag = device });

                // Select the saved device, else the system default (index 0).
                int selected = 0;
                var wanted = SettingsService.Settings.OutputDeviceId;
                if (!string.IsNullOrWhiteSpace(wanted))
                {
                    // Starts at 1 to skip the default entry and matches on DeviceInformation.Id.
                    // For example, if the saved id belongs to the second device, that device sits
                    // at item index 2, so selected becomes 2. An id that is no longer present
                    // leaves selected at 0.
                    for (int i = 1; i < OutputDeviceCombo.Items.Count; i++)
                        if ((OutputDeviceCombo.Items[i] as ComboBoxItem)?.Tag is Windows.Devices.Enumeration.DeviceInformation d && d.Id == wanted)
                        { selected = i; break; }
                }
                OutputDeviceCombo.SelectedIndex = selected;
                bool en = LocalizationService.CurrentLanguage == "EN";
                // Three outcomes: no devices found, the default entry selected, or a specific
                // device matched.
                OutputDeviceStatus.Text = devices.Count == 0
                    ? (en ? "No output devices were found; Soundy will follow Windows." : "Устройства вывода не найдены — Soundy будет следовать настройке Windows.")
                    : selected == 0
                        ? (en ? "Using the current Windows default output." : "Используется текущее устройство Windows по умолчанию.")
                        : (en ? "Soundy is routed to the selected device." : "Звук Soundy направлен на выбранное устройство.");
                // Set only after a full, successful load. If an exception occurs, the flag is not
                // set and the combo may hold only the default entry.
                _outputDevicesLoaded = true;
            }
            catch
            {
                OutputDeviceStatus.Text = LocalizationService.CurrentLanguage == "EN"
                    ? "Could not read output devices. refresh the list or use the windows default."
                    : "Не удалось получить список устройств. обновите список или выберите системное устройство.";
            }
            finally { _isLoadingOutputDevices = false; }
        }

        private async void TelegramChannel_Click(object sender, RoutedEventArgs e)
        {
            var url = SettingsService.Settings.TelegramChannelUrl;
            // An empty or non-absolute URL is ignored silently, with no toast.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
            // LaunchUriAsync returns false when no handler opened the URI. The toast then shows
            // the raw URL so the user can copy it.
            if (!await Windows.System.Launcher.LaunchUriAsync(uri))
                MainWindow.Instance?.ShowNotificationToast(LocalizationService.CurrentLanguage == "EN" ? "Could not open link" : "Не удалось открыть ссылку", url);
        }

        /// <summary>
        /// The dialog text is fixed Russian and does not follow the language setting.
        /// </summary>
        private async void OpenLicenses()
        {
            var dlg = new ContentDialog
            {
                Title   = "лицензии открытого по",
                Content = "Soundy использует следующие компоненты с открытым исходным кодом:\n"
                        + "• WinUI 3 и Windows App SDK (MIT)\n"
                        + "• CommunityToolkit.Mvvm (MIT)\n"
                        + "• Microsoft.Graphics.Win2D\n"
                        + "• SF Pro и Montserrat — см. условия лицензий шрифтов.",
                CloseButtonText = "закрыть",
                XamlRoot = this.XamlRoot
            };
            await dlg.ShowAsync();
        }

        /// <summary>
        /// Toggles the VK state. When not connected, it shows the sign-in dialog. When connected,
        /// it asks for confirmation before signing out.
        /// </summary>
        private async void OpenVkAuth()
        {
            bool en = LocalizationService.CurrentLanguage == "EN";
            if (!VkAuthService.IsConnected)
            {
                // UpdateVkStatus runs whether or not sign-in succeeded; the toast appears only
                // when the dialog reports success.
                bool ok = await VkAuthDialog.ShowAsync(XamlRoot);
                UpdateVkStatus();
                if (ok) MainWindow.Instance?.ShowNotificationToast(
                    en ? "VK Music connected" : "VK Музыка подключена",
                    en ? "Recommendations can now use your VK account." : "Теперь рекомендации могут учитывать ваш аккаунт VK.");
                return;
            }
            var confirm = new ContentDialog
            {
                Title = en ? "Disconnect VK Music?" : "Отключить VK Музыку?",
                Content = en ? "Soundy will remove the saved VK session from this Windows account." : "Soundy удалит сохранённую сессию VK из этой учётной записи Windows.",
                PrimaryButtonText = en ? "Disconnect" : "Отключить",
                CloseButtonText = en ? "Cancel" : "Отмена",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };
            // Close is the default button. Any result other than Primary, including dismissing the
            // dialog, cancels the sign-out.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            VkAuthService.SignOut();
            UpdateVkStatus();
        }
    }

    /// <summary>
    /// Holds one search result. Type marks its kind, the nullable model properties carry the
    /// underlying object, and the four display strings default to empty rather than null.
    /// </summary>
    public class SpotlightItem
    {
        public SpotlightResultType Type { get; set; }
        public Track? Track { get; set; }
        public Artist? Artist { get; set; }
        public Album? Album { get; set; }
        public Playlist? Playlist { get; set; }
        public PublicUser? User { get; set; }
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Detail { get; set; } = "";
        public string CoverUrl { get; set; } = "";
    }
}
