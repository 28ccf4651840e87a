/*
 * Shows one playlist or album as a page: a header with the cover, title, subtitle and artist
 * summary, a toolbar, and a track list built in code row by row. The constructor picks the
 * playlist from the shared view model and fills the page. It also hooks language and playback
 * events. Each rebuild of the list goes through RenderTrackRows, which applies the current search
 * filter and sort order, numbers the rows in display order and records each row's controls in
 * _trackBindings. UpdatePlayingState then uses those records to mark the current track. Width
 * changes feed one layout routine that switches the header and toolbar between a side-by-side and
 * a stacked layout at 780 pixels.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Windows.System;

namespace SoundyNative.Views
{
    public sealed partial class PlaylistPage : Page
    {
        /// <summary>
        /// The playlist shown on this page. It is null when the view model has no selected playlist
        /// and no own playlists, and then most handlers do nothing.
        /// </summary>
        private Playlist _playlist;
        /// <summary>
        /// Snapshot of the playlist's tracks taken in PopulateUi. Search and sorting always start
        /// from this list, not from the rows on screen.
        /// </summary>
        private List<Track> _allTracks = new List<Track>();
        /// <summary>
        /// True when the playlist has a non-blank AlbumArtist. This switches the labels, the
        /// description and the per-row artist display to album mode.
        /// </summary>
        private bool _isAlbum;
        /// <summary>
        /// True for a non-album that is either the liked-tracks playlist or one of the user's
        /// playlists. It decides whether the title is editable and the more menu is shown.
        /// </summary>
        private bool _isOwn;
        /// <summary>
        /// Album artist used to hide matching per-row artist lines and to open the artist card. It
        /// stays empty for playlists.
        /// </summary>
        private string _primaryArtist = "";
        /// <summary>
        /// Index into TrackSortCombo. Each value matches one case in SortTracks, and 0 keeps
        /// playlist order.
        /// </summary>
        private int _trackSortIndex;
        /// <summary>
        /// Starts false, so the first layout pass rebuilds the grids only if the page opens narrow.
        /// Until a switch happens, the grids keep the rows and columns defined in markup.
        /// </summary>
        private bool _isCompactLayout;
        /// <summary>
        /// Toggled by MoreDescription_Click. It tracks whether the description shows all lines or
        /// only two.
        /// </summary>
        private bool _isDescriptionExpanded;
        /// <summary>
        /// One entry per rendered row, in display order. It is cleared and refilled by
        /// RenderTrackRows, so it always matches the rows currently in TracksContainer.
        /// </summary>
        private readonly List<PlaylistTrackBinding> _trackBindings = new();

        /// <summary>
        /// Fills the page right away from the view model's selection. If nothing is selected, it
        /// falls back to the first own playlist.
        /// </summary>
        public PlaylistPage()
        {
            InitializeComponent();
            LiquidScroll.Attach(PageScrollViewer);
            _playlist = MainViewModel.Instance.SelectedPlaylist ?? MainViewModel.Instance.MyPlaylists.FirstOrDefault();
            PopulateUi();

            // Both handlers move onto the page's dispatcher before touching controls, because they
            // are raised by shared services rather than by this page.
            LocalizationService.LanguageChanged += (s, e) => DispatcherQueue.TryEnqueue(UpdateLanguage);
            UpdateLanguage();

            // Only play state and current-track changes matter here. Other view-model properties
            // are ignored so the rows are not restyled needlessly.
            MainViewModel.Instance.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.IsPlaying) || e.PropertyName == nameof(MainViewModel.CurrentTrack))
                {
                    DispatcherQueue.TryEnqueue(UpdatePlayingState);
                }
            };
        }

        /// <summary>
        /// Runs the width and layout passes once the scroll viewer has a real size. The entrance
        /// animation starts after them, so it plays on the final layout.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            UpdatePlaylistContentWidth();
            ApplyResponsiveLayout(PageScrollViewer.ActualWidth);
            StartEntranceAnimation();
        }

        /// <summary>
        /// Every resize recomputes both the capped content width and the compact/wide decision from
        /// the new viewport width.
        /// </summary>
        private void PageScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePlaylistContentWidth();
            ApplyResponsiveLayout(e.NewSize.Width);
        }

        /// <summary>
        /// Sizes PlaylistContent to the viewport minus the scroll padding and a further 16 pixels,
        /// capped at 1760. Example: a 1200-wide viewer with 24 padding on each side gives 1200 - 48
        /// - 16 = 1136.
        /// </summary>
        private void UpdatePlaylistContentWidth()
        {
            // Size events can arrive before the named elements exist, so the method returns
            // quietly in that case.
            if (PageScrollViewer == null || PlaylistContent == null) return;

            double availableWidth = PageScrollViewer.ActualWidth;
            double availableContentWidth = availableWidth -
                PageScrollViewer.Padding.Left -
                PageScrollViewer.Padding.Right -
                16;
            double targetWidth = Math.Min(1760, availableContentWidth);

            // The width is written only when the target is a positive finite number and the
            // current Width is unset (NaN) or differs by more than one pixel. This keeps sub-pixel
            // jitter from rewriting the width on every resize.
            if (double.IsFinite(targetWidth) &&
                targetWidth > 0 &&
                (!double.IsFinite(PlaylistContent.Width) || Math.Abs(PlaylistContent.Width - targetWidth) > 1))
            {
                PlaylistContent.Width = targetWidth;
            }
        }

        // Адаптируем шапку и поиск под фактический размер области, а не экран монитора.
        private void ApplyResponsiveLayout(double viewportWidth)
        {
            if (HeroHeaderGrid == null || PlaylistContent == null || viewportWidth <= 0) return;

            // Same width formula as UpdatePlaylistContentWidth, but clamped to at least 280 so the
            // stacked layout never computes negative sizes. Example: a 500-wide viewer with 24
            // padding on each side gives 500 - 48 - 16 = 436, which is compact.
            double availableWidth = Math.Max(
                280,
                Math.Min(
                    1760,
                    viewportWidth -
                    PageScrollViewer.Padding.Left -
                    PageScrollViewer.Padding.Right -
                    16));
            bool compact = availableWidth < 780;

            // Row and column definitions are rebuilt only when the mode flips. Repeated resizes
            // within one mode just adjust sizes below.
            if (compact != _isCompactLayout)
            {
                _isCompactLayout = compact;
                HeroHeaderGrid.ColumnDefinitions.Clear();
                HeroHeaderGrid.RowDefinitions.Clear();
                ToolbarGrid.ColumnDefinitions.Clear();
                ToolbarGrid.RowDefinitions.Clear();

                // Compact mode stacks the cover above the text and the toolbar actions above the
                // search box, each in a single star column.
                if (compact)
                {
                    HeroHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    HeroHeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    HeroHeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(PlaylistCoverFrame, 0);
                    Grid.SetColumn(PlaylistCoverFrame, 0);
                    Grid.SetRow(HeroTextPanel, 1);
                    Grid.SetColumn(HeroTextPanel, 0);

                    ToolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    ToolbarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    ToolbarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(PlaylistToolbarActions, 0);
                    Grid.SetColumn(PlaylistToolbarActions, 0);
                    Grid.SetRow(PlaylistSearchPanel, 1);
                    Grid.SetColumn(PlaylistSearchPanel, 0);
                }
                else
                {
                    // Wide mode uses an auto column for the cover next to a star column for the
                    // text. The toolbar puts actions left, a flexible gap in the middle and search
                    // in the third column.
                    HeroHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    HeroHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    HeroHeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(PlaylistCoverFrame, 0);
                    Grid.SetColumn(PlaylistCoverFrame, 0);
                    Grid.SetRow(HeroTextPanel, 0);
                    Grid.SetColumn(HeroTextPanel, 1);

                    ToolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    ToolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    ToolbarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    ToolbarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(PlaylistToolbarActions, 0);
                    Grid.SetColumn(PlaylistToolbarActions, 0);
                    Grid.SetRow(PlaylistSearchPanel, 0);
                    Grid.SetColumn(PlaylistSearchPanel, 2);
                }
            }

            // In compact mode the cover scales with width and is clamped to 140..220. Example:
            // availableWidth 436 gives (436 - 56) * 0.48 = 182.4. At 280 the result, 107.5, is
            // raised to 140.
            double coverSize = compact ? Math.Clamp((availableWidth - 56) * 0.48, 140, 220) : 220;
            PlaylistCoverFrame.Width = coverSize;
            PlaylistCoverFrame.Height = coverSize;
            PlaylistCoverFrame.Margin = compact ? new Thickness(0, 0, 0, 18) : new Thickness(0, 0, 30, 0);
            PlaylistCoverFrame.HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            // The compact title font is 6.5% of the width, clamped to 25..36. So 436 gives 28.3,
            // and anything above about 554 reaches the 36 cap.
            PlTitleBox.FontSize = compact ? Math.Clamp(availableWidth * 0.065, 25, 36) : 42;
            PlTitleBox.MaxWidth = compact ? availableWidth - 32 : double.PositiveInfinity;
            HeroTextPanel.MaxWidth = compact ? availableWidth - 32 : 850;

            if (compact)
            {
                PlaylistSearchPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                PlaylistSearchPanel.Margin = new Thickness(0, 10, 0, 0);
                // The search box fills the row minus 90 pixels, but never goes below 130. In wide
                // mode it is fixed at 200.
                if (PlaylistSearchInputHost != null)
                    PlaylistSearchInputHost.Width = Math.Max(130, availableWidth - 90);
            }
            else
            {
                PlaylistSearchPanel.HorizontalAlignment = HorizontalAlignment.Right;
                PlaylistSearchPanel.Margin = new Thickness(0);
                if (PlaylistSearchInputHost != null)
                    PlaylistSearchInputHost.Width = 200;
            }
        }

        /// <summary>
        /// Builds one storyboard that slides the cover, text, toolbar and track list up into place
        /// and fades in the header, toolbar and tracks. Lower sections start lower and run slightly
        /// longer, so they settle in sequence.
        /// </summary>
        private void StartEntranceAnimation()
        {
            try
            {
                Storyboard sb = new Storyboard();

                // Cover X and Y scale both animate from 0.9 to 1.0 on the Trans_CoverScale
                // transform, giving a uniform zoom-in.
                var coverAnimScaleX = new DoubleAnimation { From = 0.9, To = 1.0, Duration = TimeSpan.FromMilliseconds(210), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                Storyboard.SetTarget(coverAnimScaleX, Trans_CoverScale);
                Storyboard.SetTargetProperty(coverAnimScaleX, "ScaleX");
                sb.Children.Add(coverAnimScaleX);

                var coverAnimScaleY = new DoubleAnimation { From = 0.9, To = 1.0, Duration = TimeSpan.FromMilliseconds(210), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                Storyboard.SetTarget(coverAnimScaleY, Trans_CoverScale);
                Storyboard.SetTargetProperty(coverAnimScaleY, "ScaleY");
                sb.Children.Add(coverAnimScaleY);

                var coverAnimY = new DoubleAnimation { From = 14, To = 0, Duration = TimeSpan.FromMilliseconds(210), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                Storyboard.SetTarget(coverAnimY, Trans_CoverY);
                Storyboard.SetTargetProperty(coverAnimY, "Y");
                sb.Children.Add(coverAnimY);

                var heroTextAnimY = new DoubleAnimation { From = 26, To = 0, Duration = TimeSpan.FromMilliseconds(220), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                Storyboard.SetTarget(heroTextAnimY, Trans_HeroText);
                Storyboard.SetTargetProperty(heroTextAnimY, "Y");
                sb.Children.Add(heroTextAnimY);

                var toolbarAnimY = new DoubleAnimation { From = 22, To = 0, Duration = TimeSpan.FromMilliseconds(230), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                Storyboard.SetTarget(toolbarAnimY, Trans_Toolbar);
                Storyboard.SetTargetProperty(toolbarAnimY, "Y");
                sb.Children.Add(toolbarAnimY);

                var tracksAnimY = new DoubleAnimation { From = 36, To = 0, Duration = TimeSpan.FromMilliseconds(240), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                Storyboard.SetTarget(tracksAnimY, Trans_Tracks);
                Storyboard.SetTargetProperty(tracksAnimY, "Y");
                sb.Children.Add(tracksAnimY);

                // The opacity fades have no easing and are shorter than the slides, so content is
                // fully visible before movement ends.
                var opacityAnim = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(160) };
                Storyboard.SetTarget(opacityAnim, HeroHeaderGrid);
                Storyboard.SetTargetProperty(opacityAnim, "Opacity");
                sb.Children.Add(opacityAnim);

                var toolbarOpacity = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(180) };
                Storyboard.SetTarget(toolbarOpacity, ToolbarGrid);
                Storyboard.SetTargetProperty(toolbarOpacity, "Opacity");
                sb.Children.Add(toolbarOpacity);

                var tracksOpacity = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(220) };
                Storyboard.SetTarget(tracksOpacity, TracksSectionPanel);
                Storyboard.SetTargetProperty(tracksOpacity, "Opacity");
                sb.Children.Add(tracksOpacity);

                sb.Begin();
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds everything derived from _playlist: cover, title, labels, ownership flags,
        /// subtitle, artist summary and the full track list. Context-menu callbacks call it again
        /// after they change the playlist.
        /// </summary>
        private void PopulateUi()
        {
            if (_playlist == null) return;

            CoverCacheService.SetCover(PlCover, _playlist.CoverUrl, 260);
            PlTitleBox.Text = _playlist.Title;

            // _allTracks is assigned before the sort box is reset. If resetting the index raises
            // SelectionChanged, the handler then renders the new track list, not the previous one.
            _allTracks = _playlist.Tracks.ToList();
            TrackSortCombo.SelectedIndex = 0;
            _trackSortIndex = 0;

            var vm = MainViewModel.Instance;
            _isAlbum = !string.IsNullOrWhiteSpace(_playlist.AlbumArtist);
            // Albums are never treated as own, even if they appear in MyPlaylists. "pl_liked"
            // counts as own without being in that list.
            _isOwn = !_isAlbum && (_playlist.Id == "pl_liked" || vm.MyPlaylists.Contains(_playlist));

            TxtPlaylistEyebrow.Text = _isAlbum
                ? (string.IsNullOrWhiteSpace(_playlist.AlbumMeta) ? "Альбом" : _playlist.AlbumMeta.ToUpperInvariant())
                : (_isOwn ? "Ваша коллекция" : "Плейлист");

            _primaryArtist = _isAlbum ? _playlist.AlbumArtist : "";
            if (_isAlbum)
                TxtArtistName.Text = _playlist.AlbumArtist.ToUpperInvariant();
            else if (_isOwn)
                TxtArtistName.Text = AuthService.Current is { } user && !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : "Вы";
            BtnArtistLink.Visibility = (_isAlbum || _isOwn) ? Visibility.Visible : Visibility.Collapsed;
            // The liked-tracks playlist is own but stays read-only and gets no more menu, so it
            // cannot be renamed or deleted from here.
            PlTitleBox.IsReadOnly = !_isOwn || _playlist.Id == "pl_liked";
            BtnPlMore.Visibility = (_isOwn && _playlist.Id != "pl_liked") ? Visibility.Visible : Visibility.Collapsed;

            UpdateTrackSortLanguage();

            // Вычисляем длительность
            long totalSeconds = 0;
            // Only durations in exactly m:ss form with two integer parts are counted. Example:
            // "3:45" adds 225 seconds, while "1:02:03" or "3:4x" add nothing.
            foreach (var track in _allTracks)
            {
                if (!string.IsNullOrWhiteSpace(track.DurationStr) && track.DurationStr.Contains(':'))
                {
                    string[] parts = track.DurationStr.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int m) && int.TryParse(parts[1], out int s))
                    {
                        totalSeconds += (m * 60) + s;
                    }
                }
            }

            // Leftover seconds are dropped. Example: 4000 seconds gives 66 minutes, shown as "1 ч
            // 6 мин". Under one minute in total, the duration part is left out of the subtitle.
            int totalMinutes = (int)(totalSeconds / 60);
            string durationStr = totalMinutes >= 60 ? $"{totalMinutes / 60} ч {totalMinutes % 60} мин" : $"{totalMinutes} мин";

            // Формируем текст субтитров
            var typeLabel = _isAlbum
                ? (string.IsNullOrWhiteSpace(_playlist.AlbumMeta) ? "Альбом" : _playlist.AlbumMeta)
                : "Плейлист";
            // The subtitle always has the type label and a track count declined by Plural.
            // Example: 21 tracks gives "21 песня" and 12 gives "12 песен".
            var subtitle = new List<string>
            {
                typeLabel,
                $"{_allTracks.Count} {Plural(_allTracks.Count, "песня", "песни", "песен")}"
            };

            if (totalMinutes > 0)
            {
                subtitle.Add(durationStr);
            }

            PlSubtitle.Text = string.Join(" • ", subtitle);

            // ДИНАМИЧЕСКИЙ РАСЧЕТ ОПИСАНИЯ: исполнители по количеству песен
            var artistCounts = _allTracks
                .Where(t => !string.IsNullOrWhiteSpace(t.Artist))
                .GroupBy(t => t.Artist.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .ToList();

            // Albums get no description. Playlists where no track has an artist also get none, and
            // the description is then collapsed below.
            if (_isAlbum || artistCounts.Count == 0)
            {
                PlDescription.Text = "";
            }
            else
            {
                // Up to four artists are named, and the rest are counted. Example: six distinct
                // artists gives four names plus "и ещё 2 Исполнителя".
                var topArtists = string.Join(", ", artistCounts.Take(4));
                int extraCount = artistCounts.Count - 4;
                PlDescription.Text = extraCount > 0
                    ? $"В плейлисте: {topArtists} и ещё {extraCount} {Plural(extraCount, "Исполнитель", "Исполнителя", "Исполнителей")}"
                    : $"В плейлисте: {topArtists}";
            }

            PlDescription.Visibility = PlDescription.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The expand button is always hidden here, so the two-line toggle is not offered after
            // a repopulate.
            BtnMoreDescription.Visibility = Visibility.Collapsed;
            RenderTrackRows(_allTracks);
        }

        /// <summary>
        /// Replaces every row. Numbering starts at 1 in the sorted, filtered order, so the numbers
        /// show screen position rather than position in the playlist.
        /// </summary>
        private void RenderTrackRows(IEnumerable<Track> tracks)
        {
            TracksContainer.Children.Clear();
            _trackBindings.Clear();
            int idx = 1;
            foreach (var track in SortTracks(tracks))
            {
                var row = CreatePlaylistTrackRow(track, idx++);
                TracksContainer.Children.Add(row);
            }
            // Rows are created in their idle state, so the current-track highlight has to be
            // applied again after every rebuild.
            UpdatePlayingState();
        }

        /// <summary>
        /// Null titles, artists and albums compare as empty strings, so they come first in
        /// ascending order. LINQ ordering is stable, so ties keep playlist order. Any index outside
        /// 1..8 returns the input unchanged.
        /// </summary>
        private IEnumerable<Track> SortTracks(IEnumerable<Track> tracks)
        {
            var compareText = StringComparer.CurrentCultureIgnoreCase;
            return _trackSortIndex switch
            {
                1 => tracks.OrderBy(t => t.Title ?? string.Empty, compareText),
                2 => tracks.OrderByDescending(t => t.Title ?? string.Empty, compareText),
                3 => tracks.OrderBy(t => t.Artist ?? string.Empty, compareText),
                4 => tracks.OrderByDescending(t => t.Artist ?? string.Empty, compareText),
                5 => tracks.OrderBy(t => t.Album ?? string.Empty, compareText),
                6 => tracks.OrderByDescending(t => t.Album ?? string.Empty, compareText),
                7 => tracks.OrderBy(GetTrackDuration),
                8 => tracks.OrderByDescending(GetTrackDuration),
                _ => tracks
            };
        }

        /// <summary>
        /// Invariant TimeSpan parsing reads "3:45" as 3 h 45 min. Every m:ss string is scaled by
        /// the same factor, so their relative order is kept. Strings that fail to parse, such as
        /// "4:70", fall back to Duration, and negative values count as zero.
        /// </summary>
        private static TimeSpan GetTrackDuration(Track track)
        {
            if (TimeSpan.TryParse(track.DurationStr, CultureInfo.InvariantCulture, out TimeSpan parsed))
                return parsed;

            return track.Duration > TimeSpan.Zero ? track.Duration : TimeSpan.Zero;
        }

        /// <summary>
        /// Relabels the heading, the sort options and the search hints. Only the language code "EN"
        /// selects English; every other code gets Russian.
        /// </summary>
        private void UpdateTrackSortLanguage()
        {
            bool english = LocalizationService.CurrentLanguage == "EN";
            PlaylistTracksHeading.Text = english ? "Tracks" : "Треки";

            // Both label arrays must stay index-aligned with the cases in SortTracks, because the
            // combo's selected index is used directly as the sort key.
            var russianOptions = new[]
            {
                "порядок плейлиста", "название · а—я", "название · я—а",
                "исполнитель · а—я", "исполнитель · я—а", "альбом · а—я",
                "альбом · я—а", "длительность · короче", "длительность · длиннее"
            };
            var englishOptions = new[]
            {
                "playlist order", "title · a—z", "title · z—a",
                "artist · a—z", "artist · z—a", "album · a—z",
                "album · z—a", "duration · shortest", "duration · longest"
            };
            var options = english ? englishOptions : russianOptions;
            // Labels are applied only to the first min(items, labels) combo entries, and only to
            // entries that are ComboBoxItem. Extra items or labels are left alone.
            for (int i = 0; i < Math.Min(TrackSortCombo.Items.Count, options.Length); i++)
            {
                if (TrackSortCombo.Items[i] is ComboBoxItem item)
                    item.Content = options[i];
            }

            if (english)
            {
                TxtSearchPlaceholder.Text = _isAlbum ? "Search this album" : "Search this playlist";
                ToolTipService.SetToolTip(TxtSearchBox, "filter by track title, artist or album");
                AutomationProperties.SetName(TxtSearchBox, "search tracks in this playlist");
            }
            else
            {
                TxtSearchPlaceholder.Text = _isAlbum ? "Поиск по альбому" : "Поиск по плейлисту";
                ToolTipService.SetToolTip(TxtSearchBox, "фильтр по названию, артисту или альбому");
                AutomationProperties.SetName(TxtSearchBox, "Поиск треков в плейлисте");
            }
        }

        // Вспомогательная функция склонения слов
        private static string Plural(int n, string one, string few, string many)
        {
            // Russian-style noun agreement: a last digit of 1 (but not 11) takes the first form,
            // 2–4 (but not 12–14) takes the second, and everything else takes the third. Example:
            // 22 gives "few", 14 gives "many" and 101 gives "one".
            int lastDigit = n % 10;
            int lastTwoDigits = n % 100;
            if (lastDigit == 1 && lastTwoDigits != 11) return one;
            if (lastDigit >= 2 && lastDigit <= 4 && (lastTwoDigits < 12 || lastTwoDigits > 14)) return few;
            return many;
        }

        /// <summary>
        /// Builds one track row and wires its hover, tap, download, like and menu behaviour. It
        /// also records the row's controls in _trackBindings, so the caller must clear that list
        /// together with the container.
        /// </summary>
        private UIElement CreatePlaylistTrackRow(Track track, int index)
        {
            var rowBorder = new Border
            {
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 7, 12, 7),
                MinHeight = 62,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var rowGrid = new Grid();
            // Fixed columns for the number, cover, duration and actions leave all remaining width
            // to the title and artist column.
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });  // #
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });  // cover
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // title/artist
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });  // duration
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) }); // actions

            // 1. Мини-контейнер номера и иконок воспроизведения
            var numContainer = new Grid { VerticalAlignment = VerticalAlignment.Center };
            var idxText = new TextBlock
            {
                Text = index.ToString(),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 148)),
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var hoverPlayIcon = new SfIcon
            {
                Symbol = SfSymbol.Play,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                Size = 13,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = Visibility.Collapsed
            };
            numContainer.Children.Add(idxText);
            numContainer.Children.Add(hoverPlayIcon);
            Grid.SetColumn(numContainer, 0);
            rowGrid.Children.Add(numContainer);

            // Cover with rounded corners
            var coverBorder = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 27, 27, 31)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            var img = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            CoverCacheService.SetCover(img, track.CoverUrl, 56);
            coverBorder.Child = img;
            Grid.SetColumn(coverBorder, 1);
            rowGrid.Children.Add(coverBorder);

            // Title with optional artist
            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
            var titleText = new TextBlock
            {
                Text = track.Title,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textStack.Children.Add(titleText);

            if (!string.IsNullOrWhiteSpace(track.Artist))
            {
                // On an album, a track whose artist equals the album artist (ignoring case) shows
                // no artist line. Featured or different artists are still shown.
                bool isAlbumPrimaryArtist = _isAlbum && track.Artist.Equals(_primaryArtist, StringComparison.OrdinalIgnoreCase);
                if (!isAlbumPrimaryArtist)
                {
                    var artistText = new TextBlock
                    {
                        Text = track.Artist,
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 148)),
                        FontSize = 11.5,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    // Marks the artist text for ArtistNavigation, which enables navigation to the
                    // artist from that text.
                    ArtistNavigation.SetIsEnabled(artistText, true);
                    textStack.Children.Add(artistText);
                }
            }

            Grid.SetColumn(textStack, 2);
            rowGrid.Children.Add(textStack);

            // Duration
            var durText = new TextBlock
            {
                Text = !string.IsNullOrEmpty(track.DurationStr) ? track.DurationStr : "3:20",
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 148)),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(durText, 3);
            rowGrid.Children.Add(durText);

            // Actions
            var actionsPanel = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Download toggle
            var dlBtn = new Button
            {
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4)
            };
            var dlIcon = new SfIcon
            {
                Symbol = SfSymbol.Download,
                Size = 13,
                Foreground = new SolidColorBrush(track.IsDownloaded ? Windows.UI.Color.FromArgb(255, 56, 189, 248) : Windows.UI.Color.FromArgb(255, 140, 140, 148))
            };
            dlBtn.Content = dlIcon;
            // The download button only flips the track's IsDownloaded flag, recolours the icon and
            // shows a toast. Nothing else is started from this handler.
            dlBtn.Click += (s, e) =>
            {
                track.IsDownloaded = !track.IsDownloaded;
                dlIcon.Foreground = new SolidColorBrush(track.IsDownloaded ? Windows.UI.Color.FromArgb(255, 56, 189, 248) : Windows.UI.Color.FromArgb(255, 140, 140, 148));
                MainWindow.Instance?.ShowNotificationToast(track.IsDownloaded ? "Загрузка завершена" : "Загрузка удалена", track.Artist + " - " + track.Title);
            };
            actionsPanel.Children.Add(dlBtn);

            // Star favorite toggle
            var starBtn = new Button
            {
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4)
            };
            var starIcon = new SfIcon
            {
                Symbol = track.IsLiked ? SfSymbol.StarFilled : SfSymbol.Star,
                Size = 13,
                Foreground = new SolidColorBrush(track.IsLiked ? Windows.UI.Color.FromArgb(255, 250, 88, 106) : Windows.UI.Color.FromArgb(255, 140, 140, 148))
            };
            starBtn.Content = starIcon;
            // The icon is refreshed from track.IsLiked after ToggleLike returns, so it reflects
            // whatever state the view model ends up with.
            starBtn.Click += (s, e) =>
            {
                MainViewModel.Instance.ToggleLike(track);
                starIcon.Symbol = track.IsLiked ? SfSymbol.StarFilled : SfSymbol.Star;
                starIcon.Foreground = new SolidColorBrush(track.IsLiked ? Windows.UI.Color.FromArgb(255, 250, 88, 106) : Windows.UI.Color.FromArgb(255, 140, 140, 148));
            };
            actionsPanel.Children.Add(starBtn);

            // More button
            var moreBtn = new Button
            {
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
                Content = new SfIcon { Symbol = SfSymbol.Ellipsis, Size = 14, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 148)) }
            };
            moreBtn.Click += (s, e) =>
            {
                // After a menu action, the callback runs PopulateUi, which rebuilds the whole
                // page, including the rows and the header totals.
                TrackContextMenuService.Show(moreBtn, new Windows.Foundation.Point(0, 30), track, _playlist, () => PopulateUi());
            };
            actionsPanel.Children.Add(moreBtn);

            Grid.SetColumn(actionsPanel, 4);
            rowGrid.Children.Add(actionsPanel);

            rowBorder.Child = rowGrid;

            // Hover illuminates the row rather than just swapping a glyph
            rowBorder.PointerEntered += (s, e) =>
            {
                rowBorder.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(25, 255, 255, 255));
                idxText.Visibility = Visibility.Collapsed;
                hoverPlayIcon.Visibility = Visibility.Visible;
            };
            rowBorder.PointerExited += (s, e) =>
            {
                rowBorder.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                // Leaving a row restores the number only when the row is not the current track, so
                // the playing row keeps its play or pause icon.
                if (!(MainViewModel.Instance.CurrentTrack is { } ct && track.Matches(ct)))
                {
                    idxText.Visibility = Visibility.Visible;
                    hoverPlayIcon.Visibility = Visibility.Collapsed;
                }
            };

            // Tapping a track from a playlist other than the selected one makes this playlist
            // selected and turns wave mode off. It then refills the queue with the playlist's
            // tracks in playlist order, ignoring search and sort, and plays the tapped track.
            // Otherwise it plays or toggles the tapped track.
            rowBorder.Tapped += (s, e) =>
            {
                if (_playlist != null)
                {
                    if (MainViewModel.Instance.SelectedPlaylist?.Id != _playlist.Id)
                    {
                        MainViewModel.Instance.SelectedPlaylist = _playlist;
                        MainViewModel.Instance.IsWaveActive = false;
                        MainViewModel.Instance.Queue.Clear();
                        foreach (var t in _playlist.Tracks) MainViewModel.Instance.Queue.Add(t);
                        MainViewModel.Instance.PlayTrack(track);
                        return;
                    }
                }
                MainViewModel.Instance.PlayOrToggleTrack(track);
            };

            // Attaches the same context menu as the more button to the whole row, with the same
            // repopulate callback.
            TrackContextMenuService.Attach(rowBorder, track, _playlist, () => PopulateUi());

            _trackBindings.Add(new PlaylistTrackBinding
            {
                Track = track,
                IndexText = idxText,
                HoverPlayIcon = hoverPlayIcon,
                TitleText = titleText,
                StarIcon = starIcon,
                RowRoot = rowBorder
            });

            return rowBorder;
        }

        /// <summary>
        /// Walks every recorded row. The row matching the current track shows a pause icon while
        /// playing and a play icon while paused, with its number hidden. All other rows go back to
        /// showing their number.
        /// </summary>
        private void UpdatePlayingState()
        {
            var current = MainViewModel.Instance.CurrentTrack;
            var isPlaying = MainViewModel.Instance.IsPlaying;
            var activeBrush = new SolidColorBrush(Microsoft.UI.Colors.White);
            var normalBrush = new SolidColorBrush(Microsoft.UI.Colors.White);

            foreach (var binding in _trackBindings)
            {
                // Rows are matched with Track.Matches rather than by reference, so a current track
                // held as a different instance can still be highlighted.
                if (current != null && binding.Track.Matches(current))
                {
                    binding.TitleText.Foreground = activeBrush;
                    binding.HoverPlayIcon.Symbol = isPlaying ? SfSymbol.Pause : SfSymbol.Play;
                    binding.HoverPlayIcon.Foreground = activeBrush;
                    binding.HoverPlayIcon.Visibility = Visibility.Visible;
                    binding.IndexText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    binding.TitleText.Foreground = normalBrush;
                    binding.HoverPlayIcon.Symbol = SfSymbol.Play;
                    binding.HoverPlayIcon.Foreground = normalBrush;
                    binding.HoverPlayIcon.Visibility = Visibility.Collapsed;
                    binding.IndexText.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// The placeholder is shown only while the box is empty. Every text change re-renders the
        /// list with the current filter and sort.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtSearchPlaceholder != null)
            {
                TxtSearchPlaceholder.Visibility = string.IsNullOrEmpty(TxtSearchBox.Text) ?
                    Visibility.Visible : Visibility.Collapsed;
            }

            RenderTrackRows(GetVisibleTracks());
        }

        private IEnumerable<Track> GetVisibleTracks()
        {
            // The query is trimmed first, so a query of only spaces shows every track. Matching is
            // a case-insensitive substring test on title, artist or album, and null fields never
            // match.
            string query = TxtSearchBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(query))
                return _allTracks;

            return _allTracks.Where(t =>
                (t.Title?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (t.Artist?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (t.Album?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        private void TrackSortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A negative index (no selection) is ignored, so the previous sort stays in effect.
            if (TrackSortCombo.SelectedIndex < 0) return;

            _trackSortIndex = TrackSortCombo.SelectedIndex;
            if (_playlist != null)
            {
                RenderTrackRows(GetVisibleTracks());
            }
        }

        private void ArtistLink_Click(object sender, RoutedEventArgs e)
        {
            // For own playlists the artist link opens the profile page. For albums it opens the
            // card of the album artist. Other playlists do nothing.
            if (_isOwn)
            {
                MainWindow.Current?.NavigateTo("Profile");
                return;
            }

            if (!string.IsNullOrWhiteSpace(_primaryArtist))
            {
                MainViewModel.Instance.OpenArtistCard(_primaryArtist);
            }
        }

        private void MoreDescription_Click(object sender, RoutedEventArgs e)
        {
            _isDescriptionExpanded = !_isDescriptionExpanded;
            // Expanding raises the line limit to 99, and collapsing returns it to two lines.
            PlDescription.MaxLines = _isDescriptionExpanded ? 99 : 2;
            TxtMoreDescription.Text = _isDescriptionExpanded ? "Свернуть" : "Ещё";
        }

        private void NavBack_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.GoBack();
        }

        private void NavForward_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.GoForward();
        }

        /// <summary>
        /// Both this handler and PlAdd_Click only show a confirmation toast naming the playlist.
        /// </summary>
        private void PlFavorite_Click(object sender, RoutedEventArgs e)
        {
            if (_playlist != null)
            {
                MainWindow.Instance?.ShowNotificationToast("Любимое", "Плейлист '" + _playlist.Title + "' добавлен в любимое");
            }
        }

        private void PlAdd_Click(object sender, RoutedEventArgs e)
        {
            if (_playlist != null)
            {
                MainWindow.Instance?.ShowNotificationToast("Медиатека", "Плейлист '" + _playlist.Title + "' сохранен в медиатеку");
            }
        }

        private void PlDownload_Click(object sender, RoutedEventArgs e)
        {
            if (_playlist != null)
            {
                // Marks every track of the playlist as downloaded, then re-renders from _allTracks
                // with the current sort so the row icons pick up the new state. The search filter
                // is not applied to this list.
                foreach (var track in _playlist.Tracks) track.IsDownloaded = true;
                RenderTrackRows(_allTracks);
                MainWindow.Instance?.ShowNotificationToast("Загрузка", "Плейлист '" + _playlist.Title + "' загружен");
            }
        }

        /// <summary>
        /// The more menu offers rename and delete. It is shown only for own playlists other than
        /// liked tracks, as set in PopulateUi.
        /// </summary>
        private void PlMore_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && _playlist != null)
            {
                var menu = new SoundyContextMenu();

                var renameItem = new SoundyContextMenuItem { Text = "Переименовать" };
                renameItem.Click += async (s, ev) =>
                {
                    var box = new TextBox { Text = _playlist.Title };
                    var dialog = new ContentDialog
                    {
                        Title = "переименовать плейлист",
                        Content = box,
                        PrimaryButtonText = "сохранить",
                        CloseButtonText = "отмена",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = this.XamlRoot
                    };
                    // The new title is saved only when the dialog is confirmed with non-blank
                    // text. It is trimmed before it is passed to RenamePlaylist and shown in the
                    // title box.
                    var r = await dialog.ShowAsync();
                    if (r == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(box.Text))
                    {
                        MainViewModel.Instance.RenamePlaylist(_playlist, box.Text.Trim());
                        PlTitleBox.Text = box.Text.Trim();
                        MainWindow.Current?.UpdateUserPlaylists();
                    }
                };
                menu.Items.Add(renameItem);

                menu.Items.Add(new SoundyContextMenuSeparator());

                var deleteItem = new SoundyContextMenuItem { Text = "Удалить плейлист", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 239, 68, 68)) };
                // Deleting refreshes the sidebar's playlist list and navigates to the library,
                // because this page's playlist no longer exists.
                deleteItem.Click += (s, ev) =>
                {
                    MainViewModel.Instance.DeletePlaylist(_playlist);
                    MainWindow.Current?.UpdateUserPlaylists();
                    MainWindow.Current?.NavigateTo("Library");
                };
                menu.Items.Add(deleteItem);

                menu.ShowAt(element);
            }
        }

        /// <summary>
        /// Only the Play All label comes from LocalizationService here. The sort and search texts
        /// are set separately in UpdateTrackSortLanguage.
        /// </summary>
        private void UpdateLanguage()
        {
            TxtPlayAll.Text = LocalizationService.Get("PlayAll");
        }

        private void PlayAll_Click(object sender, RoutedEventArgs e)
        {
            if (_playlist != null)
            {
                MainViewModel.Instance.PlayPlaylist(_playlist);
            }
        }

        private void Shuffle_Click(object sender, RoutedEventArgs e)
        {
            if (_playlist != null)
            {
                MainViewModel.Instance.ShufflePlaylist(_playlist);
            }
        }

        /// <summary>
        /// Typing into an editable title commits on focus loss, but only when the text is non-blank
        /// and differs from the current title. The text is passed as typed, without trimming.
        /// </summary>
        private void PlTitleBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_playlist != null && !PlTitleBox.IsReadOnly && !string.IsNullOrWhiteSpace(PlTitleBox.Text) && PlTitleBox.Text != _playlist.Title)
            {
                MainViewModel.Instance.RenamePlaylist(_playlist, PlTitleBox.Text);
                MainWindow.Current?.UpdateUserPlaylists();
            }
        }
        /// <summary>
        /// Holds references to one row's controls, so the playing-state refresh can restyle rows
        /// without searching the visual tree.
        /// </summary>
        private sealed class PlaylistTrackBinding
        {
            public Track Track { get; set; } = null!;
            public TextBlock IndexText { get; set; } = null!;
            public SfIcon HoverPlayIcon { get; set; } = null!;
            public TextBlock TitleText { get; set; } = null!;
            public SfIcon StarIcon { get; set; } = null!;
            public Border RowRoot { get; set; } = null!;
        }
    }
}
