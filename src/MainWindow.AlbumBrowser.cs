/*
 * Builds the album browser list, the album showcase panel, essential album cards and the category
 * grid overlay in code rather than XAML. PopulateAlbumBrowserList renders one button for each
 * matching entry of _currentArtistReleasesList. A click calls SelectAlbum, which stores the
 * selection in _selectedBrowserAlbum, rebuilds the list so the highlight moves, fills the
 * showcase, and then searches asynchronously for the album's tracks into _currentAlbumTracks. The
 * play and shuffle handlers read _currentAlbumTracks to start playback and fill _vm.Queue.
 * ShowCategoryGridView lays cards into fixed-count rows and animates the overlay in, and
 * CloseCategoryGridView_Click animates it out and collapses it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using SoundyNative.Models;
using SoundyNative.ViewModels;
using Windows.Foundation;
using System;
using System.Linq;
using System.Collections.Generic;
using WinRT.Interop;
using Windows.Storage.Streams;
using SoundyNative.Services;
using Windows.Graphics;
namespace SoundyNative;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole list on each call, so it can be called again after the filter or the
    /// selection changes. A null or whitespace filter shows every release.
    /// </summary>
    private void PopulateAlbumBrowserList(string? filter)
    {
        AlbumBrowserItemsList.Children.Clear();
        List<Track> list = _currentArtistReleasesList;

        // Matching is a case-insensitive substring test on Title or Album. A null Title or Album
        // counts as no match instead of throwing, so filter "live" keeps a release whose Album is
        // "Live Sessions" even if its Title is null.
        if (!string.IsNullOrWhiteSpace(filter))
        {
            list = list.Where(i =>
                (i.Title?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (i.Album?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)
            ).ToList();
        }

        foreach (var item in list)
        {
            // Compares Id rather than the reference, so a different Track instance with the same
            // Id is still highlighted.
            var isSelected = _selectedBrowserAlbum != null && _selectedBrowserAlbum.Id == item.Id;

            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(isSelected ? Windows.UI.Color.FromArgb(32, 255, 255, 255) : Microsoft.UI.Colors.Transparent),
                BorderBrush = new SolidColorBrush(isSelected ? Windows.UI.Color.FromArgb(45, 255, 255, 255) : Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8),
                Tag = item
            };

            // Each iteration's foreach variable is a fresh capture, so each button selects its own
            // release.
            btn.Click += (s, e) => SelectAlbum(item);

            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var image = new Border
            {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(8),
                Child = CoverCacheService.NewCover(item.CoverUrl, 240, Stretch.UniformToFill, true)
            };
            Grid.SetColumn(image, 0);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
            var title = new TextBlock
            {
                Text = item.Title,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = 13.5,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var subtitle = new TextBlock
            {
                Text = item.ReleaseDate ?? "Альбом",
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 145)),
                FontSize = 11.5
            };
            textStack.Children.Add(title);
            textStack.Children.Add(subtitle);
            Grid.SetColumn(textStack, 1);

            grid.Children.Add(image);
            grid.Children.Add(textStack);

            btn.Content = grid;
            AlbumBrowserItemsList.Children.Add(btn);
        }
    }

    /// <summary>
    /// Runs as async void from a button click, so any exception from the search or row building is
    /// swallowed by the catch below instead of reaching a caller.
    /// </summary>
    private async void SelectAlbum(Track album)
    {
        _selectedBrowserAlbum = album;
        // Passes the current search text so the rebuilt list keeps its filter while the highlight
        // moves to the new album. A null search box rebuilds the full list.
        PopulateAlbumBrowserList(AlbumSearchInput?.Text);

        // Populate showcase right panel
        try { CoverCacheService.SetCover(AlbumShowcaseCover, album.CoverUrl, 480); } catch { }
        AlbumShowcaseTitle.Text = album.Title;
        // The artist falls back to the artist card's name and then to a fixed label when the album
        // has no artist.
        AlbumShowcaseArtist.Text = string.IsNullOrWhiteSpace(album.Artist) ? (ArtistCardName?.Text ?? "Исполнитель") : album.Artist;
        AlbumShowcaseMeta.Text = string.IsNullOrWhiteSpace(album.ReleaseDate) ? "Альбом" : album.ReleaseDate + " • альбом";

        AlbumShowcaseTracklist.Children.Clear();
        // Reset before the await so a Play click during the search can't queue the previous
        // album's tracks. In that window Play falls back to _selectedBrowserAlbum.
        _currentAlbumTracks = new List<Track>();

        try
        {
            // The query joins artist and title with a space; a null Artist just leaves a leading
            // space.
            var results = await MusicApiService.SearchAsync(album.Artist + " " + album.Title, "all");
            // If another album was selected while this search was running, its results are dropped
            // so they can't overwrite the newer showcase.
            if (!ReferenceEquals(_selectedBrowserAlbum, album)) return;
            // Cleared again because selecting the same album twice starts two searches that both
            // pass the reference check. Without this, the second one to finish would append
            // duplicate rows.
            AlbumShowcaseTracklist.Children.Clear();
            if (results.Count == 0)
            {
                // With no hits, the album entry itself becomes a one-track list, so Play and
                // Shuffle still have something to use.
                results = new List<Track> { album };
            }
            // Caps the list at 16 tracks; this same list backs the rows, Play and Shuffle.
            _currentAlbumTracks = results.Take(16).ToList();
            
            int idx = 1;
            foreach (var sg in _currentAlbumTracks)
            {
                // Row numbers are 1-based display indices.
                var row = CreateArtistTrackRow(sg, idx++, null);
                AlbumShowcaseTracklist.Children.Add(row);
            }
        }
        catch { }
    }

    /// <summary>
    /// Plays the first track and appends the rest to _vm.Queue in album order using Add, which
    /// doesn't remove entries already in the queue.
    /// </summary>
    private void AlbumShowcasePlay_Click(object sender, RoutedEventArgs e)
    {
        if (_currentAlbumTracks.Count > 0)
        {
            _vm.PlayTrack(_currentAlbumTracks[0]);
            for (int idx = 1; idx < _currentAlbumTracks.Count; idx++)
            {
                _vm.Queue.Add(_currentAlbumTracks[idx]);
            }
        }
        else if (_selectedBrowserAlbum != null)
        {
            _vm.PlayTrack(_selectedBrowserAlbum);
        }
    }

    private void AlbumShowcaseShuffle_Click(object sender, RoutedEventArgs e)
    {
        if (_currentAlbumTracks.Count > 0)
        {
            // Sorting by random keys gives a random order. With no tracks the click does nothing;
            // unlike Play, there is no fallback to the album.
            var rnd = new Random();
            var shuffled = _currentAlbumTracks.OrderBy(x => rnd.Next()).ToList();
            _vm.PlayTrack(shuffled[0]);
            for (int idx = 1; idx < shuffled.Count; idx++)
            {
                _vm.Queue.Add(shuffled[idx]);
            }
        }
    }

    /// <summary>
    /// Same layout as a browser row but slightly larger (60px cover). Clicking opens the album
    /// browser by name instead of selecting a Track.
    /// </summary>
    private UIElement CreateEssentialAlbumCard(Track album)
    {
        var btn = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 20, 20, 25)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(32, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10),
            Tag = album
        };

        btn.Click += (s, e) =>
        {
            // ArtistCardName may be null, in which case null is passed as the artist.
            ShowAlbumBrowser(ArtistCardName?.Text, album.Title);
        };

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var image = new Border
        {
            Width = 60,
            Height = 60,
            CornerRadius = new CornerRadius(8),
            Child = CoverCacheService.NewCover(album.CoverUrl, 240, Stretch.UniformToFill, true)
        };
        Grid.SetColumn(image, 0);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        var title = new TextBlock
        {
            Text = album.Title,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            FontSize = 13.5,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var subtitle = new TextBlock
        {
            Text = album.ReleaseDate ?? "Альбом",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 145)),
            FontSize = 11.5
        };
        textStack.Children.Add(title);
        textStack.Children.Add(subtitle);
        Grid.SetColumn(textStack, 1);

        grid.Children.Add(image);
        grid.Children.Add(textStack);

        btn.Content = grid;
        return btn;
    }

    /// <summary>
    /// Splits items into horizontal rows of a fixed count: 6 for "artist", 5 for "playlist", 4
    /// otherwise. For example, 11 playlists give rows of 5, 5 and 1.
    /// </summary>
    public void ShowCategoryGridView(string title, string subtitle, System.Collections.IEnumerable items, string itemType)
    {
        TxtCategoryGridTitle!.Text = title;
        TxtCategoryGridSubtitle!.Text = subtitle;
        CategoryGridCardsHost!.Children.Clear();

        // Materializes the non-generic sequence once so it can be indexed and counted.
        var list = items.Cast<object>().ToList();
        int columns = itemType == "artist" ? 6 : (itemType == "playlist" ? 5 : 4);

        StackPanel? currentRow = null;
        for (int i = 0; i < list.Count; i++)
        {
            // A new row starts when the index is a multiple of the column count, so the first pass
            // always creates currentRow before it is used.
            if (i % columns == 0)
            {
                currentRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Left };
                CategoryGridCardsHost.Children.Add(currentRow);
            }

            var item = list[i];
            UIElement? card = null;
            // An item of any other type takes up a slot but adds no card. With 4 columns, an
            // unknown item at index 2 leaves that row one card short.
            if (item is Playlist pl)
            {
                card = CreateCategoryPlaylistCard(pl);
            }
            else if (item is Artist ar)
            {
                card = CreateCategoryArtistCard(ar);
            }
            else if (item is Track tr)
            {
                card = CreateCategoryTrackCard(tr);
            }

            if (card != null && currentRow != null)
            {
                currentRow.Children.Add(card);
            }
        }

        // Slide-up + fade-in animation
        if (Trans_CategoryGridViewOverlay != null)
        {
            // The overlay starts 40px lower and transparent. It then animates into place, fading
            // over 220ms and moving over 260ms with a cubic ease-out.
            Trans_CategoryGridViewOverlay.Y = 40;
        }
        // Opacity is zeroed before the overlay is made visible, so it doesn't flash at full
        // opacity before the storyboard starts.
        CategoryGridViewOverlay!.Opacity = 0;
        CategoryGridViewOverlay.Visibility = Visibility.Visible;

        var animOpac = new Storyboard();
        var opacAnim = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(220),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(opacAnim, CategoryGridViewOverlay);
        Storyboard.SetTargetProperty(opacAnim, "Opacity");
        animOpac.Children.Add(opacAnim);

        if (Trans_CategoryGridViewOverlay != null)
        {
            var posAnim = new DoubleAnimation
            {
                From = 40,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(260),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(posAnim, Trans_CategoryGridViewOverlay);
            Storyboard.SetTargetProperty(posAnim, "Y");
            animOpac.Children.Add(posAnim);
        }

        animOpac.Begin();
    }

    /// <summary>
    /// Animates from the current opacity and offset, so closing halfway through the opening
    /// animation continues smoothly from where it is.
    /// </summary>
    private void CloseCategoryGridView_Click(object sender, RoutedEventArgs e)
    {
        var animOpac = new Storyboard();
        var opacAnim = new DoubleAnimation
        {
            From = CategoryGridViewOverlay.Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(180)
        };
        Storyboard.SetTarget(opacAnim, CategoryGridViewOverlay);
        Storyboard.SetTargetProperty(opacAnim, "Opacity");
        animOpac.Children.Add(opacAnim);

        if (Trans_CategoryGridViewOverlay != null)
        {
            var posAnim = new DoubleAnimation
            {
                From = Trans_CategoryGridViewOverlay.Y,
                To = 40,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(posAnim, Trans_CategoryGridViewOverlay);
            Storyboard.SetTargetProperty(posAnim, "Y");
            animOpac.Children.Add(posAnim);
        }

        // The overlay is collapsed only after the fade finishes, so it stays visible during the
        // exit animation. Y is reset to 0 afterwards.
        animOpac.Completed += (s, ev) =>
        {
            CategoryGridViewOverlay.Visibility = Visibility.Collapsed;
            if (Trans_CategoryGridViewOverlay != null)
            {
                Trans_CategoryGridViewOverlay.Y = 0;
            }
        };
        animOpac.Begin();
    }

    /// <summary>
    /// The 220px card width fits the 200px cover plus 10px padding on each side.
    /// </summary>
    private UIElement CreateCategoryPlaylistCard(Playlist pl)
    {
        var btn = new Button
        {
            Width = 220,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 18, 18, 22)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 34, 34, 40)),
            BorderThickness = new Thickness(1),
            Tag = pl
        };
        btn.Click += (s, e) =>
        {
            // Closes the overlay before changing the selected playlist and navigating.
            CloseCategoryGridView_Click(this, new RoutedEventArgs());
            _vm.SelectedPlaylist = pl;
            NavigateTo("Playlist");
        };

        var stack = new StackPanel { Spacing = 8 };
        var img = new Border
        {
            Width = 200,
            Height = 200,
            CornerRadius = new CornerRadius(10),
            Child = CoverCacheService.NewCover(pl.CoverUrl, 240, Stretch.UniformToFill, true)
        };
        var title = new TextBlock
        {
            Text = pl.Title,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var sub = new TextBlock
        {
            Text = $"{pl.Tracks.Count} треков • Плейлист",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 145)),
            FontSize = 12
        };

        stack.Children.Add(img);
        stack.Children.Add(title);
        stack.Children.Add(sub);
        btn.Content = stack;

        return btn;
    }
}
