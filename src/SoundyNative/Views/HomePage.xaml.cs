/*
 * Builds the home page's shelves in code and drives their interaction. The history row reuses card
 * elements between refreshes and animates cards that move or appear. The playlists row starts with
 * a create tile and adds a liked-tracks entry. Live feed rows show cached or skeleton content at
 * once, then replace it with a background fetch. Horizontal carousels get mouse and touch
 * drag-to-scroll with flick momentum, and a finished drag briefly blocks card taps through
 * TapSuppressed. Card bindings in _trackCardBindings are trimmed per container before cards are
 * rebuilt, and per-container generation counters discard stale fetch results.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace SoundyNative.Views;

public sealed partial class HomePage : Page
{

    /// <summary>
    /// Slides a TranslateTransform's X from fromX to toX with a quartic ease-out, 380 ms by
    /// default; each call builds and starts its own storyboard.
    /// </summary>
    private static void AnimateTranslateX(
        Microsoft.UI.Xaml.Media.TranslateTransform trans,
        double fromX, double toX, double durationMs = 380)
    {
        var anim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = fromX,
            To = toX,
            Duration = TimeSpan.FromMilliseconds(durationMs),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.QuarticEase
            {
                EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
            }
        };
        // The target and the property name "X" are attached to the animation, not the storyboard,
        // so the storyboard only groups and starts it.
        var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(anim, trans);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(anim, "X");
        storyboard.Children.Add(anim);
        storyboard.Begin();
    }

    /// <summary>
    /// Fades an element's Opacity from fromOp to toOp with a cubic ease-out, 300 ms by default,
    /// through a new storyboard per call.
    /// </summary>
    private static void AnimateOpacity(
        Microsoft.UI.Xaml.UIElement elem,
        double fromOp, double toOp, double durationMs = 300)
    {
        var anim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = fromOp,
            To = toOp,
            Duration = TimeSpan.FromMilliseconds(durationMs),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
            {
                EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
            }
        };
        var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(anim, elem);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(anim, "Opacity");
        storyboard.Children.Add(anim);
        storyboard.Begin();
    }

    /// <summary>
    /// Rebuilds the history row from the first 15 RecentlyPlayed items. Card Grids are kept in
    /// _historyCardElements by GetTrackKey, so a track already on screen keeps its element. Cards
    /// that changed position slide back from their old slot, and new cards slide and fade in.
    /// </summary>
    private void UpdateHistorySection()
    {
        var history = ViewModel.RecentlyPlayed;
        if (history != null && history.Count > 0)
        {
            HistoryEmptyPanel.Visibility = Visibility.Collapsed;
            HistoryScrollViewer.Visibility = Visibility.Visible;

            var limited = history.Take(15).ToList();

            var currentKeys = limited.Select(t => GetTrackKey(t)).ToList();
            // No previous keys means the row was empty or never drawn, so nothing animates on this
            // pass.
            var isFirstRender = _previousHistoryKeys.Count == 0;

            // Maps each previously shown key to its old position, ignoring case, so the new
            // position can be compared against it.
            var oldIndexMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _previousHistoryKeys.Count; i++)
            {
                oldIndexMap[_previousHistoryKeys[i]] = i;
            }

            var newCardElements = new List<Grid>();
            var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < limited.Count; i++)
            {
                var track = limited[i];
                var key = currentKeys[i];
                usedKeys.Add(key);

                // Creates and caches a card only for a key not seen before; the cast relies on
                // CreateTrackCard returning a Grid.
                if (!_historyCardElements.TryGetValue(key, out var cardElement))
                {
                    cardElement = (Grid)CreateTrackCard(track, HistoryContainer);
                    _historyCardElements[key] = cardElement;
                }

                // Reuses the card's TranslateTransform when present, so a running or finished
                // offset is overwritten rather than stacked.
                var trans = cardElement.RenderTransform as Microsoft.UI.Xaml.Media.TranslateTransform;
                if (trans == null)
                {
                    trans = new Microsoft.UI.Xaml.Media.TranslateTransform();
                    cardElement.RenderTransform = trans;
                }

                if (!isFirstRender)
                {
                    if (oldIndexMap.TryGetValue(key, out var oldIdx))
                    {
                        if (oldIdx != i)
                        {

                            // The card starts at its old spot and eases to 0; a card moving from
                            // index 3 to index 1 starts at (3 - 1) * 174 = 348 px.
                            var shiftPx = (oldIdx - i) * 174.0;
                            trans.X = shiftPx;
                            AnimateTranslateX(trans, shiftPx, 0, 380);
                        }
                    }
                    else
                    {

                        // A track that was not shown before starts 120 px to the left and fully
                        // transparent, then slides and fades in at the same time.
                        trans.X = -120;
                        cardElement.Opacity = 0;
                        AnimateTranslateX(trans, -120, 0, 380);
                        AnimateOpacity(cardElement, 0, 1, 300);
                    }
                }

                newCardElements.Add(cardElement);
            }

            // Drops cached cards and their bindings for tracks that fell out of the shown list, so
            // the caches track only what is on screen.
            var keysToRemove = _historyCardElements.Keys.Where(k => !usedKeys.Contains(k)).ToList();
            foreach (var key in keysToRemove)
            {
                _historyCardElements.Remove(key);
                _trackCardBindings.RemoveAll(b =>
                    b.Container == HistoryContainer &&
                    GetTrackKey(b.Track) == key);
            }

            // All children are detached before the reused Grids are added back in the new order,
            // because an element can have only one parent.
            HistoryContainer.Children.Clear();

            foreach (var cardElement in newCardElements)
            {
                HistoryContainer.Children.Add(cardElement);
            }

            // These keys become the "old" positions for the next refresh's diff.
            _previousHistoryKeys = currentKeys;
            UpdateTrackCardsPlayingState();
        }
        else
        {
            // Empty history shows the placeholder and clears both caches, so the next non-empty
            // list counts as a first render with no animation.
            HistoryEmptyPanel.Visibility = Visibility.Visible;
            HistoryScrollViewer.Visibility = Visibility.Collapsed;
            HistoryContainer.Children.Clear();
            _historyCardElements.Clear();
            _previousHistoryKeys.Clear();
        }
    }

    /// <summary>
    /// Rebuilds the playlists row from scratch: the create tile first, then a liked-tracks playlist
    /// only when there are liked tracks, then the user's playlists in ViewModel order.
    /// </summary>
    private void LoadPlaylistsSection()
    {
        PlaylistsContainer.Children.Clear();

        PlaylistsContainer.Children.Add(CreateNewPlaylistCard());

        var likedTracks = ViewModel.LikedTracks.ToList();
        if (likedTracks.Count > 0)
        {
            // The liked playlist is not stored anywhere; it is built here with the fixed id
            // "pl_liked" from a snapshot of LikedTracks.
            var likedPlaylist = new Models.Playlist
            {
                Id = "pl_liked",
                Title = "любимые треки",
                CoverUrl = "ms-appx:///Assets/liked_cover.png",
                TrackCount = likedTracks.Count,
                Tracks = likedTracks
            };
            PlaylistsContainer.Children.Add(CreatePlaylistCard(likedPlaylist));
        }

        foreach (var playlist in ViewModel.MyPlaylists)
        {
            PlaylistsContainer.Children.Add(CreatePlaylistCard(playlist));
        }
    }

    /// <summary>
    /// Builds the 160 px "new playlist" tile: a rounded dark cover with a thin translucent border
    /// and a centered plus icon and label, followed by a title and a subtitle.
    /// </summary>
    private UIElement CreateNewPlaylistCard()
    {
        var card = new Grid
        {
            Width = 160,
            Margin = new Thickness(0, 0, 4, 0),
            Background = new SolidColorBrush(Colors.Transparent)
        };

        var content = new StackPanel { Spacing = 8 };

        var coverGrid = new Grid
        {
            Width = 160,
            Height = 160,
            CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 16, 16, 20))
        };

        // The border is added before the plus stack, so the stack is drawn on top of it inside the
        // same grid cell.
        coverGrid.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            CornerRadius = new CornerRadius(18),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(60, 255, 255, 255)),
            BorderThickness = new Thickness(1.5)
        });

        var plusContainer = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6
        };
        plusContainer.Children.Add(new SfIcon
        {
            Symbol = SfSymbol.Plus,
            Size = 30,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(200, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        plusContainer.Children.Add(new TextBlock
        {
            Text = "Создать",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(200, 200, 200, 205)),
            FontSize = 12.5,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        coverGrid.Children.Add(plusContainer);

        content.Children.Add(coverGrid);

        var titleText = new TextBlock
        {
            Text = "Новый плейлист",
            Foreground = new SolidColorBrush(Colors.White),
            FontSize = 13.5,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        content.Children.Add(titleText);

        content.Children.Add(new TextBlock
        {
            Text = "Соберите свою подборку",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 136, 136, 136)),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });

        card.Children.Add(content);

        // Tapping opens the name dialog unless a carousel drag has just ended, so releasing a drag
        // over this tile does not open it.
        card.Tapped += async (s, e) =>
        {
            if (TapSuppressed)
            {
                return;
            }
            await PromptCreatePlaylistAsync();
        };
        return card;
    }

    /// <summary>
    /// Asks for a playlist name in a dark ContentDialog; XamlRoot must be set for a WinUI 3 dialog
    /// to know which window hosts it.
    /// </summary>
    private async Task PromptCreatePlaylistAsync()
    {
        var box = new TextBox
        {
            PlaceholderText = "Название плейлиста",
            Text = "",
            FontSize = 14,
            RequestedTheme = ElementTheme.Dark
        };
        var dialog = new ContentDialog
        {
            Title = "Новый плейлист",
            Content = box,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
            RequestedTheme = ElementTheme.Dark
        };
        // Closing or cancelling the dialog ends here without creating anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // A blank name after trimming, or no signed-in user in AuthService.Current, is silently
        // ignored.
        var name = (box.Text ?? "").Trim();
        if (string.IsNullOrEmpty(name) || AuthService.Current == null)
        {
            return;
        }
        // The playlist list is refreshed only when creation returns a playlist.
        var created = ViewModel.CreatePlaylistPersisted(name);
        if (created != null)
        {
            ViewModel.RefreshPlaylists();
        }
    }

    /// <summary>
    /// A non-forced load always starts. A forced refresh runs only if none is in flight: Exchange
    /// sets the flag to 1 and returns the previous value, so a previous 1 means another forced
    /// refresh is still running.
    /// </summary>
    private void LoadModernSection(bool forceRefresh = false)
    {

        if (forceRefresh && Interlocked.Exchange(ref _modernRefreshInFlight, 1) != 0) { return; }
        _ = LoadModernSectionAsync(forceRefresh);
    }

    private async Task LoadModernSectionAsync(bool forceRefresh)
    {
        try
        {
            await LoadLiveRowAsync(ModernContainer, "modern",
                HomeFeedService.GetModernAsync, ranked: false, forceRefresh: forceRefresh);
        }
        finally
        {
            // Only forced calls set the flag, so only they clear it; the finally block resets it
            // even when the load throws.
            if (forceRefresh) { Interlocked.Exchange(ref _modernRefreshInFlight, 0); }
        }
    }

    /// <summary>
    /// Shows something at once, then fetches. In-memory data for this container is re-rendered
    /// first. Without it, the disk cache or eight skeleton cards are shown. A fetch follows unless
    /// the data is fresh.
    /// </summary>
    private async Task LoadLiveRowAsync(Panel container, string cacheName,
        Func<Task<List<Track>>> fetch, bool ranked,
        Func<Track, string>? meta = null, bool forceRefresh = false)
    {
        if (_liveRows.TryGetValue(container, out var current))
        {
            RenderLiveRow(container, current.Tracks, ranked, meta);
            // In-memory data younger than 10 minutes is reused without a fetch unless forceRefresh
            // is set.
            if (!forceRefresh && DateTime.UtcNow - current.At < TimeSpan.FromMinutes(10))
            {
                return;
            }
        }
        else
        {
            // Disk-cached tracks pass the same IsNicheDiscoveryCandidate filter as fetched ones.
            // They are stored with DateTime.MinValue, so they always count as stale and the fetch
            // below still runs.
            var cached = HomeFeedService.LoadCached(cacheName).Where(WaveService.IsNicheDiscoveryCandidate).ToList();
            if (cached.Count > 0)
            {
                _liveRows[container] = (cached, DateTime.MinValue);
                RenderLiveRow(container, cached, ranked, meta);
            }
            else
            {
                container.Children.Clear();
                for (int i = 0; i < 8; i++)
                {
                    container.Children.Add(Skeleton.Card(160, i));
                }
            }
        }

        // Each call bumps the container's generation, and only the newest call may render. If call
        // A gets 1 and call B gets 2, and A finishes last, A sees 2 ≠ 1 and is discarded.
        var generation = _liveRowGenerations.TryGetValue(container, out var value)
            ? value + 1
            : 1;
        _liveRowGenerations[container] = generation;
        List<Track> tracks;
        try
        {
            // A failed fetch is swallowed, so the row keeps whatever cached or skeleton content it
            // already shows.
            tracks = (await fetch()).Where(WaveService.IsNicheDiscoveryCandidate).ToList();
        }
        catch
        {
            return;
        }
        if (!_liveRowGenerations.TryGetValue(container, out var latest) || latest != generation)
        {
            return;
        }
        // An empty result never replaces current content, so skeletons stay if nothing was cached.
        if (tracks.Count == 0)
        {
            return;
        }
        // The fetch time starts the 10-minute freshness window checked above.
        _liveRows[container] = (tracks, DateTime.UtcNow);
        RenderLiveRow(container, tracks, ranked, meta);
    }

    /// <summary>
    /// Replaces a row's cards. The container's bindings are removed first so they don't pile up
    /// across renders. Ranked rows pass 1-based positions, others pass 0. The optional meta
    /// function supplies a per-track string, or null when absent.
    /// </summary>
    private void RenderLiveRow(Panel container, List<Track> tracks, bool ranked,
        Func<Track, string>? meta = null)
    {
        container.Children.Clear();
        _trackCardBindings.RemoveAll(binding => binding.Container == container);
        for (int i = 0; i < tracks.Count; i++)
        {
            container.Children.Add(CreateTrackCard(tracks[i], container,
                ranked ? i + 1 : 0, meta?.Invoke(tracks[i])));
        }

        UpdateTrackCardsPlayingState();
    }

    /// <summary>
    /// Reorders tracks by listening affinity per artist. Each play counts 2, each liked track 3,
    /// and each recent play 1. An artist with 4 plays and 1 like scores 4*2 + 3 = 11. Higher scores
    /// go first, and ties keep their input order. Any exception returns the input unchanged.
    /// </summary>
    private List<Track> PersonalizeByListenedArtists(List<Track> tracks)
    {
        try
        {
            var affinity = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            void Bump(string artist, int weight)
            {
                if (string.IsNullOrEmpty(artist))
                {
                    return;
                }
                affinity[artist] = (affinity.TryGetValue(artist, out int existing) ? existing : 0) + weight;
            }

            foreach (var kv in WaveService.Profile.ArtistPlayCounts)
            {
                Bump(kv.Key, kv.Value * 2);
            }

            foreach (var lt in ViewModel.LikedTracks)
            {
                Bump(lt.Artist, 3);
            }

            foreach (var rp in ViewModel.RecentlyPlayed)
            {
                Bump(rp.Artist, 1);
            }

            // With no artist data the same list instance is returned, not a copy.
            if (affinity.Count == 0)
            {
                return tracks;
            }

            // Tracks with a null or unknown artist score 0, so they sink below every artist the
            // user has played, liked or recently heard.
            int Score((Track t, int i) x) => x.t.Artist != null && affinity.TryGetValue(x.t.Artist, out int c) ? c : 0;
            return tracks.Select((t, i) => (t, i)).OrderByDescending(Score).ThenBy(x => x.i).Select(x => x.t).ToList();
        }
        catch
        {
            return tracks;
        }
    }

    /// <summary>
    /// True for 250 ms after a carousel drag ends, per the local clock; card tap handlers check it
    /// to ignore the release.
    /// </summary>
    private bool TapSuppressed => DateTime.Now < _suppressTapUntil;

    /// <summary>
    /// Wires a shelf ScrollViewer for wheel forwarding, shelf navigation and drag scrolling. The
    /// pointer handlers are added with handledEventsToo true, so they still fire when the scroller
    /// or a card marks the event handled. Cancel and capture loss end a drag the same way release
    /// does.
    /// </summary>
    private void SetupCarousel(ScrollViewer sv)
    {

        LiquidScroll.ForwardWheel(sv, ContentView);

        ShelfNavigation.Attach(sv, minimal: false);
        sv.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(Carousel_PointerPressed), true);
        sv.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(Carousel_PointerMoved), true);
        sv.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(Carousel_PointerReleased), true);
        sv.AddHandler(UIElement.PointerCanceledEvent, new PointerEventHandler(Carousel_PointerReleased), true);
        sv.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(Carousel_PointerReleased), true);
    }

    /// <summary>
    /// Records where a press started but does not start dragging yet. Mouse presses count only with
    /// the left button, while touch and pen always count.
    /// </summary>
    private void Carousel_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not ScrollViewer sv)
        {
            return;
        }
        var pt = e.GetCurrentPoint(sv);
        if (pt.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse && !pt.Properties.IsLeftButtonPressed)
        {
            return;
        }

        _dragSv = sv;
        _dragStartX = pt.Position.X;
        _dragStartOffset = sv.HorizontalOffset;
        _dragLastX = pt.Position.X;
        _dragLastTime = DateTime.Now;
        _dragVelocity = 0;
        _dragging = false;
    }

    private void Carousel_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Ignores moves unless they come from the ScrollViewer that received the press.
        if (_dragSv == null || sender is not ScrollViewer sv || sv != _dragSv)
        {
            return;
        }

        var pt = e.GetCurrentPoint(sv);

        // A mouse whose left button is already up is treated as released, ending a drag whose
        // release event was not delivered.
        if (pt.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse && !pt.Properties.IsLeftButtonPressed)
        {
            Carousel_PointerReleased(sender, e);
            return;
        }

        double dx = pt.Position.X - _dragStartX;
        if (!_dragging)
        {
            // Under 5 px of travel the gesture can still be a tap. Once crossed, the pointer is
            // captured so moves keep coming outside the scroller, and capture errors are ignored.
            if (Math.Abs(dx) < 5)
            {
                return;
            }
            _dragging = true;
            try { sv.CapturePointer(e.Pointer); } catch { }
        }

        var now = DateTime.Now;
        var dtMs = (now - _dragLastTime).TotalMilliseconds;
        if (dtMs > 0)
        {
            // Velocity is in px per ms and smoothed as 60% old plus 40% new; from 0 with an
            // instant 1.0 it becomes 0.4.
            double inst = (pt.Position.X - _dragLastX) / dtMs;
            _dragVelocity = _dragVelocity * 0.6 + inst * 0.4;
            _dragLastX = pt.Position.X;
            _dragLastTime = now;
        }

        // The offset follows the pointer and is clamped to [0, extent - viewport]: dragging 50 px
        // right from offset 300 gives 250. Animation is off so content tracks the finger, and
        // marking the event handled stops further routing.
        double max = sv.ExtentWidth - sv.ViewportWidth;
        double target = _dragStartOffset - dx;
        if (target < 0)
        {
            target = 0;
        }
        else if (target > max)
        {
            target = max;
        }
        sv.ChangeView(target, null, null, true);
        e.Handled = true;
    }

    private void Carousel_PointerReleased(object sender, PointerRoutedEventArgs e)
    {

        // Only a real drag blocks taps for 250 ms and may fling; a plain tap passes through
        // untouched.
        if (_dragging)
        {
            _suppressTapUntil = DateTime.Now.AddMilliseconds(250);
            if (sender is ScrollViewer sv)
            {
                try { sv.ReleasePointerCapture(e.Pointer); } catch { }

                // A fling above 0.05 px/ms travels velocity * 180 px against the drag direction.
                // At -2 px/ms (moving left) the offset grows by 360 px, clamped to the range, with
                // animation on.
                if (Math.Abs(_dragVelocity) > 0.05)
                {
                    double max = sv.ExtentWidth - sv.ViewportWidth;
                    double deltaX = -_dragVelocity * 180;
                    double target = sv.HorizontalOffset + deltaX;
                    if (target < 0)
                    {
                        target = 0;
                    }
                    else if (target > max)
                    {
                        target = max;
                    }
                    sv.ChangeView(target, null, null, false);
                }
            }
        }
        // Drag state is reset on every release, cancel or capture loss, whether or not a drag
        // happened.
        _dragSv = null;
        _dragging = false;
        _dragVelocity = 0;
    }

    public void ShowDebugUpdatePreview()
    {
    }

    /// <summary>
    /// Shows the update overlay for a version unless that version is dismissed, which the preview
    /// flag overrides. It stores the version, fills the texts, resets the hold fill and progress to
    /// zero, then fades the overlay in over 190 ms.
    /// </summary>
    public void ShowUpdateBanner(string version, string notes)
    {
        if (!_updateDialogPreview &&
            Services.UpdateService.IsDismissed(version, 0))
        {
            UpdateDialogOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        _pendingUpdateVersion = version;
        TxtUpdateDialogVersion.Text = "Soundy " + version;
        TxtUpdateDialogNotes.Text = string.IsNullOrWhiteSpace(notes)
            ? "Установите последнюю версию Soundy с улучшениями и исправлениями."
            : notes.Trim();
        TxtUpdateHoldAction.Text = "Зажмите, чтобы обновить";
        TxtUpdateHoldHint.Text = "Удерживайте кнопку · отпустите для отмены";
        UpdateHoldFill.Width = 0;
        UpdateDialogProgressPanel.Visibility = Visibility.Collapsed;
        UpdateDialogProgressBar.Value = 0;

        // Opacity is set to 0 before the overlay becomes visible, so it does not flash at full
        // opacity before the fade starts.
        UpdateDialogOverlay.Opacity = 0;
        UpdateDialogOverlay.Visibility = Visibility.Visible;
        var anim = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        var fade = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(190)),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
            {
                EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut
            }
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(fade, UpdateDialogOverlay);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(fade, "Opacity");
        anim.Children.Add(fade);
        anim.Begin();
        // Keyboard focus moves to the hold button once the overlay is shown.
        BtnUpdateHold.Focus(FocusState.Programmatic);
    }
}
