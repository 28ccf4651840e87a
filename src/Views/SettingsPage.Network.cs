/*
 * Backs the network and account parts of the settings page, plus the equalizer reset button. The
 * zapret handlers write each edit into SettingsService.Settings and call MarkDirty, and they
 * restart ZapretService where the change affects a running instance. The _isInitializing flag
 * keeps these handlers from writing settings while the page fills its controls, and
 * _zapretStratInit does the same while the strategy list is rebuilt. The SoundCloud flow links the
 * account through a browser, then imports likes and playlists. _scBusy blocks overlapping link or
 * import runs and keeps RefreshScAccountAsync from overwriting their progress text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using SoundyNative.Controls;
using SoundyNative.Services;
using Windows.UI;
using WinRT.Interop;

namespace SoundyNative.Views;

public sealed partial class SettingsPage : Page
{
    private void EqReset_Click(object sender, RoutedEventArgs e)
    {
        // The service is reset to the flat preset with zero preamp before the sliders move, so the
        // controls only mirror state the service already holds.
        EqualizerService.ApplyPreset("Flat");
        EqualizerService.ManualPreamp = 0;
        // The flag is raised only around the band loop, so handlers that read it can tell these
        // programmatic slider changes from user drags; the preamp slider below is set after it is
        // cleared.
        _suppressBandEvents = true;
        for (int i = 0; i < _eqSliders.Count; i++)
        {
            _eqSliders[i].Value = 0;
            _eqValueLabels[i].Text = FormatDb(0);
        }
        _suppressBandEvents = false;
        EqPreampSlider.Value = 0;
        EqPreampText.Text = "0.0 db";
        SelectPresetInCombo("Flat");
    }

    private void TxtZapretPath_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isInitializing) return;
        // A null Text is stored as an empty string, and surrounding spaces are stripped before
        // saving.
        SettingsService.Settings.ZapretExePath = TxtZapretPath.Text?.Trim() ?? "";
        MarkDirty();
    }

    private void TxtZapretArgs_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isInitializing) return;
        SettingsService.Settings.ZapretArgs = TxtZapretArgs.Text?.Trim() ?? "";
        MarkDirty();
    }

    private void ZapretAutoStart_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        SettingsService.Settings.ZapretAutoStart = ZapretAutoStartSwitch.IsOn;
        MarkDirty();
    }

    private void BuildZapretStrategies()
    {
        // Clearing and refilling the combo fires SelectionChanged, and this flag stops that
        // handler from saving the setting and restarting zapret for each rebuild.
        _zapretStratInit = true;
        ZapretStrategyCombo.Items.Clear();
        string previous = SettingsService.Settings.ZapretStrategy;
        // This stays 0 when the saved strategy is not found, so the first file is selected by
        // default.
        int selectedIndex = 0;
        int i = 0;
        foreach (string bat in ZapretService.GetStrategies())
        {
            // Worked example: "general (ALT).bat" becomes "general (ALT)", then "(ALT)", then
            // "ALT" after the trim. Plain "general.bat" gets the default label instead.
            string label = bat.Replace(".bat", "");
            if (label.Equals("general", StringComparison.OrdinalIgnoreCase))
                label = "general (по умолчанию)";
            else
                label = label.Replace("general ", "").Trim('(', ')', ' ');
            // Tag keeps the full file name, which is what gets saved and matched
            // case-insensitively against the stored strategy.
            ZapretStrategyCombo.Items.Add(new ComboBoxItem { Content = label, Tag = bat });
            if (string.Equals(bat, previous, StringComparison.OrdinalIgnoreCase))
                selectedIndex = i;
            i++;
        }
        // SelectedIndex is set only when there are items, because an empty list has no index 0 to
        // select.
        if (ZapretStrategyCombo.Items.Count > 0)
            ZapretStrategyCombo.SelectedIndex = selectedIndex;
        _zapretStratInit = false;
    }

    private void ZapretStrategyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || _zapretStratInit) return;
        if (ZapretStrategyCombo.SelectedItem is not ComboBoxItem item) return;
        string bat = item.Tag as string ?? "general.bat";
        SettingsService.Settings.ZapretStrategy = bat;
        MarkDirty();
        // A strategy change always calls Restart, while the ipset and game-filter handlers restart
        // only when zapret is already running.
        ZapretService.Restart();
        UpdateZapretStatusUi();
    }

    private void ZapretIpsetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        if (ZapretIpsetCombo.SelectedItem is not ComboBoxItem item) return;
        // A selected item without a string Tag falls back to "any".
        string mode = item.Tag as string ?? "any";
        SettingsService.Settings.ZapretIpsetMode = mode;
        MarkDirty();
        ZapretService.SetIpsetMode(mode);
        if (ZapretService.IsRunning)
            ZapretService.Restart();
        UpdateZapretStatusUi();
    }

    private void ZapretGameFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        if (ZapretGameFilterCombo.SelectedItem is not ComboBoxItem item) return;
        // A selected item without a string Tag falls back to "all".
        string mode = item.Tag as string ?? "all";
        SettingsService.Settings.ZapretGameFilter = mode;
        MarkDirty();
        ZapretService.SetGameFilterMode(mode);
        if (ZapretService.IsRunning)
            ZapretService.Restart();
        UpdateZapretStatusUi();
    }

    private async void BrowseZapret_Click(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // In a desktop WinUI app the picker must be tied to the main window handle before it can
        // be shown.
        InitializeWithWindow.Initialize(picker, App.WindowHandle);
        picker.FileTypeFilter.Add(".exe");
        picker.FileTypeFilter.Add(".bat");
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;
        // Setting the box text also fires TxtZapretPath_TextChanged, which saves the trimmed path
        // again unless the page is still initializing.
        TxtZapretPath.Text = file.Path;
        SettingsService.Settings.ZapretExePath = file.Path;
        var dir = Path.GetDirectoryName(file.Path);
        if (!string.IsNullOrEmpty(dir))
            SettingsService.Settings.ZapretWorkingDirectory = dir;
        MarkDirty();
        if (ZapretService.LooksLikeBatPath(file.Path))
            BuildZapretStrategies();
    }

    private void ZapretToggle_Click(object sender, RoutedEventArgs e)
    {
        if (ZapretService.IsRunning)
            ZapretService.Stop();
        else
        {
            // An error is shown only when Start fails and LastError has text. Otherwise the status
            // line is left to UpdateZapretStatusUi.
            if (!ZapretService.Start() && !string.IsNullOrEmpty(ZapretService.LastError))
                TxtZapretStatus.Text = "ошибка: " + ZapretService.LastError;
        }
        UpdateZapretStatusUi();
    }

    private void OnZapretStateChanged()
    {
        // The state-change callback may arrive off the UI thread, so the UI update is queued onto
        // this page's dispatcher.
        DispatcherQueue.TryEnqueue(UpdateZapretStatusUi);
    }

    private void UpdateZapretStatusUi()
    {
        bool running = ZapretService.IsRunning;
        bool service = ZapretService.IsWindowsServiceRunning;
        string mode = SettingsService.Settings.ZapretIpsetMode ?? "any";
        string game = SettingsService.Settings.ZapretGameFilter ?? "all";
        // Worked example: mode "any" with game filter "all" gives "any mode + TCP/UDP", and mode
        // "list" with another filter gives just "list".
        string modeLabel = mode == "any" ? "any mode" : mode;
        if (game == "all")
            modeLabel += " + TCP/UDP";

        // The controls are null-checked so this method can run before the page's controls exist.
        if (TxtZapretToggle != null)
            TxtZapretToggle.Text = running ? "Остановить" : "Запустить";
        // Status text that begins with "ошибка" is left as it is, so an error written by
        // ZapretToggle_Click is not replaced by the running or stopped text.
        if (TxtZapretStatus != null && !TxtZapretStatus.Text.StartsWith("ошибка", StringComparison.OrdinalIgnoreCase))
        {
            if (running)
                TxtZapretStatus.Text = service ? "Служба Windows (zapret) активна · " + modeLabel : "Zapret активен · " + modeLabel;
            else
                TxtZapretStatus.Text = "Zapret остановлен";
        }
    }

    private void TxtCustomProxy_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isInitializing) return;
        SettingsService.Settings.CustomProxyUrl = TxtCustomProxy.Text?.Trim() ?? "";
        MarkDirty();
        // The network service is notified on every keystroke, not only when the field loses focus.
        NetworkService.NotifyProxySettingsChanged();
    }

    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second test from starting while one is still pending.
        BtnTestConnection.IsEnabled = false;
        TestProgressRing.Visibility = Visibility.Visible;
        TestProgressRing.IsActive = true;
        TxtConnectionStatus.Text = "Проверка сетевого шлюза...";
        TxtConnectionStatus.Foreground = new SolidColorBrush(Microsoft.UI.Colors.LightGray);

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the brush and text updates
            // below require.
            var result = await NetworkService.TestConnectionAsync().ConfigureAwait(true);
            if (result.Success)
            {
                TxtConnectionStatus.Text = result.StatusText;
                TxtConnectionStatus.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
            }
            else
            {
                TxtConnectionStatus.Text = result.StatusText;
                TxtConnectionStatus.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 239, 68, 68));
            }
        }
        catch (Exception ex)
        {
            TxtConnectionStatus.Text = "Ошибка: " + ex.Message;
            TxtConnectionStatus.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 239, 68, 68));
        }
        finally
        {
            // The finally block restores the button and spinner whether the test succeeded,
            // failed, or threw.
            TestProgressRing.IsActive = false;
            TestProgressRing.Visibility = Visibility.Collapsed;
            BtnTestConnection.IsEnabled = true;
        }
    }

    private void SpotifyImport_Click(object sender, RoutedEventArgs e)
    {
        // The static flag is set before navigating so the library page can open its import view
        // when it loads.
        LibraryPage.OpenImportOnLoad = true;
        ViewModels.MainViewModel.Instance.RequestNavigation("Library");
    }

    // MARK: - аккаунт soundcloud
    private async Task RefreshScAccountAsync()
    {
        if (!SoundyNative.Services.AuthService.IsSignedIn)
        {
            // The cached status is cleared so ScAccount_Click does not offer the linked-account
            // menu to a signed-out user.
            _sc = null;
            TxtScAccountBtn.Text = "Войти в soundy";
            TxtScAccountDesc.Text = "Поиск и стриминг · войдите в soundy, чтобы подключить свой soundcloud";
            return;
        }
        _sc = await SoundCloudAccount.GetStatusAsync().ConfigureAwait(true);
        // The status is still cached, but the labels are left alone while a link or import is
        // showing progress.
        if (_scBusy) return;
        if (_sc?.Linked == true)
        {
            TxtScAccountBtn.Text = "Импорт";
            TxtScAccountDesc.Text = "Подключён аккаунт " + _sc.Username + " · лайки и плейлисты можно забрать в Медиатеку";
        }
        else
        {
            TxtScAccountBtn.Text = "Подключить";
            TxtScAccountDesc.Text = "Поиск и стриминг · войдите, чтобы забрать свои лайки и плейлисты";
        }
    }

    private async void ScAccount_Click(object sender, RoutedEventArgs e)
    {
        if (_scBusy) return;
        if (!SoundyNative.Services.AuthService.IsSignedIn)
        {
            ViewModels.MainViewModel.Instance.RequestNavigation("Profile");
            return;
        }

        // For a linked account the button opens a menu with import and unlink actions, and it does
        // not start a new link.
        if (_sc?.Linked == true)
        {
            var menu = new SoundyContextMenu { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
            var import = new SoundyContextMenuItem
            {
                Text = "Импортировать лайки и плейлисты",
                Icon = TrackContextMenuService.MenuIcon(SfSymbol.ArrowDown, false),
            };
            import.Click += async (_, _) => await ImportScAsync().ConfigureAwait(true);
            var unlink = new SoundyContextMenuItem
            {
                Text = "Отключить soundcloud",
                Icon = TrackContextMenuService.MenuIcon(SfSymbol.Xmark, true),
            };
            unlink.Click += async (_, _) =>
            {
                await SoundCloudAccount.UnlinkAsync().ConfigureAwait(true);
                // After unlinking, the status is reloaded so the button text and cached account
                // match the server.
                await RefreshScAccountAsync().ConfigureAwait(true);
            };
            menu.Items.Add(import);
            menu.Items.Add(new SoundyContextMenuSeparator());
            menu.Items.Add(unlink);
            menu.ShowAt((FrameworkElement)sender);
            return;
        }

        // Both the busy flag and the disabled button are set before the first await, so a second
        // click cannot start a parallel link.
        _scBusy = true;
        BtnScAccount.IsEnabled = false;
        try
        {
            var (started, err) = await SoundCloudAccount.StartLinkAsync().ConfigureAwait(true);
            if (!started)
            {
                TxtScAccountDesc.Text = err ?? "Не удалось открыть вход soundcloud";
                // This early return still runs the finally block. The import below is reached only
                // when linking completes.
                return;
            }
            TxtScAccountBtn.Text = "Ждём…";
            TxtScAccountDesc.Text = "Подтвердите вход в открывшемся браузере";
            var result = await SoundCloudAccount.WaitForLinkAsync().ConfigureAwait(true);
            // A null result means the browser sign-in did not finish, so the button goes back to
            // its unlinked text.
            if (result == null)
            {
                TxtScAccountDesc.Text = "Вход не завершён — попробуйте ещё раз";
                TxtScAccountBtn.Text = "Подключить";
                return;
            }
            _sc = result;
        }
        finally
        {
            _scBusy = false;
            BtnScAccount.IsEnabled = true;
        }
        // The import runs after the finally block, because ImportScAsync sets and clears _scBusy
        // itself.
        await ImportScAsync().ConfigureAwait(true);
    }

    private async Task ImportScAsync()
    {
        _scBusy = true;
        BtnScAccount.IsEnabled = false;
        TxtScAccountBtn.Text = "Импорт";
        TxtScAccountDesc.Text = "Забираем лайки и плейлисты из soundcloud…";
        try
        {
            // A failure during import shows the exception message in the description line, and the
            // button text stays "Импорт".
            var counts = await SoundCloudAccount.ImportAsync().ConfigureAwait(true);
            TxtScAccountBtn.Text = "Импорт";
            TxtScAccountDesc.Text = $"Готово: {counts.Liked} лайков, {counts.Playlists} плейлистов. Откройте Медиатеку, чтобы слушать.";
        }
        catch (Exception ex)
        {
            TxtScAccountDesc.Text = ex.Message;
            TxtScAccountBtn.Text = "Импорт";
        }
        finally
        {
            // The busy flag and button are released on every path, so a failed import can be
            // retried.
            _scBusy = false;
            BtnScAccount.IsEnabled = true;
        }
    }
}
