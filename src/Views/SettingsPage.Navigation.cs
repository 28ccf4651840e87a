/*
 * Switches the settings page between its home panel and one detail section, chosen by a category
 * key string such as "Home", "Storage" or "Equalizer". ShowCategory does the main work: it shows
 * the matching section, fills in the header and subtitle, and shows the sub-tab strip for the
 * category's group. It also restyles the rail, sub-tab, About and desktop navigation buttons with
 * the shared brushes (_railActiveBg, _navIdleBg, _navPrimaryActiveFg, _navIdleFg), then scrolls
 * back to the top. Texts are English when LocalizationService.CurrentLanguage is "EN" and Russian
 * otherwise, using the label helpers below. The handlers at the end return early while
 * _isInitializing is set, so loading the controls does not write settings back; otherwise they
 * save the change, call MarkDirty and apply it to MainWindow.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using Windows.UI;
using SoundyNative.Services;

namespace SoundyNative.Views;

/// <summary>Page for Settings.</summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// The key is matched by exact, case-sensitive comparison. An unknown key collapses every
    /// section, gives the header "Settings" with an empty subtitle, and leaves every
    /// category-matched button idle.
    /// </summary>
    private void ShowCategory(string cat)
    {
        // This is set before the Home early return, so _currentCategory also records the home
        // view.
        _currentCategory = cat;

        bool isHome = cat == "Home";
        // Keep both desktop/mobile panels mutually exclusive; otherwise the hidden
        // default home can peek during window resize or visibility switches.
        SettingsHomePanel.Visibility = isHome ? Visibility.Visible : Visibility.Collapsed;
        SettingsDetailSurface.Visibility = isHome ? Visibility.Collapsed : Visibility.Visible;
        // Opacity and a fresh, empty TranslateTransform are set on both panels, so whichever panel
        // becomes visible is fully opaque and not offset.
        SettingsHomePanel.Opacity = 1;
        SettingsHomePanel.RenderTransform = new Microsoft.UI.Xaml.Media.TranslateTransform();
        SettingsDetailSurface.Opacity = 1;
        SettingsDetailSurface.RenderTransform = new Microsoft.UI.Xaml.Media.TranslateTransform();

        // Any language value other than exactly "EN" selects the Russian strings.
        bool en = LocalizationService.CurrentLanguage == "EN";

        // Header
        SettingsPageTitle.Text = en ? "Settings" : "Настройки";
        // The desktop labels are refreshed on every call, including the Home path, so a language
        // change takes effect the next time a category is shown.
        UpdateDesktopNavigationLabels(en);

        (string header, string sub) labels;
        // The Home path returns early, so the header, sub-tabs and button highlights keep the
        // state from the last detail category shown. Its scroll reset runs outside the try/catch
        // used at the end of the method.
        if (isHome)
        {
            SettingsHomeTitle.Text = en ? "Settings" : "Настройки";
            SettingsHomeSubtitle.Text = en
                ? "A clear home for your soundy preferences"
                : "Настройки soundy — коротко, ясно и по делу";
            // This chained assignment collapses all nineteen sections, so nothing from a previous
            // category shows under the home panel.
            SecAccount.Visibility = SecServices.Visibility = SecPlayback.Visibility = SecEqualizer.Visibility =
            SecAppearance.Visibility = SecHomeScreen.Visibility = SecEffects.Visibility = SecGeneral.Visibility =
            SecMyWave.Visibility = SecStorage.Visibility = SecInterface.Visibility = SecNetwork.Visibility =
            SecAbout.Visibility = SecShortcuts.Visibility = SecOutputDevice.Visibility =
            SecNotifications.Visibility = SecPrivacy.Visibility = SecIntegrations.Visibility = SecStartup.Visibility = Visibility.Collapsed;
            SettingsContentScroller?.ChangeView(null, 0, null, true);
            return;
        }

        // For a known key exactly one of the nineteen sections is visible; each line compares
        // against its own key.
        SecAccount.Visibility = cat == "Account" ? Visibility.Visible : Visibility.Collapsed;
        SecServices.Visibility = cat == "Services" ? Visibility.Visible : Visibility.Collapsed;
        SecPlayback.Visibility = cat == "Playback" ? Visibility.Visible : Visibility.Collapsed;
        SecEqualizer.Visibility = cat == "Equalizer" ? Visibility.Visible : Visibility.Collapsed;
        SecAppearance.Visibility = cat == "Appearance" ? Visibility.Visible : Visibility.Collapsed;
        SecHomeScreen.Visibility = cat == "HomeScreen" ? Visibility.Visible : Visibility.Collapsed;
        SecEffects.Visibility = cat == "Effects" ? Visibility.Visible : Visibility.Collapsed;
        SecGeneral.Visibility = cat == "General" ? Visibility.Visible : Visibility.Collapsed;
        SecInterface.Visibility = cat == "Interface" ? Visibility.Visible : Visibility.Collapsed;
        SecNetwork.Visibility = cat == "Network" ? Visibility.Visible : Visibility.Collapsed;
        SecAbout.Visibility = cat == "About" ? Visibility.Visible : Visibility.Collapsed;
        SecShortcuts.Visibility = cat == "Shortcuts" ? Visibility.Visible : Visibility.Collapsed;
        SecMyWave.Visibility = cat == "MyWave" ? Visibility.Visible : Visibility.Collapsed;
        SecStorage.Visibility = cat == "Storage" ? Visibility.Visible : Visibility.Collapsed;
        SecOutputDevice.Visibility = cat == "OutputDevice" ? Visibility.Visible : Visibility.Collapsed;
        SecNotifications.Visibility = cat == "Notifications" ? Visibility.Visible : Visibility.Collapsed;
        SecPrivacy.Visibility = cat == "Privacy" ? Visibility.Visible : Visibility.Collapsed;
        SecIntegrations.Visibility = cat == "Integrations" ? Visibility.Visible : Visibility.Collapsed;
        SecStartup.Visibility = cat == "Startup" ? Visibility.Visible : Visibility.Collapsed;

        // Storage stats are recomputed on every visit. Output devices load only while
        // _outputDevicesLoaded is false, and the call is not awaited, so the rest of the method
        // runs while they load.
        if (cat == "Storage") RefreshStorageStats();
        if (cat == "OutputDevice" && !_outputDevicesLoaded) LoadOutputDevicesAsync();

        // Each arm yields a (header, sub) tuple. The "_" arm covers any key not listed, for
        // example "Home" never reaches here, but a misspelled key would get "Settings" with an
        // empty subtitle.
        labels = en ? cat switch
        {
            "Account" => ("My account", "Profile, sign-in and session"),
            "Services" => ("Music services", "Connected sources and their status"),
            "Playback" => ("Playback", "Sound quality, speed and transitions"),
            "Equalizer" => ("Equalizer", "10 bands, presets and preamp"),
            "Appearance" => ("Player and appearance", "Presets, contrast, corners and player layout"),
            "HomeScreen" => ("Home screen", "Cards, columns and content density"),
            "Effects" => ("Visual effects", "Animation, blur and depth"),
            "General" => ("General", "Language, appearance and app behavior"),
            "Interface" => ("Interface and dock", "Scale, navigation and fullscreen behavior"),
            "Network" => ("Network", "Proxy, DPI bypass and diagnostics"),
            "About" => ("About", "Version, updates and licenses"),
            "Shortcuts" => ("Keyboard shortcuts", "Control Soundy faster without leaving the keyboard"),
            "MyWave" => ("My Wave", "Tune recommendations to your listening preferences"),
            "Storage" => ("Data and backups", "Cache maintenance, settings backup and local folders"),
            "OutputDevice" => ("Output device", "Choose where Soundy plays audio"),
            "Notifications" => ("Notifications", "In-app messages and playback feedback"),
            "Privacy" => ("Privacy and history", "Control and clear your listening history"),
            "Integrations" => ("Integrations", "Discord presence and Soundy community"),
            "Startup" => ("Windows startup", "Choose whether Soundy opens when you sign in"),
            _ => ("Settings", ""),
        } : cat switch
        {
            "Account" => ("Мой аккаунт", "Профиль, вход и управление сессией"),
            "Services" => ("Сервисы музыки", "Подключённые источники и их статус"),
            "Playback" => ("Воспроизведение", "Качество звука, скорость и переходы"),
            "Equalizer" => ("Эквалайзер", "10 полос, пресеты и предусиление"),
            "Appearance" => ("Плеер и оформление", "Пресеты, контраст, скругления и элементы плеера"),
            "HomeScreen" => ("Главный экран", "Размер и скругление карточек, колонки, сетка и инфо"),
            "Effects" => ("Визуальные эффекты", "Уровень анимаций, размытие, глубина и эквалайзер"),
            "General" => ("Основные", "Язык, внешний вид и поведение приложения"),
            "Interface" => ("Интерфейс и Dock", "Навигация, боковая панель и полноэкранный режим"),
            "Network" => ("Сеть и обход блокировок", "Прокси, Zapret / DPI-bypass и диагностика"),
            "About" => ("О приложении", "Версия, загрузки и лицензии"),
            "Shortcuts" => ("Сочетания клавиш", "Управляйте Soundy быстрее, не отрываясь от клавиатуры"),
            "MyWave" => ("Моя волна", "Настройте рекомендации под свои предпочтения"),
            "Storage" => ("Данные и резервные копии", "Кэш, резервная копия настроек и папки приложения"),
            "OutputDevice" => ("Устройство вывода", "Выберите, куда Soundy выводит звук"),
            "Notifications" => ("Уведомления", "Сообщения приложения и подтверждения действий"),
            "Privacy" => ("Приватность и история", "Управляйте историей прослушиваний"),
            "Integrations" => ("Интеграции", "Статус в Discord и сообщество Soundy"),
            "Startup" => ("Запуск Windows", "Настройте запуск Soundy при входе в систему"),
            _ => ("Настройки", ""),
        };

        TxtSettingsHeader.Text = labels.header;
        // Only the subtitle is null-checked; the header TextBlock is assigned directly.
        if (TxtSettingsSubtitle != null) TxtSettingsSubtitle.Text = labels.sub;

        // Sub-tabs
        string targetGroup = SettingsGroupForCategory(cat);
        // At most one sub-tab panel is visible. The host is visible only when the group is one of
        // those three, so for groups such as "General" or "Profile" the whole sub-tab strip is
        // collapsed.
        SettingsSubNavSound.Visibility = targetGroup == "Sound" ? Visibility.Visible : Visibility.Collapsed;
        SettingsSubNavInterface.Visibility = targetGroup == "InterfaceGroup" ? Visibility.Visible : Visibility.Collapsed;
        SettingsSubNavServices.Visibility = targetGroup == "ServicesGroup" ? Visibility.Visible : Visibility.Collapsed;
        SettingsSubNavHost.Visibility = targetGroup is "Sound" or "InterfaceGroup" or "ServicesGroup" ? Visibility.Visible : Visibility.Collapsed;
        SettingsSidebarGroup.Text = en ? "More in this section" : "Ещё в разделе";
        SettingsLabelAbout.Text = en ? "About" : "О приложении";

        // Highlight primary nav buttons
        foreach (var (btn, name, txt) in new[] {
            (SettingsTabGeneral, "General", SettingsLabelGeneral),
            (SettingsTabSound, "Sound", SettingsLabelSound),
            (SettingsTabInterface, "InterfaceGroup", SettingsLabelInterface),
            (SettingsTabServices, "ServicesGroup", SettingsLabelServices),
            (SettingsTabProfile, "Profile", SettingsLabelProfile),
        })
        {
            // Rail buttons are matched against the group, not the category. So when two categories
            // share a group, the same rail tab lights up for both, and each label is re-localized
            // on every pass.
            bool active = name == targetGroup;
            btn.Background = active ? _railActiveBg : _navIdleBg;
            btn.Foreground = active ? _navPrimaryActiveFg : _navIdleFg;
            txt.Text = SettingsGroupLabel(name, en);
            txt.Foreground = active ? _navPrimaryActiveFg : _navIdleFg;
        }
        // Highlight sub-buttons
        foreach (var panel in new[] { SettingsSubNavSound, SettingsSubNavInterface, SettingsSubNavServices })
        {
            // A sub-tab button is recognized by a string Tag equal to a category key. Children
            // that are not Buttons, or have no string Tag, are left unstyled. The label text is
            // found with FindText and replaced with NavLabel, which returns the tag itself for
            // keys it does not list.
            foreach (var child in panel.Children)
            {
                if (child is not Button btn) continue;
                var tag = btn.Tag as string;
                if (tag == null) continue;
                bool active = tag == cat;
                btn.Background = active ? _railActiveBg : _navIdleBg;
                btn.Foreground = active ? _navPrimaryActiveFg : _navIdleFg;
                var tb = FindText(btn);
                if (tb != null) tb.Text = NavLabel(tag, en);
            }
        }
        {
            // The About tab is styled separately from the group loop and is active only when the
            // category is exactly "About".
            bool aboutActive = cat == "About";
            SettingsTabAbout.Background = aboutActive ? _railActiveBg : _navIdleBg;
            SettingsTabAbout.Foreground = aboutActive ? _navPrimaryActiveFg : _navIdleFg;
            SettingsLabelAbout.Foreground = aboutActive ? _navPrimaryActiveFg : _navIdleFg;
        }

        // Re-highlight the desktop navigation buttons
        {
            // The desktop list holds eleven buttons matched directly against the category key.
            // Categories outside it, such as "Storage" or "Startup", leave every desktop button
            // idle.
            foreach (var (btn, name, txt) in new[] {
                (DesktopNavAccount, "Account", DesktopNavAccountText),
                (DesktopNavGeneral, "General", DesktopNavGeneralText),
                (DesktopNavPlayback, "Playback", DesktopNavPlaybackText),
                (DesktopNavEqualizer, "Equalizer", DesktopNavEqualizerText),
                (DesktopNavAbout, "About", DesktopNavAboutText),
                (DesktopNavAppearance, "Appearance", DesktopNavAppearanceText),
                (DesktopNavHomeScreen, "HomeScreen", DesktopNavHomeScreenText),
                (DesktopNavInterface, "Interface", DesktopNavInterfaceText),
                (DesktopNavEffects, "Effects", DesktopNavEffectsText),
                (DesktopNavServices, "Services", DesktopNavServicesText),
                (DesktopNavNetwork, "Network", DesktopNavNetworkText),
            })
            {
                bool active = name == cat;
                btn.Background = active ? _railActiveBg : _navIdleBg;
                btn.Foreground = active ? _navPrimaryActiveFg : _navIdleFg;
                txt.Foreground = active ? _navPrimaryActiveFg : _navIdleFg;
            }
        }

        // Reset scroll
        try
        {
            // ChangeView is called with vertical offset 0 and animation disabled. Any exception it
            // throws is discarded so the category switch still completes.
            SettingsContentScroller?.ChangeView(null, 0, null, true);
        }
        catch
        {
        }
    }

    // ── Tab / language helpers ───────────────────────────────────

    private void UpdateDesktopNavigationLabels(bool en)
    {
        // Sets the desktop and home navigation texts for the chosen language.
        SettingsDesktopTitle.Text = en ? "Settings" : "Настройки";
        SettingsDesktopProfileHeader.Text = en ? "Profile" : "Профиль";
        SettingsDesktopAppHeader.Text = en ? "App" : "Приложение";
        SettingsDesktopInterfaceHeader.Text = en ? "Interface" : "Интерфейс";
        SettingsDesktopServicesHeader.Text = en ? "Services" : "Сервисы";
        DesktopNavAccountText.Text = en ? "Account" : "Аккаунт";
        DesktopNavGeneralText.Text = en ? "General" : "Основные";
        DesktopNavPlaybackText.Text = en ? "Audio and playback" : "Аудио и воспроизведение";
        DesktopNavEqualizerText.Text = en ? "Equalizer" : "Эквалайзер";
        DesktopNavAboutText.Text = en ? "Version and updates" : "Версия и обновления";
        DesktopNavAppearanceText.Text = en ? "Appearance" : "Внешний вид";
        DesktopNavHomeScreenText.Text = en ? "Home screen" : "Главный экран";
        DesktopNavInterfaceText.Text = en ? "Player, window and dock" : "Плеер, окно и dock";
        DesktopNavEffectsText.Text = en ? "Animations and effects" : "Анимации и эффекты";
        DesktopNavServicesText.Text = en ? "Music services" : "Музыкальные сервисы";
        DesktopNavNetworkText.Text = en ? "Network and proxy" : "Сеть и прокси";
        // The Guest name and description are written only when no one is signed in; when
        // AuthService.Current is set, these profile texts are left as they are.
        if (SoundyNative.Services.AuthService.Current == null)
        {
            SettingsDesktopProfileName.Text = en ? "Guest" : "Гость";
            SettingsDesktopProfileDescription.Text = en ? "Manage your soundy account" : "Управление аккаунтом soundy";
            SettingsHomeProfileName.Text = en ? "Guest" : "Гость";
            SettingsHomeProfileDescription.Text = en ? "Sign in and manage your account" : "Вход и управление аккаунтом";
        }
    }

    // Maps a settings group key to its localized rail label.
    private static string SettingsGroupLabel(string group, bool en) => group switch
    {
        "Profile" => en ? "Profile" : "Профиль",
        "Sound" => en ? "Sound" : "Звук",
        "InterfaceGroup" => en ? "Interface" : "Интерфейс",
        "ServicesGroup" => en ? "Services" : "Сервисы",
        "General" => en ? "General" : "Основные",
        _ => group,
    };

    /// <summary>
    /// Performs a depth-first, pre-order search of the visual tree and returns root itself when it
    /// is a TextBlock, otherwise the first TextBlock found among its descendants. If a control's
    /// template has not produced children yet, GetChildrenCount is 0 and the result is null, which
    /// the caller skips.
    /// </summary>
    private static TextBlock? FindText(DependencyObject root)
    {
        if (root is TextBlock tb) return tb;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var found = FindText(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Gives the short labels used on sub-tab buttons. These can differ from the header labels in
    /// ShowCategory; for example, "Appearance" is "Appearance" here but "Player and appearance" in
    /// the header.
    /// </summary>
    private static string NavLabel(string category, bool en) => category switch
    {
        "Account" => en ? "My account" : "Мой аккаунт",
        "Services" => en ? "Music services" : "Сервисы музыки",
        "Playback" => en ? "Playback" : "Воспроизведение",
        "Equalizer" => en ? "Equalizer" : "Эквалайзер",
        "Appearance" => en ? "Appearance" : "Внешний вид и стили",
        "HomeScreen" => en ? "Home screen" : "Главный экран",
        "Effects" => en ? "Visual effects" : "Визуальные эффекты",
        "General" => en ? "General" : "Основные",
        "Interface" => en ? "Interface and dock" : "Интерфейс и Dock",
        "Network" => en ? "Network" : "Сеть и обход блокировок",
        "About" => en ? "About" : "О приложении",
        _ => category,
    };

    // ── Interface handlers ─────────────────────────────

    private void NavLayoutCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This guard keeps the combo's initial selection during page load from overwriting the
        // saved layout or re-applying it.
        if (_isInitializing) return;
        // Index 1 maps to "Topbar". Every other index, including -1 for no selection, maps to
        // "Sidebar".
        SettingsService.Settings.NavigationLayout = NavLayoutCombo.SelectedIndex == 1 ? "Topbar" : "Sidebar";
        MarkDirty();
        // The null-conditional skips applying the layout when no MainWindow instance exists, but
        // the setting is still saved and marked dirty.
        MainWindow.Instance?.ApplyNavigationLayout();
    }

    /// <summary>
    /// Snaps the slider to whole 5% steps before anything is saved.
    /// </summary>
    private void InterfaceScaleSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Snap to multiples of 5%; a changed Value re-enters this handler with the snapped value.
        double snapped = Math.Round(e.NewValue / 5.0) * 5.0;
        // When the value is off the grid, assigning the snapped value raises this handler again.
        // That second pass finds the difference at most 0.1 and goes on to save, so the outer pass
        // must return here to avoid applying twice.
        if (InterfaceScaleSlider != null && Math.Abs(InterfaceScaleSlider.Value - snapped) > 0.1)
        {
            InterfaceScaleSlider.Value = snapped;
            return;
        }

        // The percentage text updates even while initializing, so the loaded value is displayed
        // without being saved.
        if (TxtInterfaceScaleValue != null)
            TxtInterfaceScaleValue.Text = $"{snapped:0}%";

        if (_isInitializing) return;
        // The setting is stored as a fraction, so a slider value of 105 is saved and applied as
        // 1.05.
        SettingsService.Settings.InterfaceScale = snapped / 100.0;
        MainWindow.Instance?.ApplyInterfaceScale(SettingsService.Settings.InterfaceScale);
        MarkDirty();
    }

    /// <summary>
    /// Gives the card whose name equals currentPreset a brighter semi-transparent white border
    /// (alpha 114) and all others a faint one (alpha 26). An unknown name leaves every card faint.
    /// New brushes are created on each call.
    /// </summary>
    private void UpdatePresetCardsHighlight(string currentPreset)
    {
        var activeBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(114, 255, 255, 255));
        var normalBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(26, 255, 255, 255));
        // Each card is null-checked, so a card that is not present is skipped without affecting
        // the others.
        if (CardPresetPure != null) CardPresetPure.BorderBrush = currentPreset == "Pure" ? activeBrush : normalBrush;
        if (CardPresetMidnight != null) CardPresetMidnight.BorderBrush = currentPreset == "Midnight" ? activeBrush : normalBrush;
        if (CardPresetStudio != null) CardPresetStudio.BorderBrush = currentPreset == "Studio" ? activeBrush : normalBrush;
        if (CardPresetVibrant != null) CardPresetVibrant.BorderBrush = currentPreset == "Vibrant" ? activeBrush : normalBrush;
        if (CardPresetMono != null) CardPresetMono.BorderBrush = currentPreset == "Mono" ? activeBrush : normalBrush;
        if (CardPresetAmbient != null) CardPresetAmbient.BorderBrush = currentPreset == "Ambient" ? activeBrush : normalBrush;
    }

    /// <summary>
    /// Each preset button passes the same name string that UpdatePresetCardsHighlight compares
    /// against.
    /// </summary>
    private void PresetPure_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ApplyPresetName("Pure");
    private void PresetMidnight_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ApplyPresetName("Midnight");
}
