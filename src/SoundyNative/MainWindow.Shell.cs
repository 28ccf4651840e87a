/*
 * Switches the window between pages and reflects player state in its controls. NavigateTo puts the
 * current page on the back list, clears the forward list and then calls ShowPage. ShowPage either
 * navigates ContentFrame or reveals HomePageHost, which is shown and hidden by opacity and hit
 * testing. GoBack and GoForward move one entry between the two lists and set _navigatingHistory,
 * so NavigateTo records nothing while a history step runs. The player methods copy view-model
 * values into whichever player controls exist, and _progressUpdating keeps those copies from being
 * read back as seeks.
 */
using System;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.Views;

namespace SoundyNative;

/// <summary>
/// Навигация окна (страницы в ContentFrame, главная в HomePageHost, история назад/вперёд) и отображение
/// состояния плеера, которые вызывают остальные части MainWindow.
/// </summary>
public sealed partial class MainWindow
{
    private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Роли для консоли создателя: значение роли аккаунта и подпись.</summary>
    private static readonly (string preset, string ru)[] AdminRoles =
    {
        ("Пользователь", "Пользователь"), ("Модератор", "Модератор"),
        ("Администратор", "Администратор"), ("Владелец", "Владелец"),
    };

    /// <summary>
    /// Set only while UpdateProgress writes slider values, so ProgressSlider_ValueChanged can tell
    /// its own updates from the user dragging.
    /// </summary>
    private bool _progressUpdating;

    // ── Навигация ─────────────────────────────────────────────────────────

    /// <summary>Открывает страницу по имени: Home, Discover, Library, Playlist, History, Settings, LostMedia, Profile; Search открывает поиск.</summary>
    public void NavigateTo(string page)
    {
        // A null, empty or whitespace name does nothing at all: no history entry and no page
        // change.
        if (string.IsNullOrWhiteSpace(page)) return;
        if (page == "Search")
        {
            OpenSearch("");
            return;
        }
        // An entry is pushed only when the page actually changes, except Playlist, which adds a
        // step even when it is already current. Example: current Home, NavigateTo("Library") gives
        // back [Home] and an empty forward list; calling it again with "Library" pushes nothing.
        if (!_navigatingHistory && (page != _currentPage || page == "Playlist"))
        {
            // Only the page name is recorded; parameter and artist stay null, so going back
            // reopens the page without any data it was given.
            _navBack.Add(new NavEntry(_currentPage, null, null));
            _navForward.Clear();
        }
        ShowPage(page);
    }

    private void ShowPage(string page)
    {
        Type? pageType = page switch
        {
            "Discover" => typeof(DiscoverPage),
            "Library" => typeof(LibraryPage),
            "Playlist" => typeof(PlaylistPage),
            "History" => typeof(HistoryPage),
            "Settings" => typeof(SettingsPage),
            "LostMedia" => typeof(LostMediaPage),
            "Profile" => typeof(ProfilePage),
            _ => null,
        };
        // Unknown names return before any state changes; Home has no page type because it is shown
        // through HomePageHost rather than the frame.
        if (page != "Home" && pageType == null) return;
        if (AppSpotlight?.IsOpen == true) AppSpotlight.Hide();
        // Closing the spotlight and the artist card first keeps them from staying over the page
        // being opened.
        if (_vm.IsArtistCardOpen) CloseArtistCard_Click(null, null);

        _currentPage = page;
        bool home = page == "Home";
        // Showing Home does not navigate the frame, so the previous page stays in ContentFrame
        // under the home host.
        if (!home) ContentFrame.Navigate(pageType);
        HomePageHost.Opacity = home ? 1 : 0;
        // Hit testing follows opacity so the invisible layer cannot take clicks meant for the
        // visible one.
        HomePageHost.IsHitTestVisible = home;
        ContentFrame.Opacity = home ? 0 : 1;
        ContentFrame.IsHitTestVisible = !home;

        ResetNavButtons();
        // Playlist and Profile have no side button, so for them all side buttons are only reset
        // and none is highlighted.
        Button? sideButton = page switch
        {
            "Home" => SideHome,
            "Discover" => SideDiscover,
            "Library" => SideLibrary,
            "LostMedia" => SideLostMedia,
            "History" => SideHistoryBtn,
            "Settings" => SideSettingsBtn,
            _ => null,
        };
        if (sideButton != null) HighlightSideNav(sideButton);
        UpdateTopNavSelection(page);
    }

    public void GoBack() => StepHistory(_navBack, _navForward);

    public void GoForward() => StepHistory(_navForward, _navBack);

    /// <summary>
    /// Takes the last entry of from and records the current page at the end of to. Example: back
    /// [Home, Library] while on Discover; GoBack shows Library and leaves back [Home] and forward
    /// [Discover].
    /// </summary>
    private void StepHistory(System.Collections.Generic.List<NavEntry> from, System.Collections.Generic.List<NavEntry> to)
    {
        if (from.Count == 0) return;
        var entry = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(new NavEntry(_currentPage, null, null));
        // The finally block clears the flag even if showing the entry throws, so later NavigateTo
        // calls record history again.
        _navigatingHistory = true;
        try
        {
            // An Artist entry with a name reopens the artist card; without a name it goes to
            // ShowPage, which returns unchanged because "Artist" has no page type.
            if (entry.Page == "Artist" && !string.IsNullOrEmpty(entry.Artist)) ShowArtistCard(entry.Artist, addToTrail: false);
            else ShowPage(entry.Page);
        }
        finally { _navigatingHistory = false; }
    }

    /// <summary>Открывает поиск (Spotlight) с готовым запросом.</summary>
    public void OpenSearch(string query) => AppSpotlight?.Show(query ?? "");

    /// <summary>Подсветка активной кнопки боковой панели; остальные сбрасывает ResetNavButtons.</summary>
    private void HighlightSideNav(Button button)
    {
        if (button == null) return;
        _activeSideBtn = button;
        var white = new SolidColorBrush(Microsoft.UI.Colors.White);
        button.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255));
        button.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255));
        button.Foreground = white;
        button.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        // Icon and text children are recoloured directly, because a foreground set on a child
        // overrides the one inherited from the button.
        if (button.Content is Panel panel)
            foreach (var child in panel.Children)
            {
                if (child is SfIcon icon) icon.Foreground = white;
                else if (child is TextBlock text) text.Foreground = white;
            }
    }

    /// <summary>Прокрутка и стрелки полок для страниц, которые появляются в ContentFrame.</summary>
    private void AttachNavigationBehaviors(FrameworkElement root)
    {
        LiquidScroll.AttachTree(root);
        ShelfNavigation.AttachTree(root);
    }

    /// <summary>Боковые кнопки мыши: X1 — назад, X2 — вперёд.</summary>
    private void RootElement_SideButtons(object sender, PointerRoutedEventArgs e)
    {
        // Positions are not used, only which buttons are pressed, so the point is taken relative
        // to the window.
        var props = e.GetCurrentPoint(null).Properties;
        if (props.IsXButton1Pressed) GoBack();
        else if (props.IsXButton2Pressed) GoForward();
        else return;
        e.Handled = true;
    }

    // ── Плеер ─────────────────────────────────────────────────────────────

    private void UpdatePlayState()
    {
        bool playing = _vm.IsPlaying;
        var symbol = playing ? SfSymbol.Pause : SfSymbol.Play;
        if (PlayerPlayPauseIcon != null) PlayerPlayPauseIcon.Symbol = symbol;
        if (FsPlayPauseIcon != null) FsPlayPauseIcon.Symbol = symbol;
        if (StandByVisualizer != null) StandByVisualizer.IsActive = playing;
        // Storyboards are paused and resumed rather than stopped, so cover animations continue
        // from where they halted.
        foreach (var sb in _coverVizStoryboards)
        {
            if (playing) sb.Resume();
            else sb.Pause();
        }
    }

    private void UpdateProgress()
    {
        // Setting a slider Value raises ValueChanged; without this flag each progress tick would
        // call SeekToPercent with the position just read. The finally block clears it even if a
        // setter throws.
        _progressUpdating = true;
        try
        {
            var value = _vm.Progress;
            if (PlayerProgressSlider != null) PlayerProgressSlider.Value = value;
            if (FsProgressSlider != null) FsProgressSlider.Value = value;
            if (PlayerThinProgress != null) PlayerThinProgress.Value = value;
            if (QueueNowProgress != null) QueueNowProgress.Value = value;
        }
        finally { _progressUpdating = false; }
    }

    /// <summary>Перемотка: пользователь двигает ползунок прогресса (0–100).</summary>
    private void ProgressSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // No seek is made without a current track; e.NewValue is passed as a percentage.
        if (_progressUpdating || _vm?.CurrentTrack == null) return;
        _vm.SeekToPercent(e.NewValue);
    }

    private void UpdateTimeUi()
    {
        if (FsCurrentTimeText != null) FsCurrentTimeText.Text = _vm.CurrentTimeStr;
        if (FsDurationText != null) FsDurationText.Text = _vm.DurationStr;
        if (StandByCenterTime != null) StandByCenterTime.Text = _vm.CurrentTimeStr;
        if (StandByDurationText != null) StandByDurationText.Text = _vm.DurationStr;
    }

    /// <summary>Размытые фоны полноэкранного плеера и StandBy до того, как готова обложка трека.</summary>
    private void SetupPlayerBlurOverlays()
    {
        // Only an empty Source is filled, so a cover already set is never replaced by the
        // placeholder.
        if (FsBlurredBackground != null && FsBlurredBackground.Source == null) FsBlurredBackground.Source = PlaceholderBlur;
        if (StandByBlurredBg != null && StandByBlurredBg.Source == null) StandByBlurredBg.Source = PlaceholderBlur;
    }

    /// <summary>
    /// Вид плеера: Minimal — без обложки в плеере и с тонкой полосой прогресса; Compact — с тонкой полосой;
    /// Immersive — полный размытый фон в полноэкранном режиме; Focus — без фона; Classic — как обычно.
    /// </summary>
    public void ApplyPlayerViewMode(string mode)
    {
        // Minimal hides the cover and uses the thin bar, Compact keeps the cover with the thin
        // bar, and any other mode shows the cover and the full slider. The blur opacity is 1 for
        // Immersive, 0 for Focus and 0.6 otherwise.
        bool thin = mode is "Minimal" or "Compact";
        if (PlayerCover != null) PlayerCover.Visibility = mode == "Minimal" ? Visibility.Collapsed : Visibility.Visible;
        if (PlayerProgressSlider != null) PlayerProgressSlider.Visibility = thin ? Visibility.Collapsed : Visibility.Visible;
        if (PlayerThinProgress != null) PlayerThinProgress.Visibility = thin ? Visibility.Visible : Visibility.Collapsed;
        if (FsBlurredBackground != null) FsBlurredBackground.Opacity = mode switch { "Immersive" => 1.0, "Focus" => 0.0, _ => 0.6 };
    }

    /// <summary>Плеер без трека.</summary>
    private void ShowIdlePlayerState()
    {
        if (PlayerTitle != null) PlayerTitle.Text = "Ничего не играет";
        if (PlayerArtist != null) PlayerArtist.Text = "";
        if (PlayerCover != null) PlayerCover.Source = null;
        if (FsTitle != null) FsTitle.Text = "";
        if (FsArtist != null) FsArtist.Text = "";
        _vm.Progress = 0; // the view model's change notice moves the progress bars
        UpdateTimeUi();
        UpdatePlayState();
    }

    /// <summary>Мини-плеер выезжает снизу, когда есть трек, и уезжает, когда его нет.</summary>
    private void AnimatePlayerPill(bool show)
    {
        if (PlayerPillContainer == null) return;
        // The pill is made visible before it fades in; hiding only fades and slides it down by 80,
        // and Visibility is left Visible.
        if (show) PlayerPillContainer.Visibility = Visibility.Visible;
        FadeElement(PlayerPillContainer, PlayerPillContainer.Opacity, show ? 1 : 0, 220);
        if (PlayerPillTrans != null) AnimateDouble(PlayerPillTrans, "Y", show ? 0 : 80, 260);
    }

    /// <summary>Круглая кнопка действия в карточке трека (скачать, нравится, ещё).</summary>
    private static Button MakeFlyoutActionButton(SfSymbol symbol, string tooltip)
    {
        // A 16 corner radius on a 32 by 32 button makes it round.
        var button = new Button
        {
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Content = new SfIcon { Symbol = symbol, Size = 14, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 145, 145, 152)) },
        };
        ToolTipService.SetToolTip(button, tooltip);
        return button;
    }

    // ── Вход при первом запуске и правка новостей ─────────────────────────

    private void ShowOnbError(string text)
    {
        OnbErrorText.Text = text;
        OnbError.Visibility = Visibility.Visible;
    }

    private TextBox? editTitleBox;
    private TextBox? editContentBox;
    private CheckBox? editChkPin;
    private Button? btnSaveEdit;

    /// <summary>Сохраняет правку новости создателем.</summary>
    private async void SaveEdit_Click(object sender, RoutedEventArgs e)
    {
        var id = _editingNotificationId;
        // Nothing is sent unless an item is being edited and both edit boxes exist.
        if (string.IsNullOrEmpty(id) || editTitleBox == null || editContentBox == null) return;
        // The button is disabled while the request runs, and re-enabled only when saving fails so
        // the user can retry.
        if (btnSaveEdit != null) btnSaveEdit.IsEnabled = false;
        // Title and content are trimmed; an unchecked or indeterminate pin box sends false.
        var (ok, error) = await NotificationService.EditNotificationAsync(id, editTitleBox.Text.Trim(), editContentBox.Text.Trim(), editChkPin?.IsChecked == true);
        if (!ok)
        {
            if (btnSaveEdit != null) btnSaveEdit.IsEnabled = true;
            ShowNotificationToast("Новость не сохранена", error ?? "Попробуйте ещё раз");
            return;
        }
        // Clearing the id ends edit mode before the notification list is rebuilt.
        _editingNotificationId = null;
        UpdateNotificationsUi();
    }

    // ── Подтверждение удаления новости (panesGrid) ────────────────────────

    private NotificationItem? PendingDeleteNotification;

    /// <summary>Прячет все панели panesGrid.</summary>
    private void HideAllPanels()
    {
        // Only the children are collapsed; panesGrid itself stays visible until
        // p_trash_cancel_Click collapses it.
        foreach (var pane in panesGrid.Children) pane.Visibility = Visibility.Collapsed;
    }

    /// <summary>Оставлять ли список уведомлений открытым, пока показана панель; false — закрыть его.</summary>
    private void _SetKeepInTrayForAlert(bool keep)
    {
        // Passing true changes nothing; only false hides the flyout.
        if (!keep) NotificationsFlyout.Hide();
    }

    private async void p_trash_del_Click(object sender, RoutedEventArgs e)
    {
        if (PendingDeleteNotification is not { } n) return;
        // Both buttons are dimmed and made unclickable for the duration of the delete, so it
        // cannot be started twice.
        p_trash_del.Opacity = p_trash_cancel.Opacity = 0.5;
        p_trash_del.IsHitTestVisible = p_trash_cancel.IsHitTestVisible = false;
        await NotificationService.DeleteNotificationAsync(n.Id);
        // The cancel handler is reused to clear the pending item and hide the panels before the
        // list is refreshed.
        p_trash_cancel_Click(sender, e);
        UpdateNotificationsUi();
    }

    private void p_trash_cancel_Click(object sender, RoutedEventArgs e)
    {
        PendingDeleteNotification = null;
        HideAllPanels();
        panesGrid.Visibility = Visibility.Collapsed;
    }
}
