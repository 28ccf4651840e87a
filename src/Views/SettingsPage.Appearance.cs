/*
 * Handles the appearance, home-screen and effects controls of the settings page, and sets the
 * page's text for the current language. Each control handler first returns if `_isInitializing` is
 * set. Otherwise it turns the control's selected index or value into a settings value on
 * `SettingsService.Settings` and notifies `ThemeService` or `MainWindow`. It then calls
 * `MarkDirty`. Presets and custom styles reload the controls from settings with `_isInitializing`
 * raised, so the reload does not trigger these handlers again. The language methods choose English
 * only when `LocalizationService.CurrentLanguage` is exactly "EN" and use Russian otherwise, and
 * `UpdateLanguage` calls the other language methods in turn.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SoundyNative.Models;
using SoundyNative.Services;
using System.Linq;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace SoundyNative.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// These four buttons each pass a fixed preset name to ApplyPresetName, which does all the
    /// work.
    /// </summary>
    private void PresetStudio_Click(object sender, RoutedEventArgs e) => ApplyPresetName("Studio");
    private void PresetVibrant_Click(object sender, RoutedEventArgs e) => ApplyPresetName("Vibrant");
    private void PresetMono_Click(object sender, RoutedEventArgs e) => ApplyPresetName("Mono");
    private void PresetAmbient_Click(object sender, RoutedEventArgs e) => ApplyPresetName("Ambient");

    /// <summary>
    /// Applies the preset first and then rebuilds the controls from the changed settings. The
    /// window background and player mode are then pushed to MainWindow, because the control
    /// handlers are muted during the reload and will not do it.
    /// </summary>
    private void ApplyPresetName(string preset)
    {
        ThemeService.ApplyPreset(preset);
        // While LoadUiFromSettings sets each control, the flag makes the SelectionChanged and
        // ValueChanged handlers below return early. Without it, every control would write its
        // value back into settings and call MarkDirty during the reload.
        _isInitializing = true;
        LoadUiFromSettings();
        _isInitializing = false;
        // The highlight is set from the preset name and not from settings, so the clicked card is
        // marked even if other values match another preset.
        UpdatePresetCardsHighlight(preset);
        MainWindow.Instance?.ApplyBackgroundSettings();
        MainWindow.Instance?.ApplyPlayerViewMode(SettingsService.Settings.PlayerViewMode);
        MarkDirty();
    }

    /// <summary>
    /// Saves the current appearance and playback settings as a named custom style chosen by the
    /// user. The method returns without saving if the dialog is closed in any way other than the
    /// primary button, or if the trimmed name is empty.
    /// </summary>
    private async void CreateCustomStyle_Click(object sender, RoutedEventArgs e)
    {
        MyDialogs.PremiumContent pc = new("Создать стиль", "Придумайте название вашей темы") { MaxWidth = 400 };
        TextBox nameInput = new() { Name = "StylePresetName", PlaceholderText = "Название", Margin = new Thickness(0, 10, 0, 10) };
        pc.Add(nameInput);

        ContentDialog dlg = MyDialogs.CreatePremiumDialog(this.XamlRoot, pc, primaryText: "Создать");
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;

        // A null Text becomes an empty string, so a null value and a blank name both fail the
        // check below.
        string name = nameInput.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name)) return;

        var settings = SettingsService.Settings;
        // This is a snapshot of the current values. Later changes to settings do not alter the
        // saved style.
        var style = new AppStyleSettings
        {
            Name = name,
            IsCustom = true,
            AccentColor = settings.AccentColor,
            AccentIntensity = settings.AccentIntensity,
            Contrast = settings.Contrast,
            InterfaceDensity = settings.UiDensity,
            TextSize = settings.TextSize,
            BorderRadius = settings.BorderRadius,
            Animations = settings.AnimationsEnabled,
            UiSounds = settings.UiSounds,
            BackgroundType = settings.BackgroundType,
            BackgroundIntensity = settings.BackgroundIntensity,
            PlayerViewMode = settings.PlayerViewMode,
            HomeCoverSize = settings.HomeCoverSize,
            HomeColumns = settings.HomeColumns,
            HomeShowDescriptions = settings.HomeShowDescriptions,
            HomeShowDuration = settings.HomeShowDuration,
            Theme = settings.Theme,
            Language = settings.Language,
            Autoplay = settings.Autoplay,
            Crossfade = settings.CrossfadeSeconds > 0,
            VolumeNormalize = settings.NormalizeVolume,
            OutputDevice = settings.OutputDeviceId
        };

        // The style is added to the list and saved right away. The flag is then set so the style
        // list is rebuilt the next time it is refreshed, not here.
        settings.CustomStyles.Add(style);
        SettingsService.Save();
        _styleListNeedsRefresh = true;
        StyleStatus.Text = "Стиль сохранён";
    }

    /// <summary>
    /// A swatch button carries its color string in Tag. Clicks from a sender that is not a Button
    /// with a string Tag are ignored.
    /// </summary>
    private void AccentSwatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string color })
        {
            SettingsService.Settings.AccentColor = color;
            ThemeService.NotifyAppearanceChanged();
            UpdateAccentSwatches(color);
            MarkDirty();
        }
    }

    /// <summary>
    /// Marks the swatch whose Tag matches the value, ignoring case, with a thicker, brighter
    /// border. It then syncs the color picker and the custom swatch. The method does nothing if the
    /// swatch panel has not been created yet.
    /// </summary>
    private void UpdateAccentSwatches(string value)
    {
        if (AccentSwatchPanel is null) return;

        string normalized = value.Trim();
        bool isPresetColor = false;
        foreach (UIElement child in AccentSwatchPanel.Children)
        {
            // Children that are not buttons with a string Tag, such as the custom swatch if it has
            // no string tag, are skipped and keep their border.
            if (child is not Button button || button.Tag is not string tag) continue;
            bool selected = string.Equals(tag, normalized, StringComparison.OrdinalIgnoreCase);
            // The flag becomes true if any preset swatch matches. It stays true for the rest of
            // the loop, even though the remaining buttons are unselected.
            isPresetColor |= selected;
            button.BorderThickness = new Thickness(selected ? 2 : 1);
            button.BorderBrush = new SolidColorBrush(selected ? Windows.UI.Color.FromArgb(255, 238, 238, 242) : Windows.UI.Color.FromArgb(58, 255, 255, 255));
        }

        // If the value does not parse, the picker and custom swatch keep their previous look, but
        // the preset borders above are still updated.
        if (TryParseAccentColor(normalized, out var accent))
        {
            // Setting Color may raise ColorChanged. The flag makes AccentColorPicker_ColorChanged
            // return, so it does not write the value back to settings and call this method again.
            _isUpdatingAccentPicker = true;
            AccentColorPicker.Color = accent;
            _isUpdatingAccentPicker = false;
            // The custom swatch shows the accent only when no preset matched. When a preset
            // matched, it falls back to a dark fill with a grey border.
            AccentCustomSwatch.Background = new SolidColorBrush(isPresetColor ? Windows.UI.Color.FromArgb(255, 29, 29, 32) : accent);
            AccentCustomSwatch.BorderBrush = new SolidColorBrush(isPresetColor ? Windows.UI.Color.FromArgb(255, 85, 85, 92) : Windows.UI.Color.FromArgb(255, 238, 238, 242));
        }
    }

    /// <summary>
    /// Parses "#RRGGBB" or "#AARRGGBB" hex, with or without the leading '#'. Surrounding spaces are
    /// trimmed. For example, "#80112233" has 8 digits, so a=0x80=128, the offset is 2, and r=17,
    /// g=34, b=51.
    /// </summary>
    private static bool TryParseAccentColor(string value, out Windows.UI.Color color)
    {
        // If parsing fails, the out value is opaque white, but callers ignore it when the method
        // returns false.
        color = Windows.UI.Color.FromArgb(255, 255, 255, 255);
        string normalized = value.Trim().TrimStart('#');
        // Any other length, such as "#FFF" with 3 digits, is rejected before parsing.
        if (normalized.Length is not 6 and not 8) return false;
        try
        {
            byte a = normalized.Length == 8
                ? byte.Parse(normalized[..2], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)
                : (byte)255;
            int o = normalized.Length == 8 ? 2 : 0;
            byte r = byte.Parse(normalized.Substring(o, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            byte g = byte.Parse(normalized.Substring(o + 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            byte b = byte.Parse(normalized.Substring(o + 4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            color = Windows.UI.Color.FromArgb(a, r, g, b);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Formats the picked color as "#RRGGBB" in uppercase hex and drops the alpha channel. For
    /// example, R=255, G=90, B=0 gives "#FF5A00".
    /// </summary>
    private void AccentColorPicker_ColorChanged(ColorPicker sender, ColorChangedEventArgs e)
    {
        if (_isInitializing || _isUpdatingAccentPicker) return;
        string color = $"#{e.NewColor.R:X2}{e.NewColor.G:X2}{e.NewColor.B:X2}";
        SettingsService.Settings.AccentColor = color;
        ThemeService.NotifyAppearanceChanged();
        UpdateAccentSwatches(color);
        MarkDirty();
    }

    private void AccentIntensityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        var settings = SettingsService.Settings;
        // Index 1 and the unselected index -1 both fall through to "Standard".
        settings.AccentIntensity = AccentIntensityCombo.SelectedIndex switch { 0 => "Muted", 2 => "Saturated", _ => "Standard" };
        ThemeService.NotifyAppearanceChanged();
        MarkDirty();
    }

    private void ContrastCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        // Only index 1 gives "High". Every other index, including -1, gives "Standard".
        SettingsService.Settings.Contrast = ContrastCombo.SelectedIndex == 1 ? "High" : "Standard";
        ThemeService.NotifyAppearanceChanged();
        MarkDirty();
    }

    private void BorderRadiusCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        var settings = SettingsService.Settings;
        // Maps index to corner radius: 0→0, 1→8, 3→24. Index 2 and any other value give 16.
        settings.BorderRadius = BorderRadiusCombo.SelectedIndex switch { 0 => 0, 1 => 8, 3 => 24, _ => 16 };
        ThemeService.NotifyAppearanceChanged();
        MarkDirty();
    }

    private void InterfaceDensityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        var settings = SettingsService.Settings;
        // Index 0 gives "Compact" and index 2 gives "Spacious". Anything else gives "Standard".
        settings.UiDensity = InterfaceDensityCombo.SelectedIndex switch { 0 => "Compact", 2 => "Spacious", _ => "Standard" };
        ThemeService.NotifyAppearanceChanged();
        MarkDirty();
    }

    private void TextSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        var settings = SettingsService.Settings;
        // Index 0 gives "Small" and index 2 gives "Large". Anything else gives "Standard".
        settings.TextSize = TextSizeCombo.SelectedIndex switch { 0 => "Small", 2 => "Large", _ => "Standard" };
        ThemeService.NotifyAppearanceChanged();
        MarkDirty();
    }

    private void BgTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        // Maps index to background type: 1 "Solid", 2 "Ambient", 3 "None". Index 0 or an
        // unselected combo gives "Gradient".
        string bgType = BgTypeCombo.SelectedIndex switch { 1 => "Solid", 2 => "Ambient", 3 => "None", _ => "Gradient" };
        SettingsService.Settings.BackgroundType = bgType;
        // The custom background panel is hidden for every choice, not only for some types.
        if (CustomBgPanel != null) CustomBgPanel.Visibility = Visibility.Collapsed;
        MainWindow.Instance?.ApplyBackgroundSettings();
        MarkDirty();
    }

    /// <summary>
    /// The percentage label is updated even during initialization, so it matches the slider after
    /// LoadUiFromSettings. Settings are written only outside initialization.
    /// </summary>
    private void BgIntensitySlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The cast truncates, so a slider value of 42.7 is stored and shown as 42.
        int val = (int)e.NewValue;
        if (TxtBgIntensityVal != null) TxtBgIntensityVal.Text = $"{val}%";
        if (!_isInitializing) 
        { 
            SettingsService.Settings.BackgroundIntensity = val; 
            MainWindow.Instance?.ApplyBackgroundSettings(); 
            MarkDirty(); 
        }
    }

    private void PlayerViewModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        // Index 3 and any index outside 0–4 both give "Classic".
        string mode = PlayerViewModeCombo.SelectedIndex switch { 0 => "Minimal", 1 => "Compact", 2 => "Immersive", 3 => "Classic", 4 => "Focus", _ => "Classic" };
        SettingsService.Settings.PlayerViewMode = mode;
        MainWindow.Instance?.ApplyPlayerViewMode(mode);
        MarkDirty();
    }

    /// <summary>
    /// Shared handler for all home-card controls. Whichever control fired, it rereads every control
    /// and rewrites all of these settings. Controls that are still null are skipped and keep their
    /// stored values.
    /// </summary>
    private void HomeCardSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        var settings = SettingsService.Settings;
        if (HomeCardSizeCombo != null) settings.HomeCardSize = HomeCardSizeCombo.SelectedIndex switch { 0 => "Small", 2 => "Large", _ => "Medium" };
        // Maps index to column count: 0→2, 1→3, 3→5. Index 2 and any other value give 4.
        if (HomeColumnsCombo != null) settings.HomeColumns = HomeColumnsCombo.SelectedIndex switch { 0 => 2, 1 => 3, 3 => 5, _ => 4 };
        if (HomeCardRadiusCombo != null) settings.HomeCardCornerRadius = HomeCardRadiusCombo.SelectedIndex switch { 0 => 0, 1 => 8, 3 => 24, _ => 16 };
        if (HomeCoverAspectCombo != null)
            settings.HomeCoverSize = HomeCoverAspectCombo.SelectedIndex == 1 ? "Compact" : "Large";
        if (HomeGridDensityCombo != null) settings.HomeGridDensity = HomeGridDensityCombo.SelectedIndex switch { 0 => "Compact", 2 => "Spacious", _ => "Standard" };
        if (HomeShowDescSwitch != null) settings.HomeShowDescriptions = HomeShowDescSwitch.IsOn;
        if (HomeShowDurationSwitch != null) settings.HomeShowDuration = HomeShowDurationSwitch.IsOn;
        ThemeService.NotifyAppearanceChanged();
        MarkDirty();
    }

    /// <summary>
    /// Like the home-card handler, this rereads every effects control on each change, so one event
    /// updates all of the visual-effects settings.
    /// </summary>
    private void EffectsSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        var settings = SettingsService.Settings;
        // Index 0 gives "Off" and 1 gives "Reduced". Index 2 or any other value gives "Full", and
        // the blur combo below maps the same way to "Off", "Low" and "High".
        if (EffectsAnimCombo != null) settings.VisualEffectsAnimations = EffectsAnimCombo.SelectedIndex switch { 0 => "Off", 1 => "Reduced", _ => "Full" };
        if (EffectsBlurCombo != null) settings.VisualEffectsBlur = EffectsBlurCombo.SelectedIndex switch { 0 => "Off", 1 => "Low", _ => "High" };
        if (EffectsParallaxSwitch != null) settings.VisualEffectsCoverParallax = EffectsParallaxSwitch.IsOn;
        if (EffectsSmoothTransitionsSwitch != null) settings.VisualEffectsSmoothTransitions = EffectsSmoothTransitionsSwitch.IsOn;
        if (EffectsEqualizerSwitch != null) settings.VisualEffectsEqualizer = EffectsEqualizerSwitch.IsOn;
        if (EffectsAnimatedCoversSwitch != null) settings.VisualEffectsAnimatedCovers = EffectsAnimatedCoversSwitch.IsOn;
        ThemeService.NotifyAppearanceChanged();
        MarkDirty();
    }

    /// <summary>
    /// Relabels the whole settings page for the current language. It sets the section labels it
    /// owns and then calls each area's language method.
    /// </summary>
    private void UpdateLanguage()
    {
        TxtSecGeneral.Text = LocalizationService.Get("General");
        TxtSecPlayback.Text = LocalizationService.Get("Playback");
        TxtSecAudio.Text = LocalizationService.Get("AudioQuality");
        TxtSecNetwork.Text = LocalizationService.Get("NetworkProxy");
        TxtSecAbout.Text = LocalizationService.Get("About");

        TxtAutoplay.Text = LocalizationService.Get("Autoplay");
        TxtCrossfade.Text = LocalizationService.Get("Crossfade");
        // This description is chosen here by the "EN" check and is not looked up through
        // LocalizationService.Get like the labels around it.
        CrossfadeDescription.Text = LocalizationService.CurrentLanguage == "EN"
            ? "The next track starts early and blends with the current one. RAW exclusive output bypasses crossfade; 0 turns it off."
            : "Следующий трек начнёт играть заранее и смешается с текущим. В эксклюзивном RAW-режиме кроссфейд недоступен; 0 — выключено.";
        TxtNormalize.Text = LocalizationService.Get("VolumeNormalize");
        RadioLossless.Content = LocalizationService.Get("Lossless");
        RadioHigh.Content = LocalizationService.Get("HighQuality");
        RadioNormal.Content = LocalizationService.Get("NormalQuality");

        // Order matters for shared controls. UpdateAdditionalSettingsLanguage runs after
        // UpdateGeneralSettingsLanguage, so its wording for TxtGeneralStartupTitle ("Launch soundy
        // at sign-in") is the one that stays.
        UpdateGeneralSettingsLanguage();
        UpdateServicesSettingsLanguage();
        UpdateVkStatus();
        UpdateAccountSettingsLanguage();
        UpdateStorageSettingsLanguage();
        UpdateAdditionalSettingsLanguage();
        UpdateSettingsHomeLanguage();
        // Runs last, after all texts are set, and shows the category that was already open.
        ShowCategory(_currentCategory);
    }

    private void UpdateSettingsHomeLanguage()
    {
        bool english = LocalizationService.CurrentLanguage == "EN";
        SettingsHomeTitle.Text = english ? "Settings" : "Настройки";
        SettingsHomeSubtitle.Text = english ? "Everything for your music and soundy, in one place" : "Всё для музыки и soundy — в одном месте";
        SettingsHomeProfileHeader.Text = english ? "Profile" : "Профиль";
        SettingsHomeAppHeader.Text = english ? "App" : "Приложение";
        SettingsHomeAudioHeader.Text = english ? "Music & sound" : "Музыка и звук";
        SettingsHomeInterfaceHeader.Text = english ? "Interface" : "Интерфейс";
        SettingsHomeServicesHeader.Text = english ? "Services & connection" : "Сервисы и подключение";
        SettingsHomeDataHeader.Text = english ? "Data & privacy" : "Данные и приватность";

        SettingsHomeGeneralLabel.Text = english ? "General" : "Основные";
        SettingsHomePlaybackLabel.Text = english ? "Playback" : "Воспроизведение";
        SettingsHomeEqualizerLabel.Text = english ? "Equalizer" : "Эквалайзер";
        SettingsHomeWaveLabel.Text = english ? "My wave" : "Моя волна";
        SettingsHomeStorageLabel.Text = english ? "Data and backups" : "Данные и резервные копии";
        SettingsHomeAboutLabel.Text = english ? "Version and updates" : "Версия и обновления";
        SettingsHomeAppearanceLabel.Text = english ? "Appearance" : "Внешний вид";
        SettingsHomeScreenLabel.Text = english ? "Home screen" : "Главный экран";
        SettingsHomeDockLabel.Text = english ? "Player, window and dock" : "Плеер, окно и dock";
        SettingsHomeEffectsLabel.Text = english ? "Animations and effects" : "Анимации и эффекты";
        SettingsHomeShortcutsLabel.Text = english ? "Keyboard shortcuts" : "Сочетания клавиш";
        SettingsHomeServicesLabel.Text = english ? "Music services" : "Музыкальные сервисы";
        SettingsHomeNetworkLabel.Text = english ? "Network and proxy" : "Сеть и прокси";
        SettingsHomeOutputDeviceLabel.Text = english ? "Audio output" : "Устройство вывода";
        SettingsHomeNotificationsLabel.Text = english ? "Notifications" : "Уведомления";
        SettingsHomePrivacyLabel.Text = english ? "Privacy and history" : "Приватность и история";
        SettingsHomeIntegrationsLabel.Text = english ? "Integrations" : "Интеграции";
        SettingsHomeStartupLabel.Text = english ? "Windows startup" : "Запуск windows";

        // The profile description is set only when no user is signed in. When someone is signed
        // in, its text is left unchanged.
        if (AuthService.Current is null)
            SettingsHomeProfileDescription.Text = english ? "Sign in and manage your account" : "Вход и управление аккаунтом";
    }

    /// <summary>
    /// The column count is fixed at 1. After the first call with a positive width stores it, every
    /// later resize returns at the next check and the grid is not rebuilt.
    /// </summary>
    private void SettingsDashboardGrid_SizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        if (sender is not Grid grid || e.NewSize.Width <= 0) return;
        int columns = 1;
        if (columns == _settingsDashboardColumns) return;
        _settingsDashboardColumns = columns;

        grid.ColumnDefinitions.Clear();
        for (int column = 0; column < columns; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });

        var groups = new[] { SettingsHomeAppGroup, SettingsHomeAudioGroup, SettingsHomeInterfaceGroup, SettingsHomeServicesGroup, SettingsHomeDataGroup };
        // This is ceiling division. With 5 groups and 1 column it gives (5+0)/1 = 5 rows, one per
        // group.
        int rowCount = (groups.Length + columns - 1) / columns;

        grid.RowDefinitions.Clear();
        for (int row = 0; row < rowCount; row++)
            grid.RowDefinitions.Add(new RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

        for (int i = 0; i < groups.Length; i++)
        {
            // Each group goes in its own row, i, in column 0. This matches the single-column
            // layout and the row count above.
            Grid.SetRow(groups[i], i);
            Grid.SetColumn(groups[i], 0);
        }
    }

    private void UpdateAdditionalSettingsLanguage()
    {
        bool english = LocalizationService.CurrentLanguage == "EN";
        // Relabels the output device, notification, privacy, integration and startup sections.
        // These share one "EN" check, like the other language methods.
        OutputDeviceIntro.Text = english
            ? "Choose the device soundy uses for audio output. the system default follows windows routing."
            : "Выберите устройство для звука soundy. системный вариант следует настройке windows.";
        OutputDeviceTitle.Text = english ? "Output device" : "Устройство вывода";
        RefreshAudioDevicesText.Text = english ? "Refresh devices" : "Обновить список";
        // The first item is taken to be the system-default entry. It is relabeled only if the list
        // has items and that first item is a ComboBoxItem.
        if (OutputDeviceCombo.Items.Count > 0 && OutputDeviceCombo.Items[0] is ComboBoxItem defaultItem)
            defaultItem.Content = english ? "Windows default" : "По умолчанию windows";

        NotificationsIntro.Text = english
            ? "Control soundy messages about playback and actions."
            : "Управляйте сообщениями soundy о воспроизведении и действиях.";
        TestNotificationButtonText.Text = english ? "Show test" : "Показать тест";
        NotificationTestStatus.Text = english ? "A test confirms that in-app notifications are visible." : "Проверка покажет, как выглядят сообщения приложения.";

        PrivacyIntro.Text = english
            ? "Listening history is stored locally for recently played and can sync with your account."
            : "История хранится локально для раздела «недавно прослушано» и может синхронизироваться с аккаунтом.";
        ClearListeningHistoryText.Text = english ? "Clear listening history" : "Очистить историю";

        IntegrationsIntro.Text = english
            ? "Connect soundy with apps you already use."
            : "Свяжите soundy с приложениями, которые уже используете.";
        OpenCommunityButtonText.Text = english ? "Open soundy community" : "Открыть сообщество soundy";

        StartupIntro.Text = english
            ? "Choose whether soundy starts automatically when you sign in to windows."
            : "Выберите, запускать ли soundy автоматически при входе в windows.";
        TxtGeneralStartupTitle.Text = english ? "Launch soundy at sign-in" : "Запускать вместе с windows";
        // The status line depends on the switch's current state, so it must be refreshed again
        // wherever the switch changes for the wording to stay correct.
        LaunchAtStartupStatus.Text = LaunchAtStartupSwitch.IsOn
            ? (english ? "Soundy will open when you sign in to windows" : "Soundy откроется при входе в windows")
            : (english ? "Soundy will start when you open it" : "Soundy будет запускаться только вручную");
    }

    /// <summary>
    /// Sets the texts for the general section, including the theme and wave-language combo items.
    /// It is called from UpdateLanguage before UpdateAdditionalSettingsLanguage, which overrides
    /// the startup title set here.
    /// </summary>
    private void UpdateGeneralSettingsLanguage()
    {
        bool english = LocalizationService.CurrentLanguage == "EN";

        TxtGeneralAppearanceHeading.Text = english ? "Appearance" : "Внешний вид";
        TxtGeneralThemeTitle.Text = english ? "Theme" : "Тема";
        TxtGeneralThemeDesc.Text = english ? "Match the interface to your display and lighting" : "Подстройте интерфейс под освещение и экран";
        TxtGeneralAccentTitle.Text = english ? "Accent color" : "Акцентный цвет";
        TxtGeneralAccentDesc.Text = english ? "Used for active buttons, sliders and selection" : "Цвет активных кнопок, ползунков и выделения";
        TxtGeneralScaleTitle.Text = english ? "Interface scale" : "Масштаб интерфейса";
        TxtGeneralScaleDesc.Text = english ? "Applies immediately, without restarting" : "Меняет размер элементов сразу, без перезапуска";

        TxtGeneralBehaviorHeading.Text = english ? "Behavior" : "Поведение";
        TxtGeneralAnimationsTitle.Text = english ? "Smooth animations" : "Плавные анимации";
        TxtGeneralAnimationsDesc.Text = english ? "Screen transitions and scrolling" : "Переходы между экранами и прокрутка";
        TxtGeneralTipsTitle.Text = english ? "Built-in tips" : "Встроенные подсказки";
        TxtGeneralTipsDesc.Text = english ? "Short explanations for key features" : "Короткие объяснения ключевых функций";
        TxtGeneralCompactTitle.Text = english ? "Compact mode" : "Компактный режим";
        TxtGeneralCompactDesc.Text = english ? "Tighter spacing and denser controls" : "Меньше отступы и плотнее размещение элементов";
        TxtGeneralStartupTitle.Text = english ? "Launch at sign-in" : "Запускать вместе с windows";
        LaunchAtStartupStatus.Text = LaunchAtStartupSwitch.IsOn
            ? (english ? "Soundy will open when you sign in to windows" : "Soundy откроется при входе в windows")
            : (english ? "Soundy will start when you open it" : "Soundy будет запускаться только вручную");

        TxtGeneralLanguageHeading.Text = english ? "Language & region" : "Язык и регион";
        TxtGeneralLanguageTitle.Text = english ? "Interface language" : "Язык интерфейса";
        TxtGeneralLanguageDesc.Text = english ? "Language used for menus and controls" : "Язык меню и элементов управления";

        TxtGeneralRecommendationsHeading.Text = english ? "My wave" : "Моя волна";
        TxtWaveLanguageTitle.Text = english ? "Recommendation language" : "Язык рекомендаций";
        TxtWaveLanguageDesc.Text = english ? "Filter new my wave tracks by the language of their titles" : "Фильтрует новые треки в моей волне по языку названия";

        // Option labels are matched to combo items by position. The order must stay the same as
        // the items in the theme combo.
        string[] themeOptions = english ? new[] { "oled black", "dark", "light", "system", "rose black" } : new[] { "oled-чёрный", "тёмная", "светлая", "системная", "rose black" };
        // The loop stops at the shorter of the item list and the option list. With 5 options and 4
        // items, only the first 4 are relabeled, and no index goes past either end.
        for (int index = 0; index < Math.Min(ThemeCombo.Items.Count, themeOptions.Length); index++)
            if (ThemeCombo.Items[index] is ComboBoxItem item)
                item.Content = themeOptions[index];

        // These labels are likewise matched by position to the three items of the wave-language
        // combo.
        string[] waveLanguageOptions = english ? new[] { "english (ru)", "non-english", "any language" } : new[] { "русский (ru)", "не русский", "любой язык" };
        for (int index = 0; index < Math.Min(WaveLanguageCombo.Items.Count, waveLanguageOptions.Length); index++)
            if (WaveLanguageCombo.Items[index] is ComboBoxItem item)
                item.Content = waveLanguageOptions[index];
    }

    /// <summary>
    /// Sets only the social-integration texts. Service connection status is updated separately by
    /// UpdateVkStatus in UpdateLanguage.
    /// </summary>
    private void UpdateServicesSettingsLanguage()
    {
        bool english = LocalizationService.CurrentLanguage == "EN";
        TxtSocialIntegrationsHeading.Text = english ? "Social integrations" : "Социальные интеграции";
        TxtDiscordPresenceTitle.Text = english ? "Listening status in discord" : "Статус прослушивания в discord";
        TxtDiscordPresenceDesc.Text = english ? "Show the track currently playing on your discord profile" : "Показывать в профиле discord трек, который сейчас играет";
    }
}
