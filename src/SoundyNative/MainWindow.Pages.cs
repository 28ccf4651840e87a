/*
 * Builds the artist page's visual pieces: a looping muted avatar video, audience chips, the
 * top-tracks area in card or list layout, shuffle and play actions, and release-category filters.
 * The artist name and a generation number passed into the async and media callbacks are compared
 * against _artistLoadGeneration and _artistPageFor, so work that finishes after another artist
 * load has started changes nothing. Both top-track renderers clear the card grid and the list
 * container, fill one of them and show only that one. Playing from either view goes through
 * PlayArtistList, which replaces the whole queue before starting the chosen track.
 */
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.System;
using Windows.UI;

namespace SoundyNative;

public sealed partial class MainWindow
{
    private void StartArtistAvatarVideo(string artistName, int generation)
    {
        // Any earlier video is stopped first, so a player from the previous artist cannot keep
        // running or reveal its frame over this page.
        StopArtistAvatarVideo();
        var normalized = artistName.Trim();
        string? localPath = null;
        Uri source;
        // Only two names, trimmed and compared case-insensitively, have a video; the first maps to
        // a file under the app folder, the second to a remote address, and every other artist
        // returns here with no video.
        if (normalized.Equals("Dead Larry", StringComparison.OrdinalIgnoreCase))
        {
            localPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Artists", "dead-larry-avatar.mp4");
            source = new Uri(localPath, UriKind.Absolute);
        }
        else if (normalized.Equals("СИМОЧКА", StringComparison.OrdinalIgnoreCase))
            source = new Uri("https://media.example/media/artist-avatars/simochka.mp4", UriKind.Absolute);
        else
            return;
        // Only the local file can be checked before playback; a missing remote source is reported
        // later through MediaFailed.
        if (localPath != null && !System.IO.File.Exists(localPath))
        {
            App.AppLog($"Artist avatar video missing: {localPath}");
            return;
        }
        try
        {
            // The player belongs to the ArtistAvatarVideo element; when there is none, the method
            // returns without changing the page.
            var player = ArtistAvatarVideo.MediaPlayer;
            if (player is null) return;
            player.IsLoopingEnabled = true;
            player.Volume = 0;
            // The field is set before the handlers run, because both handlers compare it with this
            // player to tell whether they are stale.
            _artistAvatarVideoPlayer = player;
            // MediaPlayer raises its events off the UI thread, so the visibility changes are
            // posted through DispatcherQueue.
            player.MediaOpened += (_, _) => DispatcherQueue.TryEnqueue(() =>
            {
                // The frame becomes visible only if this load is still current, this player is
                // still the active one and the page still shows the same artist; only then are the
                // static avatar and fallback hidden.
                if (generation != _artistLoadGeneration || _artistAvatarVideoPlayer != player || !string.Equals(_artistPageFor, artistName, StringComparison.OrdinalIgnoreCase)) return;
                ArtistCardAvatar.Visibility = Visibility.Collapsed;
                ArtistAvatarFallback.Visibility = Visibility.Collapsed;
                ArtistAvatarVideoFrame.Visibility = Visibility.Visible;
            });
            player.MediaFailed += (_, e) => DispatcherQueue.TryEnqueue(() =>
            {
                App.AppLog($"Artist avatar video failed ({artistName}): {e.ErrorMessage}");
                // The failure is logged even when stale, but the UI is changed only while this
                // load and player are still current.
                if (generation != _artistLoadGeneration || _artistAvatarVideoPlayer != player) return;
                ArtistAvatarVideoFrame.Visibility = Visibility.Collapsed;
                // The fallback placeholder appears only if the static avatar is not already
                // showing, so the card never shows both.
                ArtistAvatarFallback.Visibility = ArtistCardAvatar.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                _artistAvatarVideoPlayer = null;
                // Clearing the source is wrapped so a player that is already shutting down cannot
                // throw out of the dispatcher callback.
                try { player.Source = null; } catch { }
            });
            player.Source = MediaSource.CreateFromUri(source);
            player.Play();
        }
        catch (Exception ex)
        {
            App.AppLog($"Artist avatar video could not start ({artistName}): {ex.Message}");
            // Any exception while setting up is logged and then cleaned up through the same stop
            // path, hiding the frame and releasing the player.
            StopArtistAvatarVideo();
        }
    }

    private void StopArtistAvatarVideo()
    {
        // The field is cleared before pausing, so MediaOpened or MediaFailed callbacks that arrive
        // afterwards see a different player and do nothing.
        var player = _artistAvatarVideoPlayer;
        _artistAvatarVideoPlayer = null;
        ArtistAvatarVideoFrame.Visibility = Visibility.Collapsed;
        if (player == null) return;
        try { player.Pause(); } catch { }
        try { player.Source = null; } catch { }
    }

    private void ArtistAvatarVideoFrame_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not UIElement element) return;
        try
        {
            // Clips the element's composition visual to a circle centred at (102,102) with radius
            // 102, the circle inscribed in a 204-by-204 area from its top-left corner; a failure
            // is only logged and leaves the video unclipped.
            var compositor = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(element).Compositor;
            var geometry = compositor.CreateEllipseGeometry();
            geometry.Center = new System.Numerics.Vector2(102, 102);
            geometry.Radius = new System.Numerics.Vector2(102, 102);
            Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(element).Clip = compositor.CreateGeometricClip(geometry);
        }
        catch (Exception ex) { App.AppLog($"Artist avatar video circle clip failed: {ex.Message}"); }
    }

    /// <summary>
    /// Creates a rounded, faintly outlined pill holding one line of semi-transparent white text,
    /// used for artist statistics shown in ArtistMetaContainer.
    /// </summary>
    private static Border ArtistMetaChip(string text) => new()
    {
        Background = new SolidColorBrush(Color.FromArgb(5, 255, 255, 255)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(13, 255, 255, 255)),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
        Padding = new Thickness(10,4,10,4),
        Child = new TextBlock { Text = text, Foreground = new SolidColorBrush(Color.FromArgb(200,255,255,255)), FontSize = 13 }
    };

    private static string FormatArtistAudience(long count, string one, string few, string many)
    {
        // Counts of a million or more are divided and shown with at most one decimal plus "млн",
        // for example 2,450,000 gives 2.5 millions; thousands get "тыс.", so 15,300 gives 15.3;
        // smaller counts are grouped with RuCulture.
        string number = count >= 1_000_000 ? $"{count / 1_000_000.0:0.#} млн"
            : count >= 1_000 ? $"{count / 1_000.0:0.#} тыс."
            : count.ToString("N0", RuCulture);
        // The plural word is chosen from the full count, clamped to int.MaxValue so very large
        // counts do not overflow the cast.
        return number + " " + RuPlural((int)Math.Min(count, int.MaxValue), one, few, many);
    }

    private async System.Threading.Tasks.Task LoadSupplementalDeezerArtistStatsAsync(string artistName, int generation)
    {
        try
        {
            var cards = await MusicApiService.GetArtistCardsAsync([artistName]);
            // After the network call, the result is dropped if a newer artist load has started or
            // the artist overlay has been closed meanwhile.
            if (generation != _artistLoadGeneration || ArtistCardOverlay.Visibility != Visibility.Visible) return;
            // The first card whose name matches case-insensitively is used; a missing card or a
            // fan count of zero or less adds no chip.
            var info = cards.FirstOrDefault(card => card.Name.Equals(artistName, StringComparison.OrdinalIgnoreCase));
            if (info == null || info.Fans <= 0) return;
            // Inserting at index 0 puts the Deezer chip ahead of any chips already in the
            // container.
            ArtistMetaContainer.Children.Insert(0, ArtistMetaChip("Deezer · " + FormatArtistAudience(info.Fans, "фанат", "фаната", "фанатов")));
            ArtistMetaContainer.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Any failure is only logged, because these stats are extra and the rest of the
            // profile stays usable without them.
            App.AppLog($"Artist profile: supplemental Deezer stats unavailable ({artistName}): {ex.Message}");
        }
    }

    private void RenderArtistTopSkeleton()
    {
        UpdateArtistViewModeButtons();
        ArtistTopTracksContainer.Children.Clear();
        ArtistTopCardsGrid.Children.Clear();
        if (_isArtistCardsView)
        {
            // Cards view shows six placeholders on a three-column grid, two rows; index 4, for
            // example, lands at row 1, column 1.
            PrepareArtistCardsGrid(6);
            for (var index = 0; index < 6; index++)
            {
                var skeleton = new Border
                {
                    Height = 124,
                    CornerRadius = new CornerRadius(16),
                    Background = new SolidColorBrush(Color.FromArgb(12, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
                    BorderThickness = new Thickness(1)
                };
                Grid.SetRow(skeleton, index / 3);
                Grid.SetColumn(skeleton, index % 3);
                ArtistTopCardsGrid.Children.Add(skeleton);
            }
            ArtistTopCardsGrid.Visibility = Visibility.Visible;
            ArtistTopTracksContainer.Visibility = Visibility.Collapsed;
            return;
        }
        // List view shows six plain 64-pixel bars instead, matching the height of real track rows.
        for (var index = 0; index < 6; index++)
        {
            ArtistTopTracksContainer.Children.Add(new Border
            {
                Height = 64,
                Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255))
            });
        }
        ArtistTopCardsGrid.Visibility = Visibility.Collapsed;
        ArtistTopTracksContainer.Visibility = Visibility.Visible;
    }

    private void RenderArtistTopTracks()
    {
        // The current list is captured once, so every row and card plays from this same list even
        // if the field is replaced later.
        var list = _currentArtistTopTracks;
        ArtistTopTracksContainer.Children.Clear();
        ArtistTopCardsGrid.Children.Clear();
        UpdateArtistViewModeButtons();

        if (_isArtistCardsView)
        {
            // Cards fill the grid left to right in rows of three, the row being index / 3 and the
            // column index % 3.
            PrepareArtistCardsGrid(list.Count);
            for (var index = 0; index < list.Count; index++)
            {
                var card = CreateArtistTopTrackCard(list, index);
                Grid.SetRow(card, index / 3);
                Grid.SetColumn(card, index % 3);
                ArtistTopCardsGrid.Children.Add(card);
            }
            ArtistTopCardsGrid.Visibility = Visibility.Visible;
            ArtistTopTracksContainer.Visibility = Visibility.Collapsed;
            return;
        }

        for (int i = 0; i < list.Count; i++)
        {
            // The loop variable is copied because a C# for-loop variable is shared by all
            // iterations; without the copy every row's callback would see the final value of i.
            var trackIndex = i;
            // Rows are numbered from 1 for display while the play callback uses the zero-based
            // position.
            var row = CreateArtistTrackRow(list[i], i + 1, () => PlayArtistList(list, trackIndex));
            ArtistTopTracksContainer.Children.Add(row);
        }
        ArtistTopCardsGrid.Visibility = Visibility.Collapsed;
        ArtistTopTracksContainer.Visibility = Visibility.Visible;
    }

    private FrameworkElement CreateArtistTopTrackCard(List<Track> list, int index)
    {
        var track = list[index];
        var art = CoverCacheService.NewCover(track.CoverUrl, 288, Microsoft.UI.Xaml.Media.Stretch.UniformToFill, false);
        var artBorder = new Border
        {
            Width = 96,
            Height = 96,
            CornerRadius = new CornerRadius(12),
            Background = Controls.Skeleton.Static,
            Child = art,
            VerticalAlignment = VerticalAlignment.Center
        };

        var title = new TextBlock
        {
            Text = track.Title,
            Foreground = new SolidColorBrush(Colors.White),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2
        };

        var artistText = new TextBlock
        {
            Text = track.Artist,
            Foreground = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)),
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Marks the artist text so the ArtistNavigation behaviour treats it as a link to that
        // artist.
        ArtistNavigation.SetIsEnabled(artistText, true);

        var meta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The "Flac" tag is added only for tracks flagged as FLAC, placed before the duration.
        if (track.IsFlac)
        {
            meta.Children.Add(new TextBlock
            {
                Text = "Flac",
                Foreground = new SolidColorBrush(Color.FromArgb(185, 220, 220, 226)),
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                CharacterSpacing = 60
            });
        }

        meta.Children.Add(new TextBlock
        {
            Text = track.DurationStr,
            Foreground = new SolidColorBrush(Color.FromArgb(125, 255, 255, 255)),
            FontSize = 10.5
        });

        // Playback is attached to the whole card rather than only the tiny play button.
        var row = new Grid { ColumnSpacing = 16, MinHeight = 120 };
        // The three columns hold the cover at its own width, the text taking all remaining space,
        // and the play circle at its own width.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
        textStack.Children.Add(title);
        textStack.Children.Add(artistText);
        textStack.Children.Add(meta);

        Grid.SetColumn(artBorder, 0);
        Grid.SetColumn(textStack, 1);
        var playIcon = new SfIcon { Symbol = SfSymbol.Play, Size = 10, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var playCircle = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)), Child = playIcon, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(playCircle, 2);
        row.Children.Add(artBorder);
        row.Children.Add(textStack);
        row.Children.Add(playCircle);

        var glassCard = new Border
        {
            Padding = new Thickness(14, 12, 16, 12),
            Background = new SolidColorBrush(Color.FromArgb(4, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(15),
            Child = row
        };

        // A transparent, borderless button wraps the whole card so any click on it starts
        // playback; the track is stored in Tag.
        var clickable = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Content = glassCard,
            Tag = track
        };

        clickable.Click += (_, _) =>
        {
            // If starting playback fails, keep the page usable.
            try { PlayArtistList(list, index); }
            catch (Exception ex)
            {
                // The full exception is logged with the track id, and a toast asks the user to try
                // again.
                App.AppLog($"Artist track start failed ({track.Id}): {ex}");
                ShowNotificationToast("Не удалось запустить трек", "Попробуй выбрать его ещё раз");
            }
        };
        // The context menu is attached to the button, so right-clicking anywhere on the card
        // offers the track's actions.
        TrackContextMenuService.Attach(clickable, track);
        return clickable;
    }

    private void PrepareArtistCardsGrid(int itemCount)
    {
        ArtistTopCardsGrid.ColumnDefinitions.Clear();
        ArtistTopCardsGrid.RowDefinitions.Clear();
        for (var column = 0; column < 3; column++)
            ArtistTopCardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The row count is the item count divided by three, rounded up, and never below one: 7
        // items give 3 rows, 0 items give 1.
        var rows = Math.Max(1, (int)Math.Ceiling(itemCount / 3.0));
        for (var row = 0; row < rows; row++)
            ArtistTopCardsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    }

    private void ArtistViewMode_Click(object sender, RoutedEventArgs e)
    {
        // Only a sender whose Tag reads "list" selects list view; any other tag, a missing tag or
        // a sender that is not a FrameworkElement selects cards.
        _isArtistCardsView = (sender as FrameworkElement)?.Tag?.ToString() != "list";
        // While the page is still loading, only the placeholders are redrawn in the new layout,
        // since the real tracks are not ready.
        if (_isLoadingArtistPage) { RenderArtistTopSkeleton(); return; }
        RenderArtistTopTracks();
    }

    private void UpdateArtistViewModeButtons()
    {
        // Returns early when either button field is still null, so the method can be called before
        // both buttons exist.
        if (BtnArtistCardsView is null || BtnArtistListView is null) return;
        var selectedBackground = new SolidColorBrush(Colors.White);
        var selectedForeground = new SolidColorBrush(Colors.Black);
        var normalBackground = new SolidColorBrush(Colors.Transparent);
        var normalForeground = new SolidColorBrush(Color.FromArgb(255, 120, 120, 128));
        var border = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));

        // The selected mode gets a white fill with black text and no border; the other gets a
        // transparent fill, grey text and a 1-pixel border.
        BtnArtistCardsView.Background = _isArtistCardsView ? selectedBackground : normalBackground;
        BtnArtistCardsView.Foreground = _isArtistCardsView ? selectedForeground : normalForeground;
        BtnArtistCardsView.BorderBrush = border;
        BtnArtistCardsView.BorderThickness = new Thickness(_isArtistCardsView ? 0 : 1);

        BtnArtistListView.Background = _isArtistCardsView ? normalBackground : selectedBackground;
        BtnArtistListView.Foreground = _isArtistCardsView ? normalForeground : selectedForeground;
        BtnArtistListView.BorderBrush = border;
        BtnArtistListView.BorderThickness = new Thickness(_isArtistCardsView ? 1 : 0);
    }

    private void PlayArtistList(List<Track> list, int index)
    {
        // An index outside the list, including any index on an empty list, leaves the queue and
        // playback unchanged.
        if (index >= 0 && index < list.Count)
        {
            // The queue is replaced by the whole list in order, so playback can continue from the
            // chosen track through the rest.
            _vm.Queue.Clear();
            foreach (var t in list)
                _vm.Queue.Add(t);
            _vm.PlayTrack(list[index]);
        }
    }

    private static string ArtistTrackKey(Track track)
    {
        // A null track or null fields become empty strings, so the key for a null track is "|"; a
        // title "  Song " by "Band" gives "Song|Band".
        var title = (track?.Title ?? string.Empty).Trim();
        var artist = (track?.Artist ?? string.Empty).Trim();
        return title + "|" + artist;
    }

    private void ArtistShuffle_Click(object sender, RoutedEventArgs e)
    {
        // Shuffles a copy with Fisher–Yates, swapping each position with a random one at or below
        // it, so the stored top-tracks order is left unchanged.
        var list = _currentArtistTopTracks.ToList();
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Shared.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
        // The shuffled list starts at its first track; with no tracks, PlayArtistList does
        // nothing.
        PlayArtistList(list, 0);
    }

    private async void ArtistProfile_Click(object sender, RoutedEventArgs e)
    {
        // The click only hands off to OpenArtistProfile.
        OpenArtistProfile();
    }

    private static string ArtistReleaseCategory(ArtistRelease release)
    {
        // Type and label are joined and lower-cased, and the first matching test wins; "ep" is
        // checked before the others, so any text containing it is classed as EP.
        var raw = (release.Type + " " + release.TypeLabel).Trim().ToLowerInvariant();
        if (raw.Contains("ep")) return "ep";
        if (raw.Contains("single") || raw.Contains("сингл")) return "single";
        if (raw.Contains("compil") || raw.Contains("сбор")) return "compile";
        if (raw.Contains("album") || raw.Contains("альбом")) return "album";
        return "other";
    }

    /// <summary>
    /// Maps the category keys to Russian section labels; any unknown key gets the "Other" label.
    /// </summary>
    private static string ArtistReleaseCategoryLabel(string category) => category switch
    {
        "album" => "Альбомы",
        "single" => "Синглы",
        "ep" => "EP",
        "compile" => "Сборники",
        _ => "Другое"
    };

    private void BuildArtistReleaseFilters()
    {
        ArtistReleaseFilterBar.Children.Clear();
        // "All" is always the first filter; the others follow in a fixed order and appear only
        // when at least one current release falls into that category.
        AddArtistReleaseFilter("all", "Все");
        foreach (var category in new[] { "album", "single", "ep", "compile", "other" })
        {
            if (_currentArtistReleases.Any(release => ArtistReleaseCategory(release) == category))
                AddArtistReleaseFilter(category, ArtistReleaseCategoryLabel(category));
        }
        // Styles are refreshed after rebuilding, so the newly added filter buttons show which
        // filter is selected.
        UpdateArtistReleaseFilterStyles();
    }
}
