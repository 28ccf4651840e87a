/*
 * Builds the home page's card elements in code: track cards, playlist cards and loading skeletons.
 * CreateTrackCard reads the current settings for card size, corner radius and spacing. It stacks a
 * square cover with layered overlays above the title and optional text lines, wires hover, tap and
 * context-menu handlers, and appends a TrackCardBinding to _trackCardBindings so other page code
 * can reach the card's equalizer overlay, storyboard, border and title later. CreatePlaylistCard
 * builds a fixed 160 px card: tapping it selects the playlist and navigates, while its round
 * button starts playback in place. ShowSkeletons stops earlier skeleton storyboards before filling
 * a container with placeholder cards.
 */
using System;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using SoundyNative.Controls;

namespace SoundyNative.Views;

public sealed partial class HomePage : Page
{
    // ===== ФАБРИКА: Создание карточки трека =====
    private UIElement CreateTrackCard(Track track, Panel? container = null,
        int rankNumber = 0, string? meta = null)
    {
        var settings = SoundyNative.Services.SettingsService.Settings;
        var size = settings.HomeCardSize ?? "Medium";
        // Size maps to width: "Small" gives 125, "Large" gives 185, and "Medium", a null setting
        // (defaulted to "Medium") or any unknown value gives 150; the cover is square because
        // coverSide reuses this width.
        double width = size == "Small" ? 125 : size == "Large" ? 185 : 150;

        double cardWidth = width;
        double coverSide = cardWidth;
        // The per-card radius wins only when it is positive; with HomeCardCornerRadius 0 and
        // BorderRadius 12 the cards get a 12 px radius.
        int cornerPx = settings.HomeCardCornerRadius > 0 ? settings.HomeCardCornerRadius : settings.BorderRadius;
        var rounding = new CornerRadius(cornerPx);

        // The gap sets the vertical spacing between the cover and the text lines and, halved, the
        // card's right margin: "Compact" gives 4 and 2, "Spacious" gives 12 and 6, any other value
        // gives 8 and 4.
        double gap = settings.HomeGridDensity switch { "Compact" => 4, "Spacious" => 12, _ => 8 };

        var cardGrid = new Grid { Width = cardWidth, Margin = new Thickness(0, 0, gap / 2, 0),
            Background = new SolidColorBrush(Colors.Transparent) };
        var stack = new StackPanel { Spacing = gap };

        // Обложка
        var coverGrid = new Grid { Width = cardWidth, Height = coverSide, CornerRadius = rounding,
            Background = new SolidColorBrush(Color.FromArgb(255, 22, 21, 28)) };
        // UniformToFill crops covers that are not square so they fill the square cell.
        var cover = new Image { Width = cardWidth, Height = coverSide, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        // The requested cover size is the card width truncated to an int, so it matches the size
        // setting.
        CoverCacheService.SetCover(cover, track.CoverUrl, (int)cardWidth);

        // Drawn above the cover with a fully transparent fill; the hover handlers swap its
        // background to tint the cover, and it shares the cover's rounding so the tint follows the
        // corners.
        var borderOverlay = new Border { CornerRadius = rounding,
            BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)) };

        // ===== Эквалайзер =====
        var eqContainer = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Opacity = 0,
        };
        // The equalizer overlay starts collapsed and at opacity 0; the hover handler shows it, and
        // the exit handler hides it again unless this track is the one currently playing.
        var eqBg = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(145, 0, 0, 0)),
            CornerRadius = new CornerRadius(14),
            Width = 44, Height = 44,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var eqBars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Each bar scales around its centre, so changing ScaleY shrinks or grows it evenly from
        // the middle.
        var bar1 = new Rectangle { Width = 3, Height = 18, Fill = _brWhite, RadiusX = 1.5, RadiusY = 1.5, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5) };
        var bar2 = new Rectangle { Width = 3, Height = 18, Fill = _brWhite, RadiusX = 1.5, RadiusY = 1.5, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5) };
        var bar3 = new Rectangle { Width = 3, Height = 18, Fill = _brWhite, RadiusX = 1.5, RadiusY = 1.5, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5) };
        var bar4 = new Rectangle { Width = 3, Height = 18, Fill = _brWhite, RadiusX = 1.5, RadiusY = 1.5, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5) };
        // Different starting scales make the bars uneven from the first frame; these transforms
        // are handed to CreateEqualizerStoryboard.
        var t1 = new ScaleTransform { ScaleY = 0.35 };
        var t2 = new ScaleTransform { ScaleY = 0.95 };
        var t3 = new ScaleTransform { ScaleY = 0.55 };
        var t4 = new ScaleTransform { ScaleY = 0.75 };
        bar1.RenderTransform = t1;
        bar2.RenderTransform = t2;
        bar3.RenderTransform = t3;
        bar4.RenderTransform = t4;
        eqBars.Children.Add(bar1);
        eqBars.Children.Add(bar2);
        eqBars.Children.Add(bar3);
        eqBars.Children.Add(bar4);
        eqContainer.Children.Add(eqBg);
        eqContainer.Children.Add(eqBars);

        // The storyboard is not started here; it is only stored in the card's binding entry below.
        var eqStoryboard = CreateEqualizerStoryboard(t1, t2, t3, t4);

        // Child order sets drawing order: cover first, then the border tint, the optional rank
        // badge, the equalizer, the source badge and the format badges, each drawn above the ones
        // before.
        coverGrid.Children.Add(cover);
        coverGrid.Children.Add(borderOverlay);

        // The default rankNumber of 0, or any negative value, adds no rank badge.
        if (rankNumber > 0)
        {
            var rankBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 8, 0, 0),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(7, 3, 7, 3)
            };
            // Ranks 1 to 3 each get their own background and border colours with black text; rank
            // 4 and above share one dark style with white text.
            if (rankNumber == 1)
            {
                rankBorder.Background = new SolidColorBrush(Color.FromArgb(235, 245, 158, 11));
                rankBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 254, 240, 138));
                rankBorder.BorderThickness = new Thickness(1);
            }
            else if (rankNumber == 2)
            {
                rankBorder.Background = new SolidColorBrush(Color.FromArgb(235, 156, 163, 175));
                rankBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 243, 244, 246));
                rankBorder.BorderThickness = new Thickness(1);
            }
            else if (rankNumber == 3)
            {
                rankBorder.Background = new SolidColorBrush(Color.FromArgb(235, 180, 83, 9));
                rankBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 251, 191, 36));
                rankBorder.BorderThickness = new Thickness(1);
            }
            else
            {
                rankBorder.Background = new SolidColorBrush(Color.FromArgb(200, 20, 20, 24));
                rankBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));
                rankBorder.BorderThickness = new Thickness(1);
            }

            // For example, rank 7 shows "#7" in white, and rank 2 shows "#2" in black.
            rankBorder.Child = new TextBlock
            {
                Text = $"#{rankNumber}",
                FontSize = 11.5,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                Foreground = rankNumber <= 3 ? new SolidColorBrush(Colors.Black) : new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            coverGrid.Children.Add(rankBorder);
        }

        // Added after the rank badge so the equalizer is drawn above it.
        coverGrid.Children.Add(eqContainer);

        // Бейдж источника в правом нижнем углу обложки (если источник определён).
        var cardSrc = !string.IsNullOrEmpty(track.Source)
            ? track.Source
            : MusicSource.Infer(track.Id, track.Quality, track.AudioUrl);
        // An explicit track.Source is used first; otherwise MusicSource.Infer works from the id,
        // quality and audio URL. If both give an empty result, no source badge is shown.
        if (!string.IsNullOrEmpty(cardSrc))
        {
            // The badge sits in the bottom-right corner, inset 7 px from both edges.
            var srcBadge = SourceBadge.Create(cardSrc, 20);
            srcBadge.HorizontalAlignment = HorizontalAlignment.Right;
            srcBadge.VerticalAlignment = VerticalAlignment.Bottom;
            srcBadge.Margin = new Thickness(0, 0, 7, 7);
            coverGrid.Children.Add(srcBadge);
        }

        // The format badges are added after the source badge, so they are drawn above it on the
        // cover.
        TrackFormatBadge.AddFlac(coverGrid, track);

        // AI бейдж
        TrackFormatBadge.AddAi(coverGrid, track, false);

        // Название
        var title = new TextBlock { Text = track.Title, Foreground = new SolidColorBrush(Colors.White),
            FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };

        // Исполнитель — кликабельный (навигация на страницу исполнителя)
        var artist = new TextBlock
        {
            Text = track.Artist,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 136, 136, 136)),
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
        };
        // The artist line is always built and enabled for artist navigation, but it is only added
        // to the card when HomeShowDescriptions is on.
        ArtistNavigation.SetIsEnabled(artist, true);

        stack.Children.Add(coverGrid);
        stack.Children.Add(title);
        if (settings.HomeShowDescriptions)
        {
            // Показываем артиста здесь, если эта настройка включена.
            stack.Children.Add(artist);
        }

        // A non-empty meta is shown even when HomeShowDuration is off. For example, meta null,
        // HomeShowDuration on and DurationStr "3:45" gives "3:45"; any non-empty meta replaces the
        // duration.
        if (!string.IsNullOrEmpty(meta) || (settings.HomeShowDuration && !string.IsNullOrEmpty(track.DurationStr)))
        {
            // The negative top margin pulls this line closer to the text above it.
            var durTb = new TextBlock
            {
                Text = string.IsNullOrEmpty(meta) ? track.DurationStr : meta,
                Foreground = new SolidColorBrush(Color.FromArgb(160, 150, 150, 160)),
                FontSize = 11, Margin = new Thickness(0, -2, 0, 0)
            };
            stack.Children.Add(durTb);
        }

        cardGrid.Children.Add(stack);

        // Each hover calls WarmOnHover with the track, tints the border overlay and shows the
        // equalizer at 0.85 opacity if it is not already visible.
        cardGrid.PointerEntered += (s, e) =>
        {
            AudioPrefetcher.WarmOnHover(track);
            borderOverlay.Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255));
            if (eqContainer.Visibility != Visibility.Visible)
            {
                eqContainer.Visibility = Visibility.Visible;
                eqContainer.Opacity = 0.85;
            }
        };
        // On exit the tint is cleared, and the view model is checked at that moment. The equalizer
        // stays visible only when the current track matches this card's track and playback is on.
        cardGrid.PointerExited += (s, e) =>
        {
            borderOverlay.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            var cur = ViewModel.CurrentTrack;
            if (cur == null || !track.Matches(cur) || !ViewModel.IsPlaying)
            {
                eqContainer.Visibility = Visibility.Collapsed;
                eqContainer.Opacity = 0;
            }
        };

        // Each call appends one entry. Container is null when the caller passes none.
        _trackCardBindings.Add(new TrackCardBinding
        {
            Track = track,
            Container = container,
            EqOverlay = eqContainer,
            EqSb = eqStoryboard,
            BorderOverlay = borderOverlay,
            TitleText = title
        });

        // While TapSuppressed is set, taps do nothing; otherwise the view model plays or toggles
        // this track.
        cardGrid.Tapped += (s, e) =>
        {
            if (TapSuppressed) return;
            ViewModel.PlayOrToggleTrack(track);
        };

        // ПКМ по карточке — то же контекстное меню, что и у трека в Медиатеке.
        AttachTrackContextMenu(cardGrid, track);

        return cardGrid;
    }

    // Иконки пунктов контекстного меню.
    private static IconElement MenuIcon(SfSymbol symbol, bool danger = false)
        => SfIcon.CreateIconElement(symbol,
            new SolidColorBrush(danger ? Color.FromArgb(255, 235, 90, 90) : Color.FromArgb(255, 214, 214, 220)));

    private void AttachTrackContextMenu(FrameworkElement el, Track track)
    {
        // The callback passed to the service reloads the playlists section; the third argument is
        // left null.
        TrackContextMenuService.Attach(el, track, null,
            () => LoadPlaylistsSection());
    }

    // Контекстное меню для плейлистов
    private void AttachPlaylistContextMenu(FrameworkElement el, Playlist playlist)
    {
        el.RightTapped += (s, e) =>
        {
        };
    }

    // Скелетоны
    private void ShowSkeletons(Panel container, int count)
    {
        // Old skeleton storyboards are stopped before the children are cleared. Each new card
        // receives its index as a seed, so 3 cards get seeds 0, 1 and 2.
        StopSkeletons();
        container.Children.Clear();
        for (int i = 0; i < count; i++) container.Children.Add(CreateSkeletonCard(i));
    }

    private void StopSkeletons()
    {
        // An exception from Stop is swallowed so the remaining storyboards are still stopped and
        // the list is still cleared.
        foreach (var sb in _skeletonSbs) try { sb.Stop(); } catch { }
        _skeletonSbs.Clear();
    }

    /// <summary>
    /// Skeletons are requested at a fixed width of 160, whatever the track card size setting is.
    /// </summary>
    private UIElement CreateSkeletonCard(int seed = 0) => SoundyNative.Controls.Skeleton.Card(160, seed);

    // ===== ФАБРИКА: Создание карточки плейлиста =====
    private UIElement CreatePlaylistCard(Playlist playlist)
    {
        // Playlist cards use a fixed 160 px width, 18 px radius and 4 px margin, unlike track
        // cards, which follow the settings.
        var card = new Grid
        {
            Width = 160,
            Margin = new Thickness(0, 0, 4, 0),
            Background = new SolidColorBrush(Colors.Transparent)
        };
        var stack = new StackPanel { Spacing = 8 };

        var coverGrid = new Grid { Width = 160, Height = 160, CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(Color.FromArgb(255, 22, 21, 28)) };
        var cover = new Image
        {
            Width = 160, Height = 160,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill
        };
        // The cover is requested at 160, matching the fixed card width.
        CoverCacheService.SetCover(cover, playlist.CoverUrl, 160);

        var borderOverlay = new Border {
            CornerRadius = new CornerRadius(18),
            BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0))
        };
        
        // A round music-note badge is drawn in the top-left corner with a 10 px inset, over the
        // cover and the border tint.
        var playlistBadge = new Border {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 10, 0, 0),
            Child = new SfIcon { Symbol = SfSymbol.MusicNote, Foreground = new SolidColorBrush(Colors.White), Size = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };

        // Круглая кнопка «Play» в правом нижнем углу — запускает плейлист.
        var playBtn = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 10, 10),
        };
        // The 2 px left margin shifts the play glyph slightly right inside the white circle.
        playBtn.Child = new SfIcon { Symbol = SfSymbol.Play, Foreground = new SolidColorBrush(Colors.Black), Size = 13, Margin = new Thickness(2, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        coverGrid.Children.Add(cover);
        coverGrid.Children.Add(borderOverlay);
        coverGrid.Children.Add(playlistBadge);
        // The play button is added last, so it is drawn above every other layer of the cover.
        coverGrid.Children.Add(playBtn);

        var title = new TextBlock { Text = playlist.Title, Foreground = new SolidColorBrush(Colors.White),
            FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        // A playlist with 12 tracks shows "12 треков"; an empty track list shows the fixed
        // fallback text instead of a count.
        var count = new TextBlock { Text = playlist.Tracks.Count > 0 ? $"{playlist.Tracks.Count} треков" : "Подборка треков",
            Foreground = new SolidColorBrush(Color.FromArgb(255, 136, 136, 136)), FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };

        stack.Children.Add(coverGrid);
        stack.Children.Add(title);
        stack.Children.Add(count);
        card.Children.Add(stack);
        
        // Hover brightens both the border and the fill; the exit handler restores the exact values
        // the overlay was created with.
        card.PointerEntered += (s, e) =>
        {
            borderOverlay.BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));
            borderOverlay.Background = new SolidColorBrush(Color.FromArgb(14, 255, 255, 255));
        };

        card.PointerExited += (s, e) =>
        {
            borderOverlay.BorderBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
            borderOverlay.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        };
        
        // The playlist is selected before navigation. If MainWindow.Instance is null, the
        // selection is still set but no navigation happens.
        card.Tapped += (s, e) =>
        {
            if (TapSuppressed) return;
            ViewModel.SelectedPlaylist = playlist;
            MainWindow.Instance?.NavigateTo("Playlist");
        };

        // Круглая кнопка Play: запуск плейлиста (без перехода внутрь).
        playBtn.PointerPressed += (s, e) =>
        {
            // The press is marked handled, and a playlist with no tracks is not played.
            e.Handled = true;
            if (playlist.Tracks.Count > 0)
                ViewModel.PlayPlaylist(playlist);
        };

        // The playlist context menu is attached after the tap and play handlers.
        AttachPlaylistContextMenu(card, playlist);
        
        return card;
    }

    // Ключ трека — по Id (если есть) либо Title_Artist.
    private static string GetTrackKey(Track t) =>
        !string.IsNullOrWhiteSpace(t.Id) ? t.Id :
        $"{t.Title?.Trim().ToLowerInvariant()}_{t.Artist?.Trim().ToLowerInvariant()}";
}
