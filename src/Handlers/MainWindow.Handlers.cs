/*
 * Builds the artist page's track rows and handles the artist page and album browser controls. Each
 * row is a button that either runs a caller-supplied action or asks the view model to play or
 * toggle the track. Its inline download, like and more buttons change the Track and update their
 * own icons. Following an artist edits the followed-artists list in settings, copies the new state
 * onto matching artist objects, saves the settings and refreshes the follow button.
 * ShowAlbumBrowser animates the overlay in, fills _currentArtistReleasesList from the music API,
 * repopulates the filtered list and selects an album, and closing reverses the animation.
 */
namespace SoundyNative;

using System.Linq;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;


public sealed partial class MainWindow
{

    // ─── Artist Page ──────────────────────────────────────────────────────────

    private UIElement CreateArtistTrackRow(Track track, int index, Action? onClick = null)
    {
        // The whole row is one transparent full-width button, and Tag carries the track so that
        // code holding only the element can recover it.
        var btn = new Button
        {
            HorizontalAlignment       = HorizontalAlignment.Stretch,
            HorizontalContentAlignment= HorizontalAlignment.Stretch,
            Background                = new SolidColorBrush(Colors.Transparent),
            BorderThickness           = new Thickness(0),
            CornerRadius              = new CornerRadius(10),
            Padding                   = new Thickness(12, 10, 12, 10),
            Tag                       = track,
        };

        // Failures while starting playback are caught here, so an exception is logged with the
        // track id and shown as a toast instead of leaving the click handler.
        btn.Click += (_, _) =>
        {
            try
            {
                // A non-null onClick replaces PlayOrToggleTrack entirely instead of running
                // alongside it.
                if (onClick != null) onClick();
                else _vm.PlayOrToggleTrack(track);
            }
            catch (Exception ex)
            {
                App.AppLog($"Artist track start failed ({track.Id}): {ex}");
                ShowNotificationToast("Не удалось запустить трек", "Попробуй выбрать его ещё раз");
            }
        };

        // Row: [#] [Cover] [Title + Album] [Duration]
        var layout = new Grid();
        // Six columns: the number, cover and duration columns have fixed widths, info takes the
        // remaining space, and the badge and action columns size to their content.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });   // #
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });   // Cover
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Info
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // Flac badge
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });   // Duration
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // Actions

        // Number
        var num = new TextBlock
        {
            Text          = index.ToString(),
            Foreground    = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120)),
            FontSize      = 14,
            FontWeight    = Microsoft.UI.Text.FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(num, 0);

        // Cover
        var coverBorder = new Border
        {
            Width         = 48, Height = 48,
            CornerRadius  = new CornerRadius(9),
            Margin        = new Thickness(0, 0, 8, 0),
            Child         = CoverCacheService.NewCover(track.CoverUrl, 288, Stretch.UniformToFill, true),
        };
        Grid.SetColumn(coverBorder, 1);

        // Track info
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text       = track.Title,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            FontSize   = 15.5,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // A null, empty or whitespace album falls back to the single label, so the second line is
        // never blank.
        info.Children.Add(new TextBlock
        {
            Text       = string.IsNullOrWhiteSpace(track.Album) ? "Сингл" : track.Album,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120)),
            FontSize   = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(info, 2);

        // FLAC badge
        if (track.IsFlac)
        {
            var flacBadge = new TextBlock
            {
                Text = "Flac", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 190, 190, 196)),
                FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                CharacterSpacing = 70,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(flacBadge, 3);
            layout.Children.Add(flacBadge);
        }

        // Duration
        var dur = new TextBlock
        {
            Text              = track.DurationStr,
            Foreground        = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120)),
            FontSize          = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(dur, 4);

        // The order children are added in does not affect placement, because each child's column
        // was already set with Grid.SetColumn.
        layout.Children.Add(num);
        layout.Children.Add(coverBorder);
        layout.Children.Add(info);
        layout.Children.Add(dur);

        // Action buttons: [Download] [Like] [More]
        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing     = 6,
            VerticalAlignment   = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8, 0, 0, 0),
        };

        // The starting icon reflects the current IsDownloaded value, and the click handler keeps
        // it in step after each toggle.
        var downloadBtn = MakeFlyoutActionButton(track.IsDownloaded ? SfSymbol.ChevronDown : SfSymbol.ArrowDown, "Скачать");
        downloadBtn.Click += (_, _) =>
        {
            // The toggle only flips the flag on the Track. Turning it on also starts a lyrics
            // preload that is not awaited, so the toast appears without waiting for it.
            track.IsDownloaded = !track.IsDownloaded;
            if (track.IsDownloaded)
            {
                _ = LyricsService.PreloadLyricsAsync(track);
            }
            // The icon is updated only if the button content is an SfIcon. The toast text follows
            // the new state.
            if (downloadBtn.Content is SfIcon di) di.Symbol = track.IsDownloaded ? SfSymbol.ChevronDown : SfSymbol.ArrowDown;
            ShowNotificationToast(track.IsDownloaded ? "Загрузка завершена" : "Загрузка удалена",
                track.Artist + " — " + track.Title);
        };

        // A track counts as liked if its own flag is set or any entry in LikedTracks matches it,
        // so a separate Track instance of the same song still shows the filled heart.
        bool isLiked = track.IsLiked || _vm.LikedTracks.Any(item => item.Matches(track));
        var likeBtn = MakeFlyoutActionButton(isLiked ? SfSymbol.HeartFill : SfSymbol.Heart, isLiked ? "Убрать из любимого" : "Добавить в любимое");
        if (isLiked)
            if (likeBtn.Content is SfIcon li) li.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 244, 92, 112));
        likeBtn.Click += (_, _) =>
        {
            _vm.ToggleLike(track);
            // The state is read again after ToggleLike instead of inverting isLiked, so the icon
            // shows whatever state the view model actually left.
            bool nowLiked = track.IsLiked || _vm.LikedTracks.Any(item => item.Matches(track));
            if (likeBtn.Content is SfIcon li2)
            {
                li2.Symbol     = nowLiked ? SfSymbol.HeartFill : SfSymbol.Heart;
                li2.Foreground = new SolidColorBrush(nowLiked ? Windows.UI.Color.FromArgb(255, 244, 92, 112) : Windows.UI.Color.FromArgb(255, 145, 145, 152));
            }
        };

        var moreBtn = MakeFlyoutActionButton(SfSymbol.Ellipsis, "Другие действия");
        // The context menu opens anchored 30 units below the top-left corner of the more button.
        moreBtn.Click += (_, _) => TrackContextMenuService.Show(moreBtn, new global::Windows.Foundation.Point(0, 30), track);

        actionsPanel.Children.Add(downloadBtn);
        actionsPanel.Children.Add(likeBtn);
        actionsPanel.Children.Add(moreBtn);

        Grid.SetColumn(actionsPanel, 5);
        layout.Children.Add(actionsPanel);

        btn.Content = layout;
        // The same context menu is attached to the whole row as well as to the more button.
        TrackContextMenuService.Attach(btn, track);
        return btn;
    }

    private void ArtistPlayAll_Click(object sender, RoutedEventArgs e)
    {
        // Plays the current top-tracks list starting at its first entry.
        PlayArtistList(_currentArtistTopTracks, 0);
    }

    private void ArtistRadio_Click(object sender, RoutedEventArgs e)
    {
        // A card showing the fallback artist text is treated as having no artist, so PlayMyWave
        // receives null.
        var name = ArtistCardName?.Text;
        if (name == "Исполнитель") name = null;
        _vm.PlayMyWave(name);
    }

    private void CloseArtistCard_Click(object sender, RoutedEventArgs e)
    {
        // The load generation is incremented before closing, so any comparison against a
        // generation captured earlier no longer matches.
        _artistLoadGeneration++;
        _vm.CloseArtistCard();
        AnimateArtistPageExit();
    }

    private void ArtistFollow_Click(object sender, RoutedEventArgs e)
    {
        // The name is trimmed first. If no artist is selected or the name is blank, the method
        // returns without changing anything.
        var artistName = _vm.CurrentSelectedArtist?.Name?.Trim();
        if (string.IsNullOrWhiteSpace(artistName)) return;

        var settings = SoundyNative.Services.SettingsService.Settings;
        // A null list is replaced with a new one and stored back on the settings object through
        // ??=.
        var followedArtists = settings.FollowedArtists ??= new List<string>();
        // Whether to follow depends on a case-insensitive match, and every case variant is removed
        // before the name is added back once. For example, the list ["a b", "A B"] with name "A b"
        // gives willFollow false and both entries are removed.
        bool willFollow = !followedArtists.Contains(artistName, StringComparer.OrdinalIgnoreCase);
        followedArtists.RemoveAll(name => string.Equals(name, artistName, StringComparison.OrdinalIgnoreCase));
        if (willFollow) followedArtists.Add(artistName);

        // Every artist in the Artists collection with the same name, ignoring case, gets the new
        // flag, and so does the selected artist, so all views agree.
        foreach (var artist in _vm.Artists.Where(artist => string.Equals(artist.Name, artistName, StringComparison.OrdinalIgnoreCase)))
            artist.IsFollowed = willFollow;
        if (_vm.CurrentSelectedArtist != null)
            _vm.CurrentSelectedArtist.IsFollowed = willFollow;

        // Settings are saved only after the list and flags have changed, and then the button is
        // redrawn from the new state.
        SoundyNative.Services.SettingsService.Save();
        UpdateArtistFollowButton();
    }

    private void UpdateArtistFollowButton()
    {
        // No selected artist counts as not followed.
        bool followed = _vm.CurrentSelectedArtist?.IsFollowed == true;
        IconArtistFollow.Symbol = followed ? SfSymbol.HeartFill : SfSymbol.Heart;
        IconArtistFollow.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 230, 230, 230));
        BtnArtistFollow.Background = new SolidColorBrush(
            followed ? Windows.UI.Color.FromArgb(255, 42, 42, 42) : Windows.UI.Color.FromArgb(255, 20, 20, 20));
        // The accessible name and tooltip change together with the icon and background, so screen
        // readers match what is shown.
        AutomationProperties.SetName(BtnArtistFollow, followed ? "Убрать из медиатеки" : "Сохранить артиста в медиатеку");
        ToolTipService.SetToolTip(BtnArtistFollow, followed ? "В медиатеке" : "Сохранить артиста");
    }

    private void OpenArtistAlbums_Click(object sender, RoutedEventArgs e)
    {
        var name = ArtistCardName?.Text;
        if (name == "Исполнитель") name = null;
        ShowAlbumBrowser(name, null);
    }

    // ─── Album Browser (side panel search + grid) ─────────────────────────

    public async void ShowAlbumBrowser(string? artistName, string? initialAlbumTitle)
    {
        // With no name given, the selected artist's name is used, and failing that the fallback
        // text that the artist-card handlers treat as no artist.
        if (string.IsNullOrWhiteSpace(artistName))
            artistName = _vm.CurrentSelectedArtist?.Name ?? "Исполнитель";

        TxtAlbumBrowserArtistTitle.Text = "альбомы — " + artistName;

        // Prepare entry animation
        if (Trans_AlbumBrowserOverlay != null)
        {
            // Opacity 0 and a 40-unit offset are set before the overlay becomes visible, so its
            // first frame is hidden and sits where the slide begins.
            Trans_AlbumBrowserOverlay.Y = 40;
        }
        AlbumBrowserOverlay.Opacity = 0;
        AlbumBrowserOverlay.Visibility = Visibility.Visible;

        // The fade lasts 240 ms and the slide 280 ms, both easing out. Both run in one storyboard,
        // and the slide is added only when the transform exists.
        var sbOpen = new Storyboard();
        var faIn = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(240), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(faIn, AlbumBrowserOverlay);
        Storyboard.SetTargetProperty(faIn, "Opacity");
        sbOpen.Children.Add(faIn);

        if (Trans_AlbumBrowserOverlay != null)
        {
            var slideY = new DoubleAnimation { From = 40, To = 0, Duration = TimeSpan.FromMilliseconds(280), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(slideY, Trans_AlbumBrowserOverlay);
            Storyboard.SetTargetProperty(slideY, "Y");
            sbOpen.Children.Add(slideY);
        }
        sbOpen.Begin();

        // Any exception from the search or the selection is swallowed here. The overlay stays
        // open, and after a failed search _currentArtistReleasesList keeps its earlier value.
        try
        {
            // The search first queries "<artist> album". If that returns nothing, it retries with
            // the bare artist name, using the "all" category both times.
            var query = artistName + " album";
            var results = await SoundyNative.Services.MusicApiService.SearchAsync(query, "all");
            if (results.Count == 0)
                results = await SoundyNative.Services.MusicApiService.SearchAsync(artistName, "all");

            // The results are stored before the list is populated, because the list is built from
            // this field filtered by the current search box text.
            _currentArtistReleasesList = results;
            PopulateAlbumBrowserList(AlbumSearchInput?.Text);

            Track? toSelect = null;
            // The first result whose title contains initialAlbumTitle, ignoring case, is selected.
            // Otherwise the first result is selected, and nothing is selected when there are no
            // results.
            if (!string.IsNullOrWhiteSpace(initialAlbumTitle))
                toSelect = results.FirstOrDefault(r => r.Title.Contains(initialAlbumTitle, StringComparison.OrdinalIgnoreCase));
            toSelect ??= results.FirstOrDefault();
            if (toSelect != null) SelectAlbum(toSelect);
        }
        catch { }
    }

    private void CloseAlbumBrowser_Click(object sender, RoutedEventArgs e)
    {
        // The close animation starts from the current opacity and offset, so closing while the
        // overlay is still opening does not jump.
        var sbClose = new Storyboard();
        var faOut = new DoubleAnimation
        {
            From = AlbumBrowserOverlay.Opacity, To = 0,
            Duration = TimeSpan.FromMilliseconds(180),
        };
        Storyboard.SetTarget(faOut, AlbumBrowserOverlay);
        Storyboard.SetTargetProperty(faOut, "Opacity");
        sbClose.Children.Add(faOut);

        if (Trans_AlbumBrowserOverlay != null)
        {
            var slideY = new DoubleAnimation
            {
                From = Trans_AlbumBrowserOverlay.Y, To = 40,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(slideY, Trans_AlbumBrowserOverlay);
            Storyboard.SetTargetProperty(slideY, "Y");
            sbClose.Children.Add(slideY);
        }

        // The overlay is collapsed and its offset reset to 0 only after the animation finishes.
        // The next open sets the offset back to 40 itself.
        sbClose.Completed += (s, ev) =>
        {
            AlbumBrowserOverlay.Visibility = Visibility.Collapsed;
            if (Trans_AlbumBrowserOverlay != null) Trans_AlbumBrowserOverlay.Y = 0;
        };
        sbClose.Begin();
    }

    /// <summary>
    /// The list is rebuilt from the stored results on every text change.
    /// </summary>
    private void AlbumSearchInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        PopulateAlbumBrowserList(AlbumSearchInput?.Text);
    }

    private void AlbumViewList_Click(object sender, RoutedEventArgs e)
    {
        // List view uses a 340-unit column and grid view a 420-unit column. Both highlight their
        // own button, clear the other's background and repopulate with the current filter.
        BtnAlbumViewList.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(48, 255, 255, 255));
        BtnAlbumViewGrid.Background = new SolidColorBrush(Colors.Transparent);
        AlbumListColumn.Width = new GridLength(340);
        PopulateAlbumBrowserList(AlbumSearchInput?.Text);
    }

    private void AlbumViewGrid_Click(object sender, RoutedEventArgs e)
    {
        BtnAlbumViewGrid.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(48, 255, 255, 255));
        BtnAlbumViewList.Background = new SolidColorBrush(Colors.Transparent);
        AlbumListColumn.Width = new GridLength(420);
        PopulateAlbumBrowserList(AlbumSearchInput?.Text);
    }

}
