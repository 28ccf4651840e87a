/*
 * Drives the main window's side navigation, the up-next queue panel, the profile badge and the
 * notification controls, all reading from the shared view model `_vm` and the static `AuthService`
 * and `NotificationService`. Sidebar playlist buttons are rebuilt from `_vm.MyPlaylists`; a click
 * stores the chosen playlist in `_vm.SelectedPlaylist` before calling `NavigateTo`. The queue
 * panel binds to `_upNextTracks`, a copy of `_vm.Queue` without the current track. A drag reorder
 * writes that copy back into `_vm.Queue` with the current track first. Profile, broadcast and bell
 * handlers only switch visibility, text and images on named XAML elements.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using Microsoft.UI.Xaml.Input;

namespace SoundyNative;

public sealed partial class MainWindow
{
    /// <summary>
    /// Clears the container before adding buttons, so repeated calls replace the list instead of
    /// appending duplicates.
    /// </summary>
    public void UpdateUserPlaylists()
    {
        UserPlaylistsContainer.Children.Clear();

        foreach (var pl in _vm.MyPlaylists)
        {
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 154, 155, 163)),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(9, 5, 12, 5),
                BorderThickness = new Thickness(0),
                RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5)
            };
            // The shared Click handler reads the playlist back from Tag rather than from the loop
            // variable, and ignores clicks whose Tag is not a Playlist.
            btn.Tag = pl;

            // The group holds a ScaleTransform at index 0 and a TranslateTransform at index 1,
            // both starting at identity; the 0.5, 0.5 origin makes scaling grow from the button's
            // centre.
            var transforms = new Microsoft.UI.Xaml.Media.TransformGroup();
            transforms.Children.Add(new Microsoft.UI.Xaml.Media.ScaleTransform { ScaleX = 1, ScaleY = 1 });
            transforms.Children.Add(new Microsoft.UI.Xaml.Media.TranslateTransform { X = 0, Y = 0 });
            btn.RenderTransform = transforms;

            btn.PointerEntered += SideBtn_PointerEntered;
            btn.PointerExited += SideBtn_PointerExited;
            btn.PointerPressed += SideBtn_PointerPressed;
            btn.PointerReleased += SideBtn_PointerReleased;

            btn.Click += (s, e) =>
            {
                if (s is Button b && b.Tag is Playlist p)
                {
                    _vm.SelectedPlaylist = p;
                    NavigateTo("Playlist");
                }
            };

            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            
            // Picks the playlist's own cover when it is not blank, otherwise the first track's
            // cover, otherwise "". For example, a blank CoverUrl with no tracks gives "", so only
            // the note icon is shown.
            var cover = string.IsNullOrWhiteSpace(pl.CoverUrl) ? (pl.Tracks.FirstOrDefault()?.CoverUrl ?? "") : pl.CoverUrl;
            var iconContainer = new Grid { Width = 30, Height = 30 };
            
            // Default fallback icon
            var defaultIcon = new Controls.SfIcon
            {
                Symbol = Controls.SfSymbol.MusicNote,
                Size = 14,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 128)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The icon goes in first and the image later in the same Grid, so the image draws on
            // top and the note shows through until a cover appears.
            iconContainer.Children.Add(defaultIcon);

            if (!string.IsNullOrWhiteSpace(cover))
            {
                var img = new Microsoft.UI.Xaml.Controls.Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
                iconContainer.Children.Add(img);
                // The decode width of 60 is twice the 30-pixel box the image fills.
                Services.CoverCacheService.SetCover(img, cover, decodeWidth: 60);
            }

            var iconBorder = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(7),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255)),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(20, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Child = iconContainer
            };
            inner.Children.Add(iconBorder);
            
            inner.Children.Add(new TextBlock { Text = pl.Title, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            
            btn.Content = inner;
            // Adjust paddings to fit icon cleanly
            btn.Padding = new Thickness(8, 6, 12, 6);
            
            UserPlaylistsContainer.Children.Add(btn);
        }
    }

    private void UpdateQueueList()
    {
        // The collection is emptied before the null check, so a missing view model or queue leaves
        // the panel with no stale items.
        _upNextTracks.Clear();
        if (_vm == null || _vm.Queue == null) return;

        // Ensure ListView explicitly owns this ObservableCollection.
        if (UpNextQueueList != null && !ReferenceEquals(UpNextQueueList.ItemsSource, _upNextTracks))
        {
            UpNextQueueList.ItemsSource = _upNextTracks;
        }

        // Any entry that compares equal to CurrentTrack under != is skipped, so repeated copies of
        // the current track are also left out. ToList takes a snapshot before the collection is
        // filled.
        var upNext = _vm.Queue.Where(t => t != _vm.CurrentTrack).ToList();
        foreach (var t in upNext)
        {
            _upNextTracks.Add(t);
        }

        // The empty-state text and the list always take opposite visibility.
        if (QueueUpNextEmpty != null)
            QueueUpNextEmpty.Visibility = _upNextTracks.Count == 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        if (UpNextQueueList != null)
            UpNextQueueList.Visibility = _upNextTracks.Count == 0 ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

        if (_vm.CurrentTrack != null)
        {
            Services.CoverCacheService.SetCover(QueueNowCover, _vm.CurrentTrack.CoverUrl, decodeWidth: 120);
            QueueNowTitle.Text = _vm.CurrentTrack.Title ?? "";
            QueueNowArtist.Text = _vm.CurrentTrack.Artist ?? "";
            QueueNowProgress.Value = _vm.Progress;
        }

        // Durations outside the open range of 0 to 36000 seconds count as 180. For example, 200 s,
        // 0 s and 40000 s give 200+180+180 = 560, and 560/60 rounds down to 9 minutes. The sum
        // covers the whole queue, including the current track.
        var totalSeconds = _vm.Queue.Sum(t => t.Duration.TotalSeconds > 0 && t.Duration.TotalSeconds < 36000 ? (int)t.Duration.TotalSeconds : 180);
        // Math.Max keeps the minutes at 1 or more, so an empty queue reads "0 треков · 1 мин".
        QueueHeaderSubtitle.Text = $"{_vm.Queue.Count} треков · {Math.Max(1, totalSeconds / 60)} мин";
    }

    private void QueueItemRemove_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is Track track)
        {
            _vm.RemoveFromQueue(track);
            // The panel is rebuilt after removal because `_upNextTracks` is a copy, not a live
            // view of the queue.
            UpdateQueueList();
        }
    }

    private void UpNextQueueList_DragItemsCompleted(Microsoft.UI.Xaml.Controls.ListViewBase sender, Microsoft.UI.Xaml.Controls.DragItemsCompletedEventArgs args)
    {
        // Reordering drag completed. UI ObservableCollection holds rearranged items.
        // Apply changes to underlying base queue.
        if (_vm == null || _vm.Queue == null) return;
        // Rebuilds the queue as the current track followed by the dragged order, so the current
        // track ends up first even if it sat elsewhere before.
        var current = _vm.CurrentTrack;
        _vm.Queue.Clear();
        if (current != null) _vm.Queue.Add(current);
        foreach (var track in _upNextTracks)
        {
            _vm.Queue.Add(track);
        }
    }

    private void QueueItem_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is Grid grid)
        {
            // The actions panel is shown and hidden through Opacity rather than Visibility, so
            // hovering never changes the row's layout.
            grid.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(16, 255, 255, 255));
            var actionsPanel = (StackPanel)grid.FindName("QueueItemActions");
            if (actionsPanel != null)
            {
                actionsPanel.Opacity = 1;
            }
        }
    }

    private void QueueItem_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is Grid grid)
        {
            grid.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
            var actionsPanel = (StackPanel)grid.FindName("QueueItemActions");
            if (actionsPanel != null)
            {
                actionsPanel.Opacity = 0;
            }
        }
    }

    private void HandleNavClick(object sender, string page)
    {
        NavigateTo(page);
    }

    private void NavHome_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => HandleNavClick(sender, "Home");
    private void NavDiscover_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => HandleNavClick(sender, "Discover");
    /// <summary>
    /// Search toggles the spotlight overlay instead of navigating. If AppSpotlight is null, nothing
    /// happens.
    /// </summary>
    private void NavSearch_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => AppSpotlight?.Toggle();
    private void NavLibrary_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => HandleNavClick(sender, "Library");
    private void NavLiked_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Builds a new playlist on each click. ToList copies the liked tracks, so likes changed
        // afterwards appear only after the next click.
        _vm.SelectedPlaylist = new Models.Playlist 
        { 
            Id = "pl_liked", 
            Title = "любимые треки", 
            CoverUrl = "ms-appx:///Assets/liked_cover.png", 
            TrackCount = _vm.LikedTracks.Count, 
            Tracks = _vm.LikedTracks.ToList() 
        };
        HandleNavClick(sender, "Playlist");
        HighlightSideNav(SideLikedBtn);
    }
    private void NavLostMedia_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => HandleNavClick(sender, "LostMedia");
    private void NavHistory_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => HandleNavClick(sender, "History");
    private void NavSettings_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => HandleNavClick(sender, "Settings");

    private void NavProfile_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Navigation happens first. When signed out, a new AuthWindow is also opened on every
        // click.
        HandleNavClick(sender, "Profile");

        // If user is not signed in, show the auth window
        if (!AuthService.IsSignedIn)
        {
            var authWindow = new Views.AuthWindow();
            authWindow.Activate();
        }
    }

    private void UpdateProfileBadge()
    {
        var user = AuthService.Current;
        // Uses DisplayName when it is not blank, otherwise Email, and "" when no user is signed
        // in.
        var name = user == null
            ? ""
            : string.IsNullOrWhiteSpace(user.DisplayName)
                ? user.Email
                : user.DisplayName;
        // Takes the first character, upper-cased with invariant rules, so "anna" becomes "A". An
        // empty name gives "", which shows the fallback icon.
        var initial = name.Length > 0
            ? name.Substring(0, 1).ToUpperInvariant()
            : "";
        Microsoft.UI.Xaml.Media.Imaging.BitmapImage? avatarImage = null;
        var avatarUrl = AuthService.ResolveAvatarUrl(user?.AvatarUrl);
        // Only absolute URIs are loaded. A blank or relative URL leaves avatarImage null, which
        // clears any previous avatar below.
        if (!string.IsNullOrWhiteSpace(avatarUrl) && Uri.TryCreate(avatarUrl, UriKind.Absolute, out var uri))
        {
            try
            {
                avatarImage = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(uri)
                {
                    DecodePixelWidth = 64
                };
            }
            catch (Exception ex)
            {
                // A failure is logged and the badges are still updated, just without an avatar.
                App.AppLog("Topbar avatar could not be loaded: " + ex.Message);
            }
        }

        if (OnlineBadge != null)
        {
            OnlineBadge.Visibility = AuthService.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        }

        if (TopNavProfileBtn != null)
        {
            TopNavProfileInitial.Text = initial;
            // The initial and the generic icon are always shown one at a time, so exactly one of
            // them is visible.
            TopNavProfileInitial.Visibility = initial.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            TopNavProfileIcon.Visibility = initial.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
            TopNavProfileAvatar.Source = avatarImage;
        }

        // The top-bar badge repeats the nav badge and also owns its own online indicator.
        if (TopBarProfileBtn != null)
        {
            TopBarProfileInitial.Text = initial;
            TopBarProfileInitial.Visibility = initial.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            TopBarProfileIcon.Visibility = initial.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
            TopBarProfileAvatar.Source = avatarImage;
            TopBarOnlineBadge.Visibility = AuthService.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void SidebarToggle_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _vm.ToggleSidebar();
    }

    private void UpdateNotificationCreatorVisibility()
    {
        if (BtnCreateBroadcast != null)
        {
            // The broadcast button is shown only to creators and collapsed for everyone else.
            BtnCreateBroadcast.Visibility = AuthService.IsCreator ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ClearNotifications_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Marks everything read and hides the bell dot. Opening the flyout below also marks
        // everything read but leaves the dot unchanged.
        Services.NotificationService.MarkAllAsRead();
        if (TopBarBellDot != null)
        {
            TopBarBellDot.Visibility = Visibility.Collapsed;
        }
    }

    private void NotificationsFlyout_Opened(object sender, object e)
    {
        Services.NotificationService.MarkAllAsRead();
    }

    private void BtnCreateBroadcast_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (BroadcastComposerPanel != null)
        {
            // Each click flips the composer. The title box takes focus only when the panel has
            // just opened.
            BroadcastComposerPanel.Visibility = BroadcastComposerPanel.Visibility == Visibility.Visible 
                ? Visibility.Collapsed 
                : Visibility.Visible;

            if (BroadcastComposerPanel.Visibility == Visibility.Visible && TxtBroadcastTitle != null)
            {
                TxtBroadcastTitle.Focus(FocusState.Programmatic);
            }
        }
    }

    private void BtnBroadcastCancel_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (BroadcastComposerPanel != null)
        {
            BroadcastComposerPanel.Visibility = Visibility.Collapsed;
        }
        // Cancelling clears both fields, so the next opening starts empty.
        if (TxtBroadcastTitle != null) TxtBroadcastTitle.Text = "";
        if (TxtBroadcastContent != null) TxtBroadcastContent.Text = "";
    }

    private void OnNewNotificationReceived(Models.NotificationItem notif)
    {
        // The toast is shown first, then the bell dot is set visible until notifications are
        // cleared.
        ShowNotificationToast(notif.Title, notif.Message);
        if (TopBarBellDot != null)
        {
            TopBarBellDot.Visibility = Visibility.Visible;
        }
    }
}
