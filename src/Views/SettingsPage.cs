/*
 * Backs the settings page: it copies `SettingsService.Settings` into the controls, keeps a JSON
 * snapshot of the last saved state, and shows a floating Save/Reset bar once something is edited.
 * Save persists and retakes the snapshot. Reset deserializes the snapshot, writes it back and
 * pushes each value to the live window and services. Because the page instance is cached, the
 * constructor subscribes to service events once, while Loaded handlers detach and reattach them
 * and Unloaded handlers drop them. `_isInitializing` keeps control population from counting as an
 * edit.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using SoundyNative.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.Win32;
using Microsoft.UI.Text;

#pragma warning disable CS8600

namespace SoundyNative.Views;

/// <summary>Settings: select a category from the sidebar to show card content.</summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// MarkDirty returns early while this is true, so filling controls during construction or after
    /// a reset does not show the save bar.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Serialized settings at construction or at the last save; ResetSettings_Click restores from
    /// this baseline.
    /// </summary>
    private string _savedJson = "";
    /// <summary>
    /// Starts at "Home", matching the ShowCategory call at the end of the constructor.
    /// </summary>
    private string _currentCategory = "Home";
    private readonly List<Slider> _eqSliders = new();
    private readonly List<TextBlock> _eqValueLabels = new();

    public SettingsPage()
    {
        InitializeComponent();

        NavigationIconMotion.Attach(SettingsDesktopNav);
        
        // Settings page keeps state, don't recreate from scratch on every click
        NavigationCacheMode = NavigationCacheMode.Required;
        
        // Runs on every load, after the constructor has finished, so `_autoEqStatusHandler`
        // (assigned later in the constructor) is already set here; its subscription is balanced by
        // the removal in Unloaded.
        Loaded += (_, _) =>
        {
            RefreshScAccountAsync();

            // Wire up AutoEQ status subscriber
            if (_autoEqStatusHandler != null)
            {
                AutoEqService.DeviceStatusChanged += _autoEqStatusHandler;
            }

            // Update initial device name if cached
            AutoEqStatus.Text = AutoEqService.DeviceStatus;

            if (MainViewModel.Instance is not null)
            {
                // Removing before adding keeps repeated Loaded events from stacking duplicate
                // handlers on the shared view model.
                MainViewModel.Instance.PropertyChanged -= AppearancePreviewVm_PropertyChanged;
                MainViewModel.Instance.PropertyChanged += AppearancePreviewVm_PropertyChanged;
            }
            RefreshStorageStats(); RefreshAppearancePreviewTrack(); UpdateVkStatus();
        };

        LoadUiFromSettings();
        RefreshAppearancePreview();
        UpdateAccountCard();
        // The handler is kept in a local so the same delegate instance can later be removed; it
        // queues UpdateAccountCard onto the page's dispatcher, and does nothing if there is no
        // dispatcher.
        Action onUser = () => DispatcherQueue?.TryEnqueue(UpdateAccountCard);
        AuthService.UserChanged += onUser;
        Action onVkState = () => DispatcherQueue?.TryEnqueue(UpdateVkStatus);
        VkAuthService.StateChanged += onVkState;
        // The constructor already subscribed, so each load first removes then adds, leaving
        // exactly one subscription whether or not Unloaded ran before.
        Loaded += (s, e) =>
        {
            AuthService.UserChanged -= onUser;
            AuthService.UserChanged += onUser;
            VkAuthService.StateChanged -= onVkState;
            VkAuthService.StateChanged += onVkState;
            UpdateAccountCard();
        };

        // With the page cached, Unloaded detaches from the static services and the Loaded handlers
        // reattach on return.
        Unloaded += (s, e) => { 
            AuthService.UserChanged -= onUser; 
            VkAuthService.StateChanged -= onVkState;
            if (_autoEqStatusHandler != null)
            {
                AutoEqService.DeviceStatusChanged -= _autoEqStatusHandler;
            }
            if (MainViewModel.Instance is not null)
            {
                MainViewModel.Instance.PropertyChanged -= AppearancePreviewVm_PropertyChanged;
            }
        };

        // AutoEQ status subscriber
        _autoEqStatusHandler = status =>
            DispatcherQueue?.TryEnqueue(() => AutoEqStatus.Text = status);

        BuildEqualizerUi();

        // Same pattern as the account events: subscribe now, detach on Unloaded,
        // detach-then-attach and refresh on each Loaded.
        ZapretService.StateChanged += OnZapretStateChanged;
        Unloaded += (s, e) => ZapretService.StateChanged -= OnZapretStateChanged;
        Loaded += (s, e) =>
        {
            ZapretService.StateChanged -= OnZapretStateChanged;
            ZapretService.StateChanged += OnZapretStateChanged;
            UpdateZapretStatusUi();
        };

        // Cleared only after every control has been populated, so from here on user changes reach
        // MarkDirty.
        _isInitializing = false;
        ShowCategory("Home");
        LiquidScroll.Attach(SettingsContentScroller);
        // Taken after LoadUiFromSettings and BuildEqualizerUi, so the Reset baseline is the
        // settings as they were when the page was built.
        _savedJson = SnapshotJson();
        LocalizationService.LanguageChanged += (s, e) => DispatcherQueue.TryEnqueue(UpdateLanguage);
        UpdateLanguage();
    }

    private void LoadUiFromSettings()
    {
        // Each setting maps to a control index; values that match no known option fall through to
        // a default index instead of leaving the control empty.
        var s = SettingsService.Settings;
        AutoplaySwitch.IsOn = s.Autoplay;
        NormalizeSwitch.IsOn = s.NormalizeVolume;
        ShowTipsSwitch.IsOn = s.ShowTips;
        AnimationsSwitch.IsOn = s.AnimationsEnabled;
        CompactSwitch.IsOn = s.CompactMode;
        ListeningHistorySwitch.IsOn = s.ListeningHistoryEnabled;
        NotificationsSwitch.IsOn = s.NotificationsEnabled;
        DiscordPresenceSwitch.IsOn = s.DiscordRpcEnabled;
        // Startup state comes from IsRegisteredForStartup rather than from the settings object.
        LaunchAtStartupSwitch.IsOn = IsRegisteredForStartup();
        CrossfadeSlider.Value = s.CrossfadeSeconds;
        CrossfadeSecText.Text = FormatCrossfade(s.CrossfadeSeconds);
        // Only "RU" selects index 0; any other language value selects index 1.
        LangCombo.SelectedIndex = s.Language == "RU" ? 0 : 1;
        // Matched by substring: "320" selects High, "160" selects Normal, and anything else
        // selects Lossless.
        if (s.AudioQuality.Contains("320")) RadioHigh.IsChecked = true;
        else if (s.AudioQuality.Contains("160")) RadioNormal.IsChecked = true;
        else RadioLossless.IsChecked = true;

        // Each speed goes to the first preset at or above it, e.g. 0.9 gives index 2 (1.0), 1.3
        // gives index 4 (1.5), and anything above 1.5 gives index 5.
        SpeedCombo.SelectedIndex = s.PlaybackSpeed switch
        {
            <= 0.5 => 0,
            <= 0.75 => 1,
            <= 1.0 => 2,
            <= 1.25 => 3,
            <= 1.5 => 4,
            _ => 5
        };

        DirectAudioModeSwitch.IsOn = s.DirectAudioMode;
        // Speed cannot be changed while direct audio mode is on.
        SpeedCombo.IsEnabled = !s.DirectAudioMode;

        if (s.VisualizerMode == "Random") VisualizerCombo.SelectedIndex = 1;
        else if (s.VisualizerMode == "Off") VisualizerCombo.SelectedIndex = 2;
        else VisualizerCombo.SelectedIndex = 0;

        // Cleared first because this method runs again on Reset; without it the style items would
        // be appended twice.
        LyricsAnimCombo.Items.Clear();
        foreach (var (style, label) in LyricsPresenter.Styles)
            LyricsAnimCombo.Items.Add(new ComboBoxItem { Content = label, Tag = style });
        // FindIndex returns -1 when the current style is not in the list, which leaves the combo
        // with no selection.
        LyricsAnimCombo.SelectedIndex = Array.FindIndex(LyricsPresenter.Styles, x => x.Style == LyricsPresenter.CurrentStyle);

        // Seconds are bucketed upward: 90 gives index 1, 300 gives index 2, and 301 or more gives
        // index 3.
        if (s.IdleTimeoutSeconds <= 60) IdleTimeoutCombo.SelectedIndex = 0;
        else if (s.IdleTimeoutSeconds <= 120) IdleTimeoutCombo.SelectedIndex = 1;
        else if (s.IdleTimeoutSeconds <= 300) IdleTimeoutCombo.SelectedIndex = 2;
        else IdleTimeoutCombo.SelectedIndex = 3;

        // "Pink" and "Rose" share index 4; unknown themes select index 1.
        ThemeCombo.SelectedIndex = s.Theme switch
        {
            "OLED" => 0,
            "Light" => 2,
            "System" => 3,
            "Pink" or "Rose" => 4,
            _ => 1
        };

        // Read from WaveService's current filter, not from the settings object.
        WaveLanguageCombo.SelectedIndex = WaveService.LanguageFilter switch
        {
            WaveService.WaveLanguageFilter.RussianOnly => 0,
            WaveService.WaveLanguageFilter.NonRussianOnly => 1,
            _ => 2
        };

        // Unknown or default proxy modes select index 0; the custom-URL and Zapret panels are
        // shown only for their own mode.
        ProxyModeCombo.SelectedIndex = s.ProxyMode switch { "Zapret" => 1, "Custom" => 2, "Direct" => 3, _ => 0 };
        TxtCustomProxy.Text = s.CustomProxyUrl ?? "";
        CustomProxyPanel.Visibility = s.ProxyMode == "Custom" ? Visibility.Visible : Visibility.Collapsed;
        if (TxtConnectionStatus != null)
            TxtConnectionStatus.Text = NetworkService.RouteDescription;

        ZapretPanel.Visibility = s.ProxyMode == "Zapret" ? Visibility.Visible : Visibility.Collapsed;
        TxtZapretPath.Text = s.ZapretExePath ?? "";
        TxtZapretArgs.Text = s.ZapretArgs ?? "";
        ZapretAutoStartSwitch.IsOn = s.ZapretAutoStart;
        BuildZapretStrategies();
        // A null saved ipset mode falls back to ZapretService's current mode; "loaded" gives 1,
        // "none" gives 2, anything else 0.
        var ipset = s.ZapretIpsetMode ?? ZapretService.GetIpsetMode();
        ZapretIpsetCombo.SelectedIndex = ipset == "loaded" ? 1 : ipset == "none" ? 2 : 0;
        // Same fallback for the game filter: "udp" gives 1, "tcp" 2, "disabled" 3, anything else
        // 0.
        var game = s.ZapretGameFilter ?? ZapretService.GetGameFilterMode();
        ZapretGameFilterCombo.SelectedIndex = game == "udp" ? 1 : game == "tcp" ? 2 : game == "disabled" ? 3 : 0;
        UpdateZapretStatusUi();

        NavLayoutCombo.SelectedIndex = s.NavigationLayout == "Topbar" ? 1 : 0;
        // Scale is clamped to 0.85–1.30 and shown as a percentage, so 1.5 becomes 130 and 0.8
        // becomes 85.
        if (InterfaceScaleSlider != null)
            InterfaceScaleSlider.Value = Math.Round(Math.Clamp(s.InterfaceScale, 0.85, 1.30) * 100d);
        if (TxtInterfaceScaleValue != null)
            TxtInterfaceScaleValue.Text = $"{Math.Round(Math.Clamp(s.InterfaceScale, 0.85, 1.30) * 100d)}%";

        // A null accent is treated as white.
        UpdateAccentSwatches(s.AccentColor ?? "#FFFFFF");
        if (AccentIntensityCombo != null)
            AccentIntensityCombo.SelectedIndex = s.AccentIntensity switch { "Muted" => 0, "Saturated" => 2, _ => 1 };
        if (ContrastCombo != null)
            ContrastCombo.SelectedIndex = s.Contrast == "High" ? 1 : 0;
        // Radii 0, 8 and 24 map to indices 0, 1 and 3; any other radius, e.g. 16, selects index 2.
        if (BorderRadiusCombo != null)
            BorderRadiusCombo.SelectedIndex = s.BorderRadius switch {
                0 => 0, 8 => 1, 24 => 3, _ => 2
            };
        if (InterfaceDensityCombo != null)
            InterfaceDensityCombo.SelectedIndex = s.UiDensity switch { "Compact" => 0, "Spacious" => 2, _ => 1 };
        if (TextSizeCombo != null)
            TextSizeCombo.SelectedIndex = s.TextSize switch { "Small" => 0, "Large" => 2, _ => 1 };
        if (BgTypeCombo != null)
            BgTypeCombo.SelectedIndex = s.BackgroundType switch {
                "Solid" => 1, "Ambient" => 2, "None" => 3, _ => 0
            };
        if (BgIntensitySlider != null)
            BgIntensitySlider.Value = s.BackgroundIntensity;
        if (TxtBgIntensityVal != null)
            TxtBgIntensityVal.Text = $"{s.BackgroundIntensity}%";
        if (CustomBgPanel != null)
            CustomBgPanel.Visibility = s.BackgroundType == "Custom" ? Visibility.Visible : Visibility.Collapsed;
        // Only the file name is shown; with no path set, a "no file chosen" text is shown instead.
        if (TxtCustomBgPath != null)
            TxtCustomBgPath.Text = string.IsNullOrEmpty(s.CustomBackgroundPath) ? "Файл не выбран" : Path.GetFileName(s.CustomBackgroundPath);

        // Unknown view modes select index 3, the same as "Classic".
        if (PlayerViewModeCombo != null)
            PlayerViewModeCombo.SelectedIndex = s.PlayerViewMode switch {
                "Minimal" => 0, "Compact" => 1, "Immersive" => 2, "Classic" => 3, "Focus" => 4, _ => 3
            };

        if (HomeCardSizeCombo != null)
            HomeCardSizeCombo.SelectedIndex = s.HomeCardSize switch { "Small" => 0, "Large" => 2, _ => 1 };
        // Columns 2, 3 and 5 map to indices 0, 1 and 3; any other count, such as 4, selects index
        // 2.
        if (HomeColumnsCombo != null)
            HomeColumnsCombo.SelectedIndex = s.HomeColumns switch { 2 => 0, 3 => 1, 5 => 3, _ => 2 };
        if (HomeCardRadiusCombo != null)
            HomeCardRadiusCombo.SelectedIndex = s.HomeCardCornerRadius switch { 0 => 0, 8 => 1, 24 => 3, _ => 2 };
        if (HomeCoverAspectCombo != null)
            HomeCoverAspectCombo.SelectedIndex = s.HomeCoverSize == "Compact" ? 1 : 0;
        if (HomeGridDensityCombo != null)
            HomeGridDensityCombo.SelectedIndex = s.HomeGridDensity switch { "Compact" => 0, "Spacious" => 2, _ => 1 };
        if (HomeShowDescSwitch != null)
            HomeShowDescSwitch.IsOn = s.HomeShowDescriptions;
        if (HomeShowDurationSwitch != null)
            HomeShowDurationSwitch.IsOn = s.HomeShowDuration;

        if (EffectsAnimCombo != null)
            EffectsAnimCombo.SelectedIndex = s.VisualEffectsAnimations switch { "Off" => 0, "Reduced" => 1, _ => 2 };
        if (EffectsBlurCombo != null)
            EffectsBlurCombo.SelectedIndex = s.VisualEffectsBlur switch { "Off" => 0, "Low" => 1, _ => 2 };
        if (EffectsParallaxSwitch != null)
            EffectsParallaxSwitch.IsOn = s.VisualEffectsCoverParallax;
        if (EffectsSmoothTransitionsSwitch != null)
            EffectsSmoothTransitionsSwitch.IsOn = s.VisualEffectsSmoothTransitions;
        if (EffectsEqualizerSwitch != null)
            EffectsEqualizerSwitch.IsOn = s.VisualEffectsEqualizer;
        if (EffectsAnimatedCoversSwitch != null)
            EffectsAnimatedCoversSwitch.IsOn = s.VisualEffectsAnimatedCovers;
        UpdatePresetCardsHighlight(s.CurrentPreset);

        EqEnableSwitch.IsOn = s.EqEnabled;
        EqPreampSlider.Value = EqualizerService.ManualPreamp;
        // The three format sections give "+3.0 dB" for 3, "-2.5 dB" for -2.5 and "0.0 dB" for
        // zero.
        EqPreampText.Text = $"{EqualizerService.ManualPreamp:+0.0;-0.0;0.0} dB";
        AutoEqSwitch.IsOn = s.AutoEqEnabled;
        AutoEqStatus.Text = AutoEqService.DeviceStatus;
    }

    /// <summary>
    /// Serializes the whole settings object; both the baseline and Reset depend on this
    /// round-tripping through AppSettings.
    /// </summary>
    private static string SnapshotJson() => JsonSerializer.Serialize(SettingsService.Settings);

    /// <summary>
    /// Refreshes the appearance preview on every edit, but animates the save bar in only on the
    /// first edit since it was last hidden.
    /// </summary>
    private void MarkDirty()
    {
        if (_isInitializing) return;
        RefreshAppearancePreview();
        if (SaveBar == null) return;
        if (!_saveBarShown)
        {
            _saveBarShown = true;
            SaveBar.Visibility = Visibility.Visible;
            AnimateSaveBar(show: true);
        }
    }

    /// <summary>Plays the floating Save/Reset pill's entrance (slide-up + fade-in) or exit animation.</summary>
    private void AnimateSaveBar(bool show)
    {
        try
        {
            var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();

            var slide = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                To = show ? 0 : 80,
                Duration = TimeSpan.FromMilliseconds(show ? 380 : 240),
                EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
                {
                    EasingMode = show ? Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut : Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseIn
                },
                EnableDependentAnimation = true
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(slide, SaveBarTrans);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(slide, "Y");

            var fade = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                To = show ? 1.0 : 0.0,
                Duration = TimeSpan.FromMilliseconds(show ? 300 : 220),
                EnableDependentAnimation = true
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(fade, SaveBar);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(fade, "Opacity");

            storyboard.Children.Add(slide);
            storyboard.Children.Add(fade);
            // The bar collapses only after the exit animation finishes so the fade stays visible;
            // on show, MarkDirty has already made it visible.
            if (!show)
            {
                storyboard.Completed += (s, e) =>
                {
                    SaveBar.Visibility = Visibility.Collapsed;
                };
            }
            storyboard.Begin();
        }
        catch { /* animation is cosmetic */ }
    }

    /// <summary>
    /// Clears the flag first so the next edit shows the bar again.
    /// </summary>
    private void HideSaveBar()
    {
        _saveBarShown = false;
        AnimateSaveBar(show: false);
    }

    /// <summary>
    /// Persists, then retakes the baseline so a later Reset returns to this saved state instead of
    /// the older one.
    /// </summary>
    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsService.Save();
        _savedJson = SnapshotJson();
        HideSaveBar();
    }

    /// <summary>
    /// If the baseline fails to deserialize or is null, settings are left untouched, but the bar is
    /// still hidden below.
    /// </summary>
    private void ResetSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var snapshot = JsonSerializer.Deserialize<AppSettings>(_savedJson);
            if (snapshot != null)
            {
                // The restored settings are saved as well, so the stored copy matches what Reset
                // shows.
                SettingsService.ReplaceAll(snapshot);
                SettingsService.Save();

                // Controls are reloaded under `_isInitializing` so their change handlers do not
                // mark the page dirty again.
                _isInitializing = true;
                LoadUiFromSettings();
                BuildEqualizerUi();
                _isInitializing = false;

                // Each live setting is reapplied in its own try, so one failing call does not stop
                // the ones after it.
                try { ThemeService.SetTheme(snapshot.Theme); } catch { }
                try { ThemeService.ApplyPreset(snapshot.CurrentPreset); } catch { }
                try { MainWindow.Instance?.ApplyNavigationLayout(); } catch { }
                try { MainWindow.Instance?.ApplyInterfaceScale(snapshot.InterfaceScale); } catch { }
                try { MainWindow.Instance?.ApplyBackgroundSettings(); } catch { }
                try { MainWindow.Instance?.ApplyPlayerViewMode(snapshot.PlayerViewMode); } catch { }
                try { ViewModels.MainViewModel.Instance?.AudioService?.SetPlaybackSpeed(snapshot.PlaybackSpeed); } catch { }
                try { ViewModels.MainViewModel.Instance?.AudioService?.SetDirectAudioMode(snapshot.DirectAudioMode); } catch { }
                try { NetworkService.NotifyProxySettingsChanged(); } catch { }
                RefreshAppearancePreview();
            }
        }
        catch { /* Safe fallback */ }
        HideSaveBar();
    }

    private void Category_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string category name navigate; others are ignored.
        if (sender is Button btn && btn.Tag is string cat)
        {
            NavigationIconMotion.Pulse(btn);
            NavigateToCategory(cat);
        }
    }

    private void UpdateVkStatus()
    {
        // Returns when the status text blocks are not available.
        if (TxtVkStatus == null || TxtVkAction == null) return;

        // "EN" selects English text; any other language uses Russian.
        bool en = LocalizationService.CurrentLanguage == "EN";
        if (VkAuthService.IsConnected)
        {
            // A connected account with a blank display name gets a generic connected message
            // instead of a name.
            var account = string.IsNullOrWhiteSpace(VkAuthService.DisplayName)
                ? (en ? "VK account connected" : "Аккаунт VK подключён")
                : (en ? "Connected as " : "Подключён аккаунт: ") + VkAuthService.DisplayName;
            TxtVkStatus.Text = account;
            TxtVkAction.Text = en ? "Disconnect" : "Отключить";
        }
        else
        {
            TxtVkStatus.Text = en
                ? "Sign in to use vk music recommendations and personal tracks."
                : "Войдите, чтобы использовать рекомендации и личные треки vk музыки.";
            TxtVkAction.Text = en ? "Connect" : "Подключить";
        }
    }
}
