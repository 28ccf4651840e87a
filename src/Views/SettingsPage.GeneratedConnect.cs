using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using SoundyNative.Controls;

namespace SoundyNative.Views
{
    public sealed partial class SettingsPage
    {
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [System.Diagnostics.DebuggerNonUserCode]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 2:
                this.SettingsRoot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 3:
                this.SettingsContentScroller = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 4:
                this.SaveBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 5:
                this.SaveBarTrans = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.TranslateTransform>(target);
                break;
            case 6:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ResetSettings_Click;
                break;
            case 7:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.SaveSettings_Click;
                break;
            case 8:
                this.SettingsContentHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 9:
                this.SettingsHomePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 10:
                this.SettingsDetailSurface = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 11:
                this.SecGeneral = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 12:
                this.SecMyWave = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 13:
                this.SecServices = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 14:
                this.SecPlayback = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 15:
                this.SecEqualizer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 16:
                this.SecAppearance = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 17:
                this.SecHomeScreen = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 18:
                this.SecEffects = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 19:
                this.SecInterface = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 20:
                this.SecNetwork = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 21:
                this.SecAccount = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 22:
                this.SecOutputDevice = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 23:
                this.SecNotifications = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 24:
                this.SecPrivacy = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 25:
                this.SecIntegrations = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 26:
                this.SecStartup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 27:
                this.SecStorage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 28:
                this.SecShortcuts = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 29:
                this.SecAbout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 30:
                this.TxtSecAbout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 31:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.DownloadAndroid_Click;
                break;
            case 32:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.CheckUpdates_Click;
                break;
            case 33:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ShowLicenses_Click;
                break;
            case 34:
                this.TxtSecShortcutsIntro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 35:
                this.ShortcutsActionButtons = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 36:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ShortcutAction_Click;
                break;
            case 37:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ShortcutAction_Click;
                break;
            case 38:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ShortcutAction_Click;
                break;
            case 39:
                this.ShortcutsPlaybackActionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 40:
                this.ShortcutsFullscreenActionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 41:
                this.ShortcutsSearchActionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 42:
                this.ShortcutsPlaybackTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 43:
                this.ShortcutsSearchTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 44:
                this.ShortcutsWindowTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 45:
                this.ShortcutEscapeLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 46:
                this.ShortcutFullscreenLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 47:
                this.ShortcutBackLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 48:
                this.ShortcutSettingsLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 49:
                this.ShortcutSearchLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 50:
                this.ShortcutSpaceLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 51:
                this.TxtSecStorageIntro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 52:
                this.StorageLocationsHeading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 53:
                this.StorageLocationsDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 54:
                this.StorageActionStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 55:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.OpenDataFolder_Click;
                break;
            case 56:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.OpenDataFolder_Click;
                break;
            case 57:
                this.StorageOpenConfigButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 58:
                this.StorageOpenDataButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 59:
                this.StorageBackupHeading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 60:
                this.StorageBackupDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 61:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ExportSettings_Click;
                break;
            case 62:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ImportSettings_Click;
                break;
            case 63:
                this.StorageImportButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 64:
                this.StorageExportButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 65:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ClearArtworkCache_Click;
                break;
            case 66:
                this.StorageClearButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 67:
                this.StorageUsageText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 68:
                this.StorageFilesText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 69:
                this.StorageArtworkTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 70:
                this.StorageArtworkDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 71:
                this.StartupIntro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 72:
                this.LaunchAtStartupSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.LaunchAtStartupSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.LaunchAtStartup_Toggled;
                break;
            case 73:
                this.TxtGeneralStartupTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 74:
                this.LaunchAtStartupStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 75:
                this.IntegrationsIntro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 76:
                this.TxtSocialIntegrationsHeading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 77:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.OpenSoundyCommunity_Click;
                break;
            case 78:
                this.OpenCommunityButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 79:
                this.DiscordPresenceSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.DiscordPresenceSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.DiscordPresence_Toggled;
                break;
            case 80:
                this.TxtDiscordPresenceTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 81:
                this.TxtDiscordPresenceDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 82:
                this.PrivacyIntro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 83:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ClearListeningHistory_Click;
                break;
            case 84:
                this.PrivacyActionStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 85:
                this.ClearListeningHistoryText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 86:
                this.ListeningHistorySwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.ListeningHistorySwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.SettingChanged;
                break;
            case 87:
                this.AccountPrivacyTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 88:
                this.AccountPrivacyDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 89:
                this.NotificationsIntro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 90:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.TestNotification_Click;
                break;
            case 91:
                this.NotificationTestStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 92:
                this.TestNotificationButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 93:
                this.NotificationsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.NotificationsSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.SettingChanged;
                break;
            case 94:
                this.AccountNotificationsTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 95:
                this.AccountNotificationsDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 96:
                this.OutputDeviceIntro = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 97:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.RefreshAudioDevices_Click;
                break;
            case 98:
                this.RefreshAudioDevicesText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 99:
                this.OutputDeviceCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.OutputDeviceCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.OutputDeviceCombo_SelectionChanged;
                break;
            case 100:
                this.OutputDeviceTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 101:
                this.OutputDeviceStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 102:
                this.BtnChangePassword = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnChangePassword).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ChangePassword_Click;
                break;
            case 103:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.OpenProfile_Click;
                break;
            case 104:
                this.TxtAccountButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 105:
                this.TxtAccountSub = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 106:
                this.TxtAccountName = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 107:
                this.AccountBadgesHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 108:
                this.TxtAccountInitial = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 109:
                this.ZapretPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 110:
                this.CustomProxyPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 111:
                this.TestProgressRing = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                break;
            case 112:
                this.BtnTestConnection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnTestConnection).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.TestConnection_Click;
                break;
            case 113:
                this.TxtConnectionStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 114:
                this.TxtCustomProxy = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                this.TxtCustomProxy.TextChanged += (global::Microsoft.UI.Xaml.Controls.TextChangedEventHandler)this.TxtCustomProxy_TextChanged;
                break;
            case 115:
                this.TxtZapretPath = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                this.TxtZapretPath.TextChanged += (global::Microsoft.UI.Xaml.Controls.TextChangedEventHandler)this.TxtZapretPath_TextChanged;
                break;
            case 116:
                this.TxtZapretArgs = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                this.TxtZapretArgs.TextChanged += (global::Microsoft.UI.Xaml.Controls.TextChangedEventHandler)this.TxtZapretArgs_TextChanged;
                break;
            case 117:
                this.BtnZapretToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnZapretToggle).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ZapretToggle_Click;
                break;
            case 118:
                this.TxtZapretToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 119:
                this.TxtZapretStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 120:
                this.ZapretAutoStartSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.ZapretAutoStartSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ZapretAutoStart_Toggled;
                break;
            case 121:
                this.ZapretGameFilterCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ZapretGameFilterCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.ZapretGameFilterCombo_SelectionChanged;
                break;
            case 122:
                this.ZapretIpsetCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ZapretIpsetCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.ZapretIpsetCombo_SelectionChanged;
                break;
            case 123:
                this.ZapretStrategyCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ZapretStrategyCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.ZapretStrategyCombo_SelectionChanged;
                break;
            case 124:
                this.BtnBrowseZapret = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnBrowseZapret).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.BrowseZapret_Click;
                break;
            case 125:
                this.ProxyModeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ProxyModeCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.ProxyModeCombo_SelectionChanged;
                break;
            case 126:
                this.TxtSecNetwork = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 127:
                this.DensityCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 128:
                this.BlurCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 129:
                this.IdleTimeoutCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.IdleTimeoutCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.IdleTimeoutCombo_SelectionChanged;
                break;
            case 130:
                this.PlayerStyleCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 131:
                this.SidebarCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 132:
                this.NavLayoutCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.NavLayoutCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.NavLayoutCombo_SelectionChanged;
                break;
            case 133:
                this.EffectsAnimatedCoversSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.EffectsAnimatedCoversSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.EffectsSetting_Changed;
                break;
            case 134:
                this.EffectsEqualizerSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.EffectsEqualizerSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.EffectsSetting_Changed;
                break;
            case 135:
                this.EffectsSmoothTransitionsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.EffectsSmoothTransitionsSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.EffectsSetting_Changed;
                break;
            case 136:
                this.EffectsParallaxSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.EffectsParallaxSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.EffectsSetting_Changed;
                break;
            case 137:
                this.EffectsBlurCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.EffectsBlurCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.EffectsSetting_Changed;
                break;
            case 138:
                this.EffectsAnimCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.EffectsAnimCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.EffectsSetting_Changed;
                break;
            case 139:
                this.HomeShowDurationSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.HomeShowDurationSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.HomeCardSetting_Changed;
                break;
            case 140:
                this.HomeShowDescSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.HomeShowDescSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.HomeCardSetting_Changed;
                break;
            case 141:
                this.HomeGridDensityCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.HomeGridDensityCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.HomeCardSetting_Changed;
                break;
            case 142:
                this.HomeCoverAspectCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.HomeCoverAspectCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.HomeCardSetting_Changed;
                break;
            case 143:
                this.HomeCardRadiusCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.HomeCardRadiusCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.HomeCardSetting_Changed;
                break;
            case 144:
                this.HomeColumnsCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.HomeColumnsCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.HomeCardSetting_Changed;
                break;
            case 145:
                this.HomeCardSizeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.HomeCardSizeCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.HomeCardSetting_Changed;
                break;
            case 146:
                this.AppearancePreviewFrame = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 147:
                this.AppearancePreviewRadius = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 148:
                this.AppearancePreviewAccent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
                break;
            case 149:
                this.AppearancePreviewAccentHex = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 150:
                this.AppearancePreviewPreset = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 151:
                this.AppearancePreviewTheme = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 152:
                this.AppearancePreviewCoverBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 153:
                this.AppearancePreviewPlay = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 154:
                this.AppearancePreviewTransportIcon = global::WinRT.CastExtensions.As<global::SoundyNative.Controls.SfIcon>(target);
                break;
            case 155:
                this.AppearancePreviewProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 156:
                this.AppearancePreviewTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 157:
                this.AppearancePreviewArtist = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 158:
                this.AppearancePreviewCover = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 159:
                this.AppearancePresetsSection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 160:
                this.AppearancePaletteSection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 161:
                this.AppearanceBackgroundSection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 162:
                this.AppearancePlayerSection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 163:
                this.PlayerViewModeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.PlayerViewModeCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.PlayerViewModeCombo_SelectionChanged;
                break;
            case 164:
                this.CustomBgPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 165:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.BrowseCustomBg_Click;
                break;
            case 166:
                this.TxtCustomBgPath = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 167:
                this.BgIntensitySlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.BgIntensitySlider).ValueChanged += (global::Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventHandler)this.BgIntensitySlider_ValueChanged;
                break;
            case 168:
                this.TxtBgIntensityVal = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 169:
                this.BgTypeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.BgTypeCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.BgTypeCombo_SelectionChanged;
                break;
            case 170:
                this.TextSizeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.TextSizeCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.TextSizeCombo_SelectionChanged;
                break;
            case 171:
                this.InterfaceDensityCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.InterfaceDensityCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.InterfaceDensityCombo_SelectionChanged;
                break;
            case 172:
                this.BorderRadiusCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.BorderRadiusCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.BorderRadiusCombo_SelectionChanged;
                break;
            case 173:
                this.ContrastCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ContrastCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.ContrastCombo_SelectionChanged;
                break;
            case 174:
                this.AccentIntensityCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.AccentIntensityCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.AccentIntensityCombo_SelectionChanged;
                break;
            case 175:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.PresetPure_Click;
                break;
            case 176:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.PresetMidnight_Click;
                break;
            case 177:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.PresetStudio_Click;
                break;
            case 178:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.PresetVibrant_Click;
                break;
            case 179:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.PresetMono_Click;
                break;
            case 180:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.PresetAmbient_Click;
                break;
            case 181:
                this.CardPresetAmbient = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 182:
                this.CardPresetMono = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 183:
                this.CardPresetVibrant = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 184:
                this.CardPresetStudio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 185:
                this.CardPresetMidnight = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 186:
                this.CardPresetPure = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 187:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.CreateCustomStyle_Click;
                break;
            case 188:
                this.AutoEqStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 189:
                this.AutoEqSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.AutoEqSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.AutoEq_Toggled;
                break;
            case 190:
                this.EqPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 191:
                this.EqResetBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.EqResetBtn).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.EqReset_Click;
                break;
            case 192:
                this.EqPreampSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.EqPreampSlider).ValueChanged += (global::Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventHandler)this.EqPreamp_ValueChanged;
                break;
            case 193:
                this.EqPreampText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 194:
                this.EqBandsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 195:
                this.EqEnableSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.EqEnableSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.EqEnable_Toggled;
                break;
            case 196:
                this.EqPresetCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.EqPresetCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.EqPreset_SelectionChanged;
                break;
            case 197:
                this.TxtSecPlayback = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 198:
                this.NormalizeSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.NormalizeSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.SettingChanged;
                break;
            case 199:
                this.TxtNormalize = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 200:
                this.CrossfadeDescription = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 201:
                this.CrossfadeSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.CrossfadeSlider).ValueChanged += (global::Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventHandler)this.CrossfadeSlider_ValueChanged;
                break;
            case 202:
                this.TxtCrossfade = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 203:
                this.CrossfadeSecText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 204:
                this.AutoplaySwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.AutoplaySwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.SettingChanged;
                break;
            case 205:
                this.TxtAutoplay = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 206:
                this.LyricsAnimCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.LyricsAnimCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.LyricsAnimCombo_SelectionChanged;
                break;
            case 207:
                this.VisualizerCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.VisualizerCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.VisualizerCombo_SelectionChanged;
                break;
            case 208:
                this.SpeedCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SpeedCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.SpeedCombo_SelectionChanged;
                break;
            case 209:
                this.DirectAudioModeSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.DirectAudioModeSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.DirectAudioMode_Toggled;
                break;
            case 210:
                this.TxtSecAudio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 211:
                this.RadioLossless = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.RadioLossless).Checked += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Quality_Checked;
                break;
            case 212:
                this.RadioHigh = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.RadioHigh).Checked += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Quality_Checked;
                break;
            case 213:
                this.RadioNormal = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.RadioNormal).Checked += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Quality_Checked;
                break;
            case 214:
                this.TxtSecServices = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 215:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.OpenLibrary_Click;
                break;
            case 216:
                this.BtnVkAccount = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnVkAccount).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.VkAccount_Click;
                break;
            case 217:
                this.TxtVkAction = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 218:
                this.TxtVkStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 219:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.SpotifyImport_Click;
                break;
            case 220:
                this.BtnScAccount = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BtnScAccount).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.ScAccount_Click;
                break;
            case 221:
                this.TxtScAccountBtn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 222:
                this.TxtScAccountDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 223:
                this.TxtGeneralRecommendationsHeading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 224:
                this.WaveLanguageCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.WaveLanguageCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.WaveLanguageCombo_SelectionChanged;
                break;
            case 225:
                this.TxtWaveLanguageTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 226:
                this.TxtWaveLanguageDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 227:
                this.TxtSecGeneral = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 228:
                this.TxtGeneralLanguageHeading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 229:
                this.LangCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.LangCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.LangCombo_SelectionChanged;
                break;
            case 230:
                this.TxtGeneralLanguageTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 231:
                this.TxtGeneralLanguageDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 232:
                this.TxtGeneralBehaviorHeading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 233:
                this.CompactSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.CompactSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.SettingChanged;
                break;
            case 234:
                this.TxtGeneralCompactTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 235:
                this.TxtGeneralCompactDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 236:
                this.ShowTipsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.ShowTipsSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.SettingChanged;
                break;
            case 237:
                this.TxtGeneralTipsTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 238:
                this.TxtGeneralTipsDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 239:
                this.AnimationsSwitch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                this.AnimationsSwitch.Toggled += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.SettingChanged;
                break;
            case 240:
                this.TxtGeneralAnimationsTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 241:
                this.TxtGeneralAnimationsDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 242:
                this.TxtGeneralAppearanceHeading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 243:
                this.InterfaceScaleSlider = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Slider>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.InterfaceScaleSlider).ValueChanged += (global::Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventHandler)this.InterfaceScaleSlider_ValueChanged;
                break;
            case 244:
                this.TxtInterfaceScaleValue = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 245:
                this.TxtGeneralScaleTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 246:
                this.TxtGeneralScaleDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 247:
                this.AccentSwatchPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 248:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.AccentSwatch_Click;
                break;
            case 249:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.AccentSwatch_Click;
                break;
            case 250:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.AccentSwatch_Click;
                break;
            case 251:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.AccentSwatch_Click;
                break;
            case 252:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.AccentSwatch_Click;
                break;
            case 253:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.AccentSwatch_Click;
                break;
            case 254:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.AccentSwatch_Click;
                break;
            case 255:
                this.AccentColorPicker = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColorPicker>(target);
                this.AccentColorPicker.ColorChanged += (global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.Controls.ColorPicker, global::Microsoft.UI.Xaml.Controls.ColorChangedEventArgs>)this.AccentColorPicker_ColorChanged;
                break;
            case 256:
                this.AccentCustomSwatch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 257:
                this.TxtGeneralAccentTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 258:
                this.TxtGeneralAccentDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 259:
                this.ThemeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ThemeCombo).SelectionChanged += (global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler)this.SettingChanged;
                break;
            case 260:
                this.TxtGeneralThemeTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 261:
                this.TxtGeneralThemeDesc = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 262:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 263:
                this.TxtSettingsHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 264:
                this.TxtSettingsSubtitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 265:
                this.SettingsDashboardGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.SettingsDashboardGrid).SizeChanged += (global::Microsoft.UI.Xaml.SizeChangedEventHandler)this.SettingsDashboardGrid_SizeChanged;
                break;
            case 266:
                this.SettingsHomeAppGroup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 267:
                this.SettingsHomeAudioGroup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 268:
                this.SettingsHomeInterfaceGroup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 269:
                this.SettingsHomeServicesGroup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 270:
                this.SettingsHomeDataGroup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 271:
                this.SettingsHomeDataHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 272:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 273:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 274:
                this.SettingsHomeStorageLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 275:
                this.SettingsHomePrivacyLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 276:
                this.SettingsHomeServicesHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 277:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 278:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 279:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 280:
                this.SettingsHomeNetworkLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 281:
                this.SettingsHomeIntegrationsLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 282:
                this.SettingsHomeServicesLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 283:
                this.SettingsHomeInterfaceHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 284:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 285:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 286:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 287:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 288:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 289:
                this.SettingsHomeShortcutsLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 290:
                this.SettingsHomeEffectsLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 291:
                this.SettingsHomeDockLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 292:
                this.SettingsHomeScreenLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 293:
                this.SettingsHomeAppearanceLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 294:
                this.SettingsHomeAudioHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 295:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 296:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 297:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 298:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 299:
                this.SettingsHomeWaveLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 300:
                this.SettingsHomeEqualizerLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 301:
                this.SettingsHomeOutputDeviceLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 302:
                this.SettingsHomePlaybackLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 303:
                this.SettingsHomeAppHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 304:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 305:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 306:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 307:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 308:
                this.SettingsHomeAboutLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 309:
                this.SettingsHomeStartupLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 310:
                this.SettingsHomeNotificationsLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 311:
                this.SettingsHomeGeneralLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 312:
                this.SettingsHomeProfileHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 313:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 314:
                this.SettingsHomeProfileName = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 315:
                this.SettingsHomeProfileDescription = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 316:
                this.SettingsHomeProfileInitial = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 317:
                this.SettingsHomeTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 318:
                this.SettingsHomeSubtitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 319:
                this.SettingsDesktopNav = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 320:
                this.LegacySettingsNavigation = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 321:
                this.SettingsPageTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 322:
                this.SettingsPrimaryNav = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 323:
                this.SettingsSubNavHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 324:
                this.SettingsTabAbout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsTabAbout).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 325:
                this.SettingsLabelAbout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 326:
                this.SettingsSidebarGroup = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 327:
                this.SettingsSubNavSound = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 328:
                this.SettingsSubNavInterface = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 329:
                this.SettingsSubNavServices = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 330:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 331:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 332:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 333:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 334:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 335:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 336:
                this.SettingsTabGeneral = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsTabGeneral).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 337:
                this.SettingsTabSound = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsTabSound).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 338:
                this.SettingsTabInterface = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsTabInterface).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 339:
                this.SettingsTabServices = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsTabServices).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 340:
                this.SettingsTabProfile = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SettingsTabProfile).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 341:
                this.SettingsLabelProfile = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 342:
                this.SettingsLabelServices = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 343:
                this.SettingsLabelInterface = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 344:
                this.SettingsLabelSound = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 345:
                this.SettingsLabelGeneral = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 346:
                this.SettingsDesktopServicesHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 347:
                this.DesktopNavServices = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavServices).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 348:
                this.DesktopNavNetwork = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavNetwork).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 349:
                this.DesktopNavNetworkText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 350:
                this.DesktopNavServicesText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 351:
                this.SettingsDesktopInterfaceHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 352:
                this.DesktopNavAppearance = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavAppearance).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 353:
                this.DesktopNavHomeScreen = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavHomeScreen).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 354:
                this.DesktopNavInterface = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavInterface).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 355:
                this.DesktopNavEffects = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavEffects).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 356:
                this.DesktopNavEffectsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 357:
                this.DesktopNavInterfaceText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 358:
                this.DesktopNavHomeScreenText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 359:
                this.DesktopNavAppearanceText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 360:
                this.SettingsDesktopAppHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 361:
                this.DesktopNavGeneral = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavGeneral).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 362:
                this.DesktopNavPlayback = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavPlayback).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 363:
                this.DesktopNavEqualizer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavEqualizer).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 364:
                this.DesktopNavAbout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavAbout).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 365:
                this.DesktopNavAboutText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 366:
                this.DesktopNavEqualizerText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 367:
                this.DesktopNavPlaybackText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 368:
                this.DesktopNavGeneralText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 369:
                this.SettingsDesktopProfileHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 370:
                this.DesktopNavAccount = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DesktopNavAccount).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 371:
                this.DesktopNavAccountText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 372:
                this.SettingsDesktopTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 373:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += (global::Microsoft.UI.Xaml.RoutedEventHandler)this.Category_Click;
                break;
            case 374:
                this.SettingsDesktopProfileName = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 375:
                this.SettingsDesktopProfileDescription = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 376:
                this.SettingsDesktopProfileInitial = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            default:
                break;
            }
            this._contentLoaded = true;
        }
    }
}
