/*
 * Builds the release grid and the similar-artist cards on the artist card overlay, and opens a
 * chosen release as a playlist. Filter pills and the sort toggle change `_artistReleaseFilter` and
 * `_artistReleaseNewestFirst`, then call `RenderArtistReleases`. That method filters, sorts, picks
 * a column count from the grid width and rebuilds every cell. `_artistReleaseColumns` and
 * `_artistReleaseCardSize` hold the last layout so `ArtistReleasesGrid_SizeChanged` rebuilds only
 * when the layout would actually change. `_isRenderingArtistReleases` keeps a rebuild from
 * starting while another is running.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Windows.UI;
using Microsoft.UI.Input;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using WinRT.Interop;

namespace SoundyNative;

public sealed partial class MainWindow : Window
{
    private void AddArtistReleaseFilter(string key, string label)
    {
        // The `key` goes in `Tag`. The click handler reads it back as the filter value, and
        // `UpdateArtistReleaseFilterStyles` matches it to highlight the active pill.
        var b = new Button { Tag = key, Content = new TextBlock { Text = label, FontSize = 13 }, Padding = new Thickness(14,8,14,8),
            CornerRadius = new CornerRadius(15), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(34,255,255,255)), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Foreground = new SolidColorBrush(Color.FromArgb(190,255,255,255)) };
        b.Click += ArtistReleaseFilter_Click; ArtistReleaseFilterBar.Children.Add(b);
    }
    /// <summary>
    /// A sender with no `Tag` falls back to "all", which shows every release.
    /// </summary>
    private void ArtistReleaseFilter_Click(object sender, RoutedEventArgs e) { _artistReleaseFilter = (sender as FrameworkElement)?.Tag?.ToString() ?? "all"; RenderArtistReleases(); }
    private void UpdateArtistReleaseFilterStyles()
    {
        foreach (var child in ArtistReleaseFilterBar.Children)
        {
            if (child is not Button b) continue;
            // The highlight match ignores case, but the filtering in `RenderArtistReleases`
            // compares with `==`.
            var active = string.Equals(b.Tag?.ToString(), _artistReleaseFilter, System.StringComparison.OrdinalIgnoreCase);
            b.Background = new SolidColorBrush(active ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Transparent);
            b.Foreground = new SolidColorBrush(active ? Microsoft.UI.Colors.Black : Color.FromArgb(190,255,255,255));
            b.BorderBrush = new SolidColorBrush(active ? Microsoft.UI.Colors.White : Color.FromArgb(34,255,255,255));
        }
    }
    private void ArtistReleaseSort_Click(object sender, RoutedEventArgs e) { _artistReleaseNewestFirst = !_artistReleaseNewestFirst; ArtistReleaseSortLabel.Text = _artistReleaseNewestFirst ? "Сначала новые" : "Сначала старые"; ArtistReleaseSortIcon.Symbol = _artistReleaseNewestFirst ? SfSymbol.ArrowDown : SfSymbol.ArrowUp; RenderArtistReleases(); }
    private void RenderArtistReleases()
    {
        // This guard stops a nested rebuild, such as a `SizeChanged` raised while the grid is
        // being cleared and refilled. The `finally` below releases it on every exit, including the
        // early return for an empty list.
        if (_isRenderingArtistReleases) return;
        _isRenderingArtistReleases = true;
        try { ArtistReleasesGrid.Children.Clear(); ArtistReleasesGrid.ColumnDefinitions.Clear(); ArtistReleasesGrid.RowDefinitions.Clear(); UpdateArtistReleaseFilterStyles();
        // Dates are compared as strings. Newest-first re-sorts the filtered sequence descending,
        // and that sort replaces this ascending one.
        var filtered = _currentArtistReleases.Where(release => _artistReleaseFilter == "all" || ArtistReleaseCategory(release) == _artistReleaseFilter).OrderBy(release => release.Date, StringComparer.OrdinalIgnoreCase);
        var releases = (_artistReleaseNewestFirst ? filtered.OrderByDescending(release => release.Date, StringComparer.OrdinalIgnoreCase) : filtered).ToList();
        // Setting the column count to 0 means a later size change always differs from it.
        if (releases.Count == 0) { _artistReleaseColumns = 0; return; }
        var width = ArtistReleasesGrid.ActualWidth;
        var columns = GetArtistReleaseColumnCount(width, releases.Count);
        // The width is split into equal cells after removing 16px for each gap. For example, 900px
        // with 3 columns gives (900 − 32) / 3 ≈ 289.3px. Before layout the width is 0, so 240 is
        // used instead.
        var availableCardSize = width > 0 ? (width - 16 * (columns - 1)) / columns : 240d;
        _artistReleaseCardSize = Math.Clamp(availableCardSize, 220d, 360d);
        _artistReleaseColumns = columns;
        for (int i = 0; i < columns; i++) ArtistReleasesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The row count is rounded up, so 10 releases in 3 columns take 4 rows, and the last row
        // holds 1 card.
        for (int i = 0; i < Math.Ceiling((double)releases.Count / columns); i++) ArtistReleasesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Cards fill the grid row by row. Index 4 with 3 columns lands in row 1, column 1.
        for (int i = 0; i < releases.Count; i++) { var el = CreateArtistReleaseCard(releases[i]); Grid.SetRow(el, i / columns); Grid.SetColumn(el, i % columns); ArtistReleasesGrid.Children.Add(el); }
    }
    finally { _isRenderingArtistReleases = false; }
    }
    /// <summary>
    /// Each column takes 292px, counting its gap. Adding 16 covers the missing trailing gap. For
    /// example, 900px gives floor(916 / 292) = 3. An unknown width assumes 4 columns. The result is
    /// capped at 5 and at the number of releases, so 3 releases on 1500px give 3, not 5.
    /// </summary>
    private static int GetArtistReleaseColumnCount(double width, int count) { if (count <= 0) return 1; var maxColumns = Math.Clamp(width > 0 ? (int)Math.Floor((width + 16) / 292) : 4, 1, Math.Min(5, count)); return maxColumns; }
    /// <summary>
    /// The visible count and card size are worked out the same way as in `RenderArtistReleases`.
    /// The grid is rebuilt only when the column count changes or the clamped card size moves by
    /// more than 1px, so small resizes keep the existing cards.
    /// </summary>
    private void ArtistReleasesGrid_SizeChanged(object sender, SizeChangedEventArgs e) { if (_isRenderingArtistReleases || _currentArtistReleases.Count == 0 || e.NewSize.Width <= 0) return; var visibleCount = _currentArtistReleases.Count(release => _artistReleaseFilter == "all" || ArtistReleaseCategory(release) == _artistReleaseFilter); var columns = GetArtistReleaseColumnCount(e.NewSize.Width, visibleCount); var cardSize = Math.Clamp((e.NewSize.Width - 16 * (columns - 1)) / columns, 220d, 360d); if (columns != _artistReleaseColumns || Math.Abs(cardSize - _artistReleaseCardSize) > 1) RenderArtistReleases(); }
    private FrameworkElement CreateArtistReleaseCard(ArtistRelease rel)
    {
        var size = _artistReleaseCardSize;
        // The cover is requested at 1.5 times the cell size, rounded up. A 289.3px card asks for
        // 434px.
        var image = CoverCacheService.NewCover(rel.Img, (int)Math.Ceiling(size * 1.5), Stretch.UniformToFill);
        var imageHost = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(11), Background = new SolidColorBrush(Color.FromArgb(20,255,255,255)), Child = image, HorizontalAlignment = HorizontalAlignment.Left };
        var textHost = new StackPanel { Spacing = 4, Margin = new Thickness(0,9,0,0) };
        textHost.Children.Add(new TextBlock { Text = rel.Title, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), FontSize = 15.5, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2 });
        // Blank parts are dropped, so the subtitle reads "year · type", or just the one that is
        // present.
        textHost.Children.Add(new TextBlock { Text = string.Join(" · ", new[] { rel.Year, rel.TypeLabel }.Where(value => !string.IsNullOrWhiteSpace(value))), Foreground = new SolidColorBrush(Color.FromArgb(145,255,255,255)), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
        var content = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Left, Width = size };
        content.Children.Add(imageHost); content.Children.Add(textHost);
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(0), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0), Content = content };
        // The button itself is passed on so `OpenArtistRelease` can dim it while the album loads.
        button.Click += (_, _) => OpenArtistRelease(rel, button);
        return button;
    }
    private UIElement CreateSimilarArtistCard(RelatedArtist sim)
    {
        var image = CoverCacheService.NewCover(sim.Img, 264, Stretch.UniformToFill);
        // The image is shown at 132px but requested at 264, twice the display size.
        image.Width = image.Height = 132;
        var imageHost = new Border
        {
            Width = 132,
            Height = 132,
            CornerRadius = new CornerRadius(66),
            Background = Skeleton.Static,
            BorderBrush = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Child = image
        };
        var textHost = new StackPanel
        {
            Width = 148,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        textHost.Children.Add(imageHost);
        textHost.Children.Add(new TextBlock
        {
            Text = sim.Name,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            MinHeight = 36
        });
        var card = new Button
        {
            Width = 164,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(8, 8, 8, 10),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Content = textHost
        };
        AutomationProperties.SetName(card, "Открыть похожего исполнителя " + sim.Name);
        // Clicking opens the artist card for the similar artist, looked up by name.
        card.Click += (_, _) => ShowArtistCard(sim.Name);
        return card;
    }
    /// <summary>
    /// The load generation and artist name are captured before the await. After the await, the
    /// result is dropped if another artist has loaded since or the overlay has closed. An album
    /// that is null or has no tracks gives a toast instead of a playlist. On success, the overlay
    /// closes, the page switches to the playlist, and an "Artist" entry is pushed to the back
    /// stack. When the album has no artist, the artist page's name is used. Errors are logged and
    /// shown as a toast. The `finally` restores the card's opacity on every exit, stale results
    /// included.
    /// </summary>
    private async void OpenArtistRelease(ArtistRelease rel, FrameworkElement source) { var generation = _artistLoadGeneration; var artistName = _artistPage?.Name ?? _artistPageFor; source.Opacity = 0.5; try { var album = await MusicApiService.GetAlbumAsync(rel.Id); if (generation != _artistLoadGeneration || ArtistCardOverlay.Visibility != Visibility.Visible) return; if (album == null || album.Tracks.Count == 0) { ShowNotificationToast("Релиз недоступен", "«" + rel.Title + "» пока нельзя послушать в Soundy"); return; } _vm.SelectedPlaylist = new Playlist { Id = "album:" + album.Id, Title = album.Title, CoverUrl = album.Img, AlbumArtist = string.IsNullOrWhiteSpace(album.Artist) ? artistName : album.Artist, AlbumMeta = rel.TypeLabel + " · " + rel.Year, Tracks = album.Tracks, TrackCount = album.Tracks.Count }; CloseArtistCard_Click(null, null); NavigateTo("Playlist"); _navBack.Add(new NavEntry("Artist", null, artistName)); } catch (System.Exception ex) { App.AppLog($"Artist release open failed ({rel.Id}): {ex}"); ShowNotificationToast("Не удалось открыть релиз", "Попробуй ещё раз чуть позже"); } finally { source.Opacity = 1; } }
}
