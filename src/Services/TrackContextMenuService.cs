/*
 * Builds the right-click menu for a single track and opens it at the pointer. Attach subscribes to
 * RightTapped and builds a fresh menu on each tap. Show opens one at a position the caller
 * supplies. CreateMenu reads the main view model once, while it builds, to work out whether the
 * track is current, playing, liked, downloaded or shown inside a playlist, and those flags decide
 * which items appear. Each click handler captures the track, the view model, the playlist and the
 * onListChanged callback. Handlers that change a list invoke that callback so the host view can
 * refresh.
 */
namespace SoundyNative.Services;

using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;

public static class TrackContextMenuService
{
    /// <summary>
    /// Opens the artist card through the view model when a view-model instance exists, and
    /// otherwise falls back to the main window.
    /// </summary>
    private static void OpenArtist(string name)
    {
        var vm = SoundyNative.ViewModels.MainViewModel.Instance;
        if (vm != null) vm.OpenArtistCard(name);
        else MainWindow.Instance?.ShowArtistCard(name);
    }

    /// <summary>
    /// With danger set, the icon uses the same red as the destructive items' Foreground further
    /// down; otherwise it uses a light grey.
    /// </summary>
    internal static IconElement MenuIcon(SfSymbol symbol, bool danger = false) =>
        SfIcon.CreateIconElement(symbol, new SolidColorBrush(danger
            ? Windows.UI.Color.FromArgb(255, 239, 68, 68)
            : Windows.UI.Color.FromArgb(255, 214, 214, 220)));

    /// <summary>
    /// The menu is built inside the handler rather than once up front, so every right tap reflects
    /// the current playback, like and download state.
    /// </summary>
    public static void Attach(FrameworkElement el, Track track,
                              Playlist currentPlaylist = null, Action onListChanged = null)
    {
        if (el == null || track == null) return;
        el.RightTapped += (s, e) =>
        {
            var menu = CreateMenu(track, currentPlaylist, onListChanged,
                el.XamlRoot);
            // Right-tap position in UIElement coordinates — menu anchors exactly
            // under the cursor regardless of parent margins.
            var p = e.GetPosition(el);
            // The position comes from e.GetPosition(el), so it is relative to el, which is also
            // the element the menu is shown at.
            menu.ShowAt(el, new FlyoutShowOptions { Position = p });
            // Marking the event handled keeps ancestor RightTapped handlers that don't opt into
            // handled events from also reacting to this tap.
            e.Handled = true;
        };
    }

    /// <summary>
    /// Position is interpreted relative to target, the same way Attach passes a pointer position
    /// relative to its element.
    /// </summary>
    public static void Show(FrameworkElement target, Point position, Track track,
                            Playlist currentPlaylist = null, Action onListChanged = null)
    {
        if (target == null || track == null) return;
        CreateMenu(track, currentPlaylist, onListChanged, target.XamlRoot)
            .ShowAt(target, new FlyoutShowOptions { Position = position });
    }

    /// <summary>
    /// Returns the menu without showing it. xamlRoot may be null; the dialogs opened from the menu
    /// then fall back to the main window's root.
    /// </summary>
    public static SoundyContextMenu CreateMenu(Track track,
                              Playlist currentPlaylist = null, Action onListChanged = null,
                              XamlRoot xamlRoot = null)
    {
        // vm may end up null. Every handler that needs it checks for null or uses ?., so those
        // clicks then do nothing beyond what does not need it.
        var vm = SoundyNative.ViewModels.MainViewModel.Instance ?? MainWindow.Instance?.ViewModel;
        var flyout = new SoundyContextMenu();
        flyout.XamlRoot = xamlRoot;
        // Uses Matches rather than reference equality, so a different Track object for the same
        // song still counts as current. isPlaying can only be true when isCurrent is.
        bool isCurrent = vm?.CurrentTrack?.Matches(track) == true;
        bool isPlaying = isCurrent && (vm?.IsPlaying ?? false);
        // A track counts as liked if its own flag is set or any entry in the view model's liked
        // list matches it.
        bool isLiked = track.IsLiked || (vm?.LikedTracks?.Any(t => t.Matches(track)) ?? false);
        bool hasPlaylist = currentPlaylist != null;
        bool isDownloaded = track.IsDownloaded;

        // The header item shows the track itself. Clicking it opens the first name from
        // ArtistNames.Split, or the raw Artist string when the split yields nothing.
        var trackHeader = new SoundyContextMenuItem { HeaderTrack = track };
        var artists = ArtistNames.Split(track.Artist);
        trackHeader.Click += (s, e) => OpenArtist(artists.FirstOrDefault() ?? track.Artist);
        flyout.Items.Add(trackHeader);

        // Each streaming-service item is added only when the track id parses for that service, so
        // at most one of the three usually applies.
        var spotifyTrackId = GetSpotifyTrackId(track);
        if (spotifyTrackId != null)
        {
            var openSpotify = new SoundyContextMenuItem
            {
                Text = "Открыть в Spotify",
                Icon = SourceBadge.CreateMenuIcon("sp")
            };
            openSpotify.Click += async (s, e) =>
            {
                try
                {
                    // Tries the app's URI scheme first. LaunchUriAsync returns false when nothing
                    // handles it, and then the web URL is tried. A toast appears only if both fail
                    // or either call throws.
                    bool launched = await Launcher.LaunchUriAsync(new Uri($"spotify:track:{spotifyTrackId}"));
                    if (!launched)
                        launched = await Launcher.LaunchUriAsync(new Uri($"https://open.spotify.com/track/{spotifyTrackId}"));
                    if (!launched)
                        MainWindow.Instance?.ShowNotificationToast("Spotify", "Не удалось открыть Spotify");
                }
                catch
                {
                    MainWindow.Instance?.ShowNotificationToast("Spotify", "Не удалось открыть Spotify");
                }
            };
            flyout.Items.Add(openSpotify);
        }

        // TIDAL — open in tidal:// (desktop app) or https://tidal.com/track/.
        var tidalTrackId = GetTidalTrackId(track);
        if (tidalTrackId != null)
        {
            var openTidal = new SoundyContextMenuItem
            {
                Text = "Открыть в TIDAL",
                Icon = SourceBadge.CreateMenuIcon("td")
            };
            openTidal.Click += async (s, e) =>
            {
                try
                {
                    bool launched = await Launcher.LaunchUriAsync(new Uri($"tidal://track/{tidalTrackId}"));
                    if (!launched)
                        launched = await Launcher.LaunchUriAsync(new Uri($"https://tidal.com/track/{tidalTrackId}"));
                    if (!launched)
                        MainWindow.Instance?.ShowNotificationToast("TIDAL", "Не удалось открыть TIDAL");
                }
                catch
                {
                    MainWindow.Instance?.ShowNotificationToast("TIDAL", "Не удалось открыть TIDAL");
                }
            };
            flyout.Items.Add(openTidal);
        }

        // Qobuz — open through https://open.qobuz.com/track/.
        var qobuzTrackId = GetQobuzTrackId(track);
        if (qobuzTrackId != null)
        {
            var openQobuz = new SoundyContextMenuItem
            {
                Text = "Открыть в Qobuz",
                Icon = SourceBadge.CreateMenuIcon("qb")
            };
            openQobuz.Click += async (s, e) =>
            {
                try
                {
                    // Qobuz has only the web URL, so a single failed launch goes straight to the
                    // toast.
                    bool launched = await Launcher.LaunchUriAsync(new Uri($"https://open.qobuz.com/track/{qobuzTrackId}"));
                    if (!launched)
                        MainWindow.Instance?.ShowNotificationToast("Qobuz", "Не удалось открыть Qobuz");
                }
                catch
                {
                    MainWindow.Instance?.ShowNotificationToast("Qobuz", "Не удалось открыть Qobuz");
                }
            };
            flyout.Items.Add(openQobuz);
        }
        // Two or more artists produce a submenu with one item each, exactly one produces a single
        // direct item, and zero produces no artist item.
        if (artists.Count > 1)
        {
            var artistGroup = new SoundyContextSubMenu { Text = "Перейти к артисту", Icon = MenuIcon(SfSymbol.Person) };
            foreach (var name in artists)
            {
                var artistItem = new SoundyContextMenuItem
                {
                    Text = name,
                    Icon = MenuIcon(SfSymbol.Person)
                };
                // foreach gives each iteration its own name variable, so each item opens its own
                // artist rather than the last one.
                artistItem.Click += (s, e) => OpenArtist(name);
                artistGroup.Items.Add(artistItem);
            }
            flyout.Items.Add(artistGroup);
        }
        else if (artists.Count == 1)
        {
            var artistItem = new SoundyContextMenuItem
            {
                Text = "Перейти к " + artists[0],
                Icon = MenuIcon(SfSymbol.Person)
            };
            artistItem.Click += (s, e) => OpenArtist(artists[0]);
            flyout.Items.Add(artistItem);
        }
        flyout.Items.Add(new SoundyContextMenuSeparator());

        if (isLiked)
        {
            var pinTrack = new SoundyContextMenuItem
            {
                Text = "Закрепить трек",
                Icon = MenuIcon(SfSymbol.SquareStack)
            };
            pinTrack.Click += (s, e) => MainWindow.Instance?.ShowNotificationToast("Трек закреплен", track.Title);
            flyout.Items.Add(pinTrack);
            // After the pin item, a separator is added only when the track is shown in a playlist
            // or is not the current track.
            if (hasPlaylist || !isCurrent)
                flyout.Items.Add(new SoundyContextMenuSeparator());
        }
        else
        {
            // Not saved yet — primary action is "Add to library".
            var addSaved = new SoundyContextMenuItem
            {
                Text = "Добавить в медиатеку",
                Icon = MenuIcon(SfSymbol.Plus)
            };
            // This branch exists only when isLiked was false at build time, so ToggleLike here is
            // expected to add the track to the library.
            addSaved.Click += (s, e) =>
            {
                vm?.ToggleLike(track);
                MainWindow.Instance?.ShowNotificationToast("Добавлено в медиатеку", track.Title);
            };
            flyout.Items.Add(addSaved);
        }

        // Shown for liked or already downloaded tracks. The label and icon reflect the download
        // state at build time, not at click time.
        if (isLiked || isDownloaded)
        {
            var download = new SoundyContextMenuItem
            {
                Text = isDownloaded ? "Удалить загрузку" : "Скачать",
                Icon = MenuIcon(isDownloaded ? SfSymbol.Checkmark : SfSymbol.ArrowDownCircle)
            };
            download.Click += (s, e) =>
            {
                // Flips the flag. Only the transition to downloaded starts a lyrics preload, and
                // its task is discarded rather than awaited.
                track.IsDownloaded = !track.IsDownloaded;
                if (track.IsDownloaded)
                    _ = SoundyNative.Services.LyricsService.PreloadLyricsAsync(track);
                MainWindow.Instance?.ShowNotificationToast(track.IsDownloaded ? "Загрузка завершена" : "Загрузка удалена", track.Artist + " - " + track.Title);
                onListChanged?.Invoke();
            };
            flyout.Items.Add(download);
        }

        // Add to playlist submenu — "New Playlist…" + every existing playlist.
        var addToPl = new SoundyContextSubMenu { Text = "Добавить в плейлист", Icon = MenuIcon(SfSymbol.Plus) };
        var newPl = new SoundyContextMenuItem { Text = "Новый плейлист…", Icon = MenuIcon(SfSymbol.Plus) };
        newPl.Click += async (s, e) =>
        {
            // Assigns to the captured parameter, so the root found here is also used later by the
            // properties item's handler.
            if (xamlRoot == null) xamlRoot = MainWindow.Instance?.Content?.XamlRoot;
            // The name box is prefilled with the track title.
            var box = new TextBox { Text = track.Title, PlaceholderText = "Название плейлиста" };
            var dlg = new ContentDialog
            {
                Title = "Новый плейлист",
                Content = box,
                PrimaryButtonText = "Создать",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = xamlRoot
            };
            var result = await dlg.ShowAsync();
            // Cancel, or a missing view model, leaves everything unchanged.
            if (result == ContentDialogResult.Primary && vm != null)
            {
                // Order matters here: the playlist must exist before the track is added. The
                // sidebar refresh and onListChanged then see the new playlist and its content.
                var pl = vm.CreatePlaylistPersisted(box.Text?.Trim());
                vm.AddTrackToPlaylist(pl, track);
                MainWindow.Instance?.UpdateUserPlaylists();
                onListChanged?.Invoke();
                MainWindow.Instance?.ShowNotificationToast("Добавлено в плейлист", pl.Title);
            }
        };
        addToPl.Items.Add(newPl);
        // The playlist list is read once, at build time. The separator under "New playlist"
        // appears only when at least one playlist exists.
        if (vm != null && vm.MyPlaylists.Count > 0)
        {
            addToPl.Items.Add(new SoundyContextMenuSeparator());
            foreach (var pl in vm.MyPlaylists)
            {
                var targetPl = pl;
                var item = new SoundyContextMenuItem { Text = targetPl.Title };
                item.Click += (s, e) =>
                {
                    vm.AddTrackToPlaylist(targetPl, track);
                    MainWindow.Instance?.ShowNotificationToast("Добавлено в плейлист", targetPl.Title);
                    onListChanged?.Invoke();
                };
                addToPl.Items.Add(item);
            }
        }
        flyout.Items.Add(addToPl);

        flyout.Items.Add(new SoundyContextMenuSeparator());
        // Hidden only when this track is current and playing; a paused current track still offers
        // it.
        if (!isPlaying)
        {
            var playNext = new SoundyContextMenuItem { Text = "Воспроизвести следующим", Icon = MenuIcon(SfSymbol.Play) };
            playNext.Click += (s, e) =>
            {
                if (vm != null)
                {
                    // Example: queue [A, B, C] with B current gives idx 1, so the track is
                    // inserted at 2, giving [A, B, track, C]. With no current track, or a current
                    // track not in the queue, it goes to the front.
                    int idx = vm.CurrentTrack != null ? vm.Queue.IndexOf(vm.CurrentTrack) : -1;
                    if (idx >= 0 && idx < vm.Queue.Count) vm.Queue.Insert(idx + 1, track);
                    else vm.Queue.Insert(0, track);
                    MainWindow.Instance?.ShowNotificationToast("Играет следующим", track.Title);
                }
            };
            flyout.Items.Add(playNext);
        }

        var station = new SoundyContextMenuItem { Text = "Создать станцию", Icon = MenuIcon(SfSymbol.Waveform) };
        station.Click += (s, e) =>
        {
            if (vm != null)
            {
                // Seeds the station with the artist string, not the track itself.
                vm.PlayMyWave(track.Artist);
                MainWindow.Instance?.ShowNotificationToast("Моя волна", "Станция по треку " + track.Title);
            }
        };
        flyout.Items.Add(station);

        // Offered only in a playlist view.
        if (hasPlaylist)
        {
            var similar = new SoundyContextMenuItem { Text = "Похожие треки", Icon = MenuIcon(SfSymbol.Sparkles) };
            similar.Click += async (s, e) =>
            {
                try
                {
                    // Searches on artist plus genre.
                    var related = await MusicApiService.SearchAsync($"{track.Artist} {track.Genre}", "all");
                    if (related.Count > 0 && vm != null)
                    {
                        foreach (var r in related.Take(3))
                        {
                            // Adds at most the first three results and skips any that already
                            // match a queue entry. Search failures are swallowed with no toast.
                            if (!vm.Queue.Any(x => x.Matches(r))) vm.Queue.Add(r);
                        }
                        MainWindow.Instance?.ShowNotificationToast("Рекомендации", "Добавлены похожие треки в очередь");
                    }
                }
                catch { }
            };
            flyout.Items.Add(similar);
        }

        flyout.Items.Add(new SoundyContextMenuSeparator());
        // The label reads only track.IsLiked, not the combined isLiked. A track liked only through
        // a matching entry in the liked list therefore shows the add label.
        var saveToggle = new SoundyContextMenuItem
        {
            Text = track.IsLiked ? "Убрать из избранного" : "В избранное",
            Icon = MenuIcon(track.IsLiked ? SfSymbol.MusicNoteList : SfSymbol.Heart)
        };
        saveToggle.Click += (s, e) =>
        {
            vm?.ToggleLike(track);
            onListChanged?.Invoke();
        };
        flyout.Items.Add(saveToggle);
        var dislike = new SoundyContextMenuItem { Text = "Не рекомендовать", Icon = MenuIcon(SfSymbol.Xmark) };
        dislike.Click += (s, e) =>
        {
            try
            {
                MainWindow.Instance?.ShowNotificationToast("Не рекомендовать", "Будем реже ставить подобные треки");
                // Besides the toast, the only effect is skipping ahead when this menu was opened
                // on the current track.
                if (isCurrent && vm != null) vm.NextTrack();
            }
            catch { }
        };
        flyout.Items.Add(dislike);
        // Hidden only for the current track outside a playlist view.
        if (!isCurrent || hasPlaylist)
        {
            var properties = new SoundyContextMenuItem { Text = "Свойства трека", Icon = MenuIcon(SfSymbol.Gearshape) };
            // ShowTrackInfoDialog returns silently if both this root and the main window's root
            // are null.
            properties.Click += (s, e) => ShowTrackInfoDialog(track, xamlRoot ?? MainWindow.Instance?.Content?.XamlRoot);
            flyout.Items.Add(properties);
        }

        flyout.Items.Add(new SoundyContextMenuSeparator());
        // Offered only for the current track and navigates to the Home page.
        if (isCurrent)
        {
            var goSongView = new SoundyContextMenuItem { Text = "Перейти к текущему треку", Icon = MenuIcon(SfSymbol.ArrowRight) };
            goSongView.Click += (s, e) => MainWindow.Instance?.NavigateTo("Home");
            flyout.Items.Add(goSongView);
        }
        // The album item needs a non-blank album name; it also passes the artist and cover URL to
        // the album view.
        if (!string.IsNullOrWhiteSpace(track.Album))
        {
            var showAlbum = new SoundyContextMenuItem { Text = "Показать альбом", Icon = MenuIcon(SfSymbol.Folder) };
            showAlbum.Click += (s, e) => MainWindow.Instance?.OpenAlbumView(track.Album, track.Artist, track.CoverUrl);
            flyout.Items.Add(showAlbum);
        }
        var showInPelterex = new SoundyContextMenuItem { Text = "Показать в Pelterex", Icon = MenuIcon(SfSymbol.MusicMic) };
        showInPelterex.Click += (s, e) => MainWindow.Instance?.NavigateTo("Discover");
        flyout.Items.Add(showInPelterex);
        // Both share items copy through CopyTextToClipboard, which shows its toast only on
        // success.
        var shareGroup = new SoundyContextSubMenu { Text = "Поделиться", Icon = MenuIcon(SfSymbol.Sparkles) };
        var copyLink = new SoundyContextMenuItem { Text = "Скопировать ссылку" };
        copyLink.Click += (s, e) => CopyTextToClipboard(GetTrackShareUrl(track), "Ссылка скопирована");
        var copyTitle = new SoundyContextMenuItem { Text = "Скопировать название" };
        copyTitle.Click += (s, e) => CopyTextToClipboard(track.Artist + " — " + track.Title, "Название скопировано");
        shareGroup.Items.Add(copyLink);
        shareGroup.Items.Add(copyTitle);
        flyout.Items.Add(shareGroup);

        // Liked or playlist tracks get an extra copy item with the same action as "copy link".
        if (isLiked || hasPlaylist)
        {
            var copyToSpace = new SoundyContextMenuItem { Text = "Копировать", Icon = MenuIcon(SfSymbol.Folder) };
            copyToSpace.Click += (s, e) => CopyTextToClipboard(GetTrackShareUrl(track), "Ссылка скопирована");
            flyout.Items.Add(new SoundyContextMenuSeparator());
            flyout.Items.Add(copyToSpace);
        }

        // Destructive bottom: "Remove from playlist" (when in a playlist view) and
        // "Remove from library" — both reach for a red accent so the eye knows where
        // a click would mutate state.
        if (hasPlaylist)
        {
            // Playlist removal takes precedence. In a playlist view, library removal is not
            // offered even for a liked track, so at most one destructive item appears.
            flyout.Items.Add(new SoundyContextMenuSeparator());
            var removePl = new SoundyContextMenuItem
            {
                Text = "Удалить из плейлиста",
                Icon = MenuIcon(SfSymbol.Trash, danger: true),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 239, 68, 68))
            };
            removePl.Click += (s, e) =>
            {
                // Rechecks currentPlaylist inside the handler, although hasPlaylist already
                // guaranteed it when the item was built.
                if (vm != null && currentPlaylist != null)
                {
                    vm.RemoveTrackFromPlaylist(currentPlaylist, track);
                    MainWindow.Instance?.ShowNotificationToast("Удалено из плейлиста", track.Title);
                    onListChanged?.Invoke();
                }
            };
            flyout.Items.Add(removePl);
        }
        else if (isLiked)
        {
            flyout.Items.Add(new SoundyContextMenuSeparator());
            var remove = new SoundyContextMenuItem
            {
                Text = "Удалить из медиатеки",
                Icon = MenuIcon(SfSymbol.Trash, danger: true),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 239, 68, 68))
            };
            remove.Click += (s, e) =>
            {
                if (vm != null)
                {
                    // isLiked was true at build time, so this toggle is expected to remove the
                    // like.
                    vm.ToggleLike(track);
                    MainWindow.Instance?.ShowNotificationToast("Удалено из медиатеки", track.Title);
                    onListChanged?.Invoke();
                }
            };
            flyout.Items.Add(remove);
        }

        flyout.Items.Add(new SoundyContextMenuSeparator());
        // Appended for every track, whatever the state flags; its handler only shows two toasts
        // 100 ms apart.
        var download2 = new SoundyContextMenuItem
        {
            Text = "Скачать",
            Icon = MenuIcon(SfSymbol.ArrowDownCircle)
        };
        download2.Click += async (s, e) =>
        {
            MainWindow.Instance?.ShowNotificationToast("Скачивание...", track.Title);
            await Task.Delay(100);
            MainWindow.Instance?.ShowNotificationToast("Скачано", track.Title);
        };
        flyout.Items.Add(download2);

        return flyout;
    }

    /// <summary>
    /// Accepts ids starting with "sp:" in any case. The rest must be 10 to 40 ASCII letters or
    /// digits with nothing after, so "sp:" followed by 22 alphanumerics is returned, while anything
    /// containing a further colon returns null.
    /// </summary>
    private static string GetSpotifyTrackId(Track track)
    {
        if (track.Id == null || !track.Id.StartsWith("sp:", StringComparison.OrdinalIgnoreCase))
            return null;

        string raw = track.Id.Substring("sp:".Length);
        if (!Regex.IsMatch(raw, "^[A-Za-z0-9]{10,40}$", RegexOptions.CultureInvariant))
            return null;

        return raw;
    }

    /// <summary>Extract a pure-digit Tidal track id from a "td:NUM:..." track id.
    /// Returns null when the track id doesn't look like one of our Tidal track ids.</summary>
    private static string GetTidalTrackId(Track track)
    {
        if (track.Id == null || !track.Id.StartsWith("td:", StringComparison.OrdinalIgnoreCase))
            return null;
        // Keeps only the segment up to the next colon, so "td:12345:x" yields "12345". A bare
        // "td:" yields an empty string, which fails the digit check and returns null.
        string raw = track.Id.Substring("td:".Length).Split(':')[0];
        if (!Regex.IsMatch(raw, "^\\d+$", RegexOptions.CultureInvariant))
            return null;
        return raw;
    }

    /// <summary>Extract a Qobuz track id from a "qb:NUM:..." track id.
    /// Returns null when the track id doesn't look like one of our Qobuz ids.</summary>
    private static string GetQobuzTrackId(Track track)
    {
        if (track.Id == null || !track.Id.StartsWith("qb:", StringComparison.OrdinalIgnoreCase))
            return null;
        // Same segment rule as TIDAL, but letters, digits, underscores and hyphens are allowed, so
        // "qb:ab_12:x" yields "ab_12".
        string raw = track.Id.Substring("qb:".Length).Split(':')[0];
        if (!Regex.IsMatch(raw, "^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant))
            return null;
        return raw;
    }

    /// <summary>
    /// A non-blank AudioUrl starting with "http", which covers https too, is shared as is.
    /// Otherwise a fixed track page is built from the escaped Id, or from the Title when Id is
    /// null.
    /// </summary>
    private static string GetTrackShareUrl(Track track)
    {
        if (!string.IsNullOrWhiteSpace(track.AudioUrl) && track.AudioUrl.StartsWith("http"))
            return track.AudioUrl;

        return "https://pelterex.example/track/" + Uri.EscapeDataString(track.Id ?? track.Title);
    }

    /// <summary>
    /// The toast comes after SetContent inside the try, so it appears only when the copy succeeded.
    /// </summary>
    private static void CopyTextToClipboard(string text, string toastMessage)
    {
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            MainWindow.Instance?.ShowNotificationToast("Буфер обмена", toastMessage);
        }
        catch
        {
            // Clipboard can fail on some device sessions; keep context menu stable.
        }
    }

    /// <summary>
    /// async void, so the whole body sits in a try. An exception here would otherwise escape to the
    /// UI thread instead of to the caller.
    /// </summary>
    private static async void ShowTrackInfoDialog(Track track, XamlRoot xamlRoot)
    {
        try
        {
            if (xamlRoot == null) return;
            var panel = new StackPanel
            {
                Spacing = 12,
                Width = 340,
                Padding = new Thickness(4)
            };
            // Each row is a fixed 110-pixel label next to a value capped at 210 pixels and trimmed
            // with an ellipsis, fitting the 340-pixel panel.
            void AddRow(string label, string value)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(new TextBlock
                {
                    Text = label,
                    Width = 110,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 148)),
                    FontSize = 12.5
                });
                row.Children.Add(new TextBlock
                {
                    Text = value,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 240, 245)),
                    FontSize = 12.5,
                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 210
                });
                panel.Children.Add(row);
            }
            // Title, artist, duration and source rows always appear; album, quality, genre and
            // year appear only when they have text.
            AddRow("Название:", track.Title);
            AddRow("Исполнитель:", track.Artist);
            if (!string.IsNullOrWhiteSpace(track.Album)) AddRow("Альбом:", track.Album);
            AddRow("Длительность:", track.DurationStr);
            if (!string.IsNullOrWhiteSpace(track.Quality)) AddRow("Качество:", track.Quality);
            if (!string.IsNullOrEmpty(track.Genre)) AddRow("Жанр:", track.Genre);
            if (!string.IsNullOrEmpty(track.ReleaseDate)) AddRow("Год:", track.ReleaseDate);
            // A fixed source label is used when SourceName is null.
            AddRow("Источник:", track.SourceName ?? "Pelterex Cloud");

            var dlg = new ContentDialog
            {
                Title = "Свойства трека",
                Content = panel,
                CloseButtonText = "Закрыть",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = xamlRoot
            };
            await dlg.ShowAsync();
        }
        catch { }
    }
}
