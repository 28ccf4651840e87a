/*
 * Builds the library page in code and keeps it in step with shared playlist and track state. The
 * tab buttons set the active tab, and RefreshLibraryContent then chooses which of the playlist,
 * followed-artist and track sections are visible. Track rows are added by a timer in batches, not
 * all at once. Changes to the liked, downloaded and recently played collections and to playlists
 * only set dirty flags, so the page is rebuilt when it next loads or when a refresh is called
 * directly. Followed-artist avatars load in the background and are written into the image already
 * placed on each artist card. The page also hosts the import-by-link modal, file and folder
 * upload, the vocal-and-bass mix dialog and playlist creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using SoundyNative.Controls;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Dispatching;
using SoundyNative.Models;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SoundyNative.Views
{
    public sealed partial class LibraryPage : Page
    {
        /// <summary>
        /// Every read goes to the shared MainViewModel instance, so this page reads and changes the
        /// same collections as the rest of the app.
        /// </summary>
        public MainViewModel ViewModel => MainViewModel.Instance;
        /// <summary>
        /// Holds the Tag string of the selected tab button. RefreshLibraryContent checks for
        /// "Playlists", "Artists", "Liked" and "Downloaded", and any other value takes the
        /// all-tracks branch.
        /// </summary>
        private string _activeTab = "All";
        /// <summary>
        /// Switched only by ToggleViewMode_Click, which uses it to choose between the list
        /// container and the grid container.
        /// </summary>
        private bool _isGridView = false;
        /// <summary>
        /// Set by collection events, PlaylistsChanged, the row buttons and an unfinished render at
        /// unload. Cleared at the start of RefreshLibraryContent. The Loaded handler reads it to
        /// choose between a full rebuild and an artists-only refresh.
        /// </summary>
        private bool _libraryDirty = true;
        /// <summary>
        /// Starts true so the first refresh builds the playlist cards. After that, only
        /// PlaylistsChanged sets it again, so the cards are rebuilt only after that event.
        /// </summary>
        private bool _playlistsDirty = true;
        /// <summary>
        /// The track list being rendered. It is read by RenderTrackRowsBatch, and _nextTrackRow is
        /// the index of the next row it will add.
        /// </summary>
        private List<Track> _pendingTrackRows = new();
        /// <summary>
        /// Created on first use in RefreshLibraryContent and reused after that. It is stopped on
        /// refresh, on unload and when the last row has been added.
        /// </summary>
        private DispatcherTimer? _trackRenderTimer;
        private int _nextTrackRow;
        /// <summary>
        /// Maps an artist name, compared without case, to the image and initials text on that
        /// artist's card. Each new card overwrites the entry, so a late avatar load updates the
        /// newest card for that name.
        /// </summary>
        private readonly Dictionary<string, (Image Image, TextBlock Fallback)> _followedArtistImages = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Avatar URLs found by the background lookup. They are kept across refreshes so a rebuilt
        /// card can show its avatar at once, without a second lookup.
        /// </summary>
        private readonly Dictionary<string, string> _followedArtistAvatarUrls = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names whose lookup is still running. Without this set, a refresh during a pending
        /// request would send the same names again.
        /// </summary>
        private readonly HashSet<string> _artistAvatarLookupsInFlight = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only when an analysis returns at least one track, and cleared at the start of each
        /// analysis. ConfirmImport does nothing while it is null.
        /// </summary>
        private ImportPlaylistResult? _currentImportResult;
        /// <summary>
        /// Static flag set from outside the page. The Loaded handler reads it, clears it, then
        /// opens the import modal, so the modal opens once for each time the flag is set.
        /// </summary>
        public static bool OpenImportOnLoad = false;

        /// <summary>
        /// Subscribes to the shared collections and services, merges local files into the
        /// downloaded list, and sets up scrolling for the main view and the two horizontal shelves.
        /// </summary>
        public LibraryPage()
        {
            this.InitializeComponent();
            // Required keeps this instance when the user navigates away and back. Loaded then
            // fires again on return without a new constructor run, so the dirty flags decide how
            // much is rebuilt.
            NavigationCacheMode = NavigationCacheMode.Required;
            // These handlers only mark the page dirty. Rebuilding on every change would recreate
            // every row and card for each like or download.
            ViewModel.LikedTracks.CollectionChanged += (_, _) => _libraryDirty = true;
            ViewModel.DownloadedTracks.CollectionChanged += (_, _) => _libraryDirty = true;
            ViewModel.RecentlyPlayed.CollectionChanged += (_, _) => _libraryDirty = true;

            // Adds each scanned local track to DownloadedTracks unless an existing entry matches
            // it by Track.Matches. Each check walks the whole collection, so a track already
            // listed is not added twice.
            var localTracks = LocalMusicService.ScanLocalTracks();
            foreach (var localTrack in localTracks)
            {
                if (!ViewModel.DownloadedTracks.Any(existing => existing.Matches(localTrack)))
                    ViewModel.DownloadedTracks.Add(localTrack);
            }

            // A playlist change affects both the playlist cards and the all-tracks list, since
            // playlist tracks are merged into it, so both flags are set.
            PlaylistService.PlaylistsChanged += () =>
            {
                _libraryDirty = true;
                _playlistsDirty = true;
            };
            Loaded += (s, e) =>
            {
                // Followed artists are stored in settings, and no event here reports changes to
                // them. They are refreshed on every load even when nothing else is dirty.
                if (_libraryDirty) RefreshLibraryContent();
                else RefreshFollowedArtists();
                // The flag is cleared before the modal opens, so a later Loaded with the flag
                // still false does not open it again.
                if (OpenImportOnLoad)
                {
                    OpenImportOnLoad = false;
                    OpenImportModal_Click(this, new RoutedEventArgs());
                }
            };
            // Stops the batch timer when the page leaves the tree. If rows were still pending, the
            // list is incomplete, so it is marked dirty. Example: 100 tracks with 64 rows rendered
            // gives 64 < 100, and the next Loaded rebuilds.
            Unloaded += (s, e) =>
            {
                _trackRenderTimer?.Stop();
                if (_nextTrackRow < _pendingTrackRows.Count) _libraryDirty = true;
            };
            // The update is queued on this page's DispatcherQueue, so the text controls are
            // changed from their own thread whatever thread raised the event.
            LocalizationService.LanguageChanged += (s, e) =>
                DispatcherQueue.TryEnqueue(UpdateLanguage);
            UpdateLanguage();
            // The main content view gets the custom scrolling. Each horizontal shelf passes
            // mouse-wheel input on to the main view, gets horizontal pan, and gets shelf
            // navigation.
            LiquidScroll.Attach(ContentView);
            LiquidScroll.ForwardWheel(PlaylistsScrollViewer, ContentView);
            LiquidScroll.AttachHorizontalPan(PlaylistsScrollViewer);
            ShelfNavigation.Attach(PlaylistsScrollViewer, false);
            LiquidScroll.ForwardWheel(FollowedArtistsScrollViewer, ContentView);
            LiquidScroll.AttachHorizontalPan(FollowedArtistsScrollViewer);
            ShelfNavigation.Attach(FollowedArtistsScrollViewer, false);
        }

        /// <summary>
        /// Sets the header, the five tab captions and the followed-artist texts from localization
        /// keys. It runs once at construction and again after each LanguageChanged.
        /// </summary>
        private void UpdateLanguage()
        {
            TxtLibraryHeader.Text = LocalizationService.Get("Library");
            TabAll.Content = LocalizationService.Get("All");
            TabPlaylists.Content = LocalizationService.Get("Playlists");
            TabLiked.Content = LocalizationService.Get("LikedSongs");
            TabDownloaded.Content = LocalizationService.Get("DownloadedTracks");
            TabArtists.Content = LocalizationService.Get("FollowedArtists");
            TxtFollowedArtistsTitle.Text = LocalizationService.Get("FollowedArtists");
            FollowedArtistsSectionSubtitle.Text = LocalizationService.Get("SavedArtistProfiles");
            TxtFollowedArtistsEmptyTitle.Text   = LocalizationService.Get("FollowedArtistsEmpty");
            TxtFollowedArtistsEmptySubtitle.Text= LocalizationService.Get("ArtistsSavedHint");
            TxtExploreArtists.Text              = LocalizationService.Get("FindArtists");
        }

        /// <summary>
        /// Resets all five tabs to the inactive style, then styles the sender as active and
        /// rebuilds the content. If the sender is not a Button, the styles are reset but no tab is
        /// marked active and nothing is refreshed.
        /// </summary>
        private void SubTab_Click(object sender, RoutedEventArgs e)
        {
            var inactiveBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(170, 170, 170, 170));
            var transparentBrush = new SolidColorBrush(Colors.Transparent);
            var normalBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 255, 255, 255));
            
            TabAll.Background = transparentBrush; TabAll.Foreground = inactiveBrush; TabAll.BorderBrush = normalBorder; TabAll.BorderThickness = new Thickness(1);
            TabPlaylists.Background = transparentBrush; TabPlaylists.Foreground = inactiveBrush; TabPlaylists.BorderBrush = normalBorder; TabPlaylists.BorderThickness = new Thickness(1);
            TabLiked.Background = transparentBrush; TabLiked.Foreground = inactiveBrush; TabLiked.BorderBrush = normalBorder; TabLiked.BorderThickness = new Thickness(1);
            TabDownloaded.Background = transparentBrush; TabDownloaded.Foreground = inactiveBrush; TabDownloaded.BorderBrush = normalBorder; TabDownloaded.BorderThickness = new Thickness(1);
            TabArtists.Background = transparentBrush; TabArtists.Foreground = inactiveBrush; TabArtists.BorderBrush = normalBorder; TabArtists.BorderThickness = new Thickness(1);

            if (sender is Button btn)
            {
                // A button without a string Tag selects "All".
                _activeTab = btn.Tag as string ?? "All";
                btn.Background = new SolidColorBrush(Colors.White); btn.Foreground = new SolidColorBrush(Colors.Black); btn.BorderThickness = new Thickness(0);
                RefreshLibraryContent();
            }
        }

        /// <summary>
        /// Rebuilds the page for the active tab. Followed artists are always refreshed. Playlist
        /// cards are rebuilt only when _playlistsDirty is set. For track tabs, the list is
        /// collected and handed to the batch timer.
        /// </summary>
        private void RefreshLibraryContent()
        {
            // Stopping the timer first keeps a batch from the previous list from adding rows after
            // the container has been cleared below.
            _trackRenderTimer?.Stop();
            // The flag is cleared at the start, so anything that marks the page dirty during this
            // rebuild still shows on the next Loaded.
            _libraryDirty = false;
            RefreshFollowedArtists();
            // Playlists are read on every call even when the cards are not rebuilt, because the
            // all-tracks branch merges their tracks.
            var playlists = PlaylistService.GetAllPlaylists();
            if (_playlistsDirty)
            {
                _playlistsDirty = false;
                TxtPlaylistsCount.Text = $"· {playlists.Count}";

                // The first child of the container is left in place. Only the cards after it are
                // removed before the new cards are added.
                while (PlaylistsContainer.Children.Count > 1)
                    PlaylistsContainer.Children.RemoveAt(1);

                foreach (var p in playlists)
                {
                    PlaylistsContainer.Children.Add(CreatePlaylistCard(p));
                }
            }

            // The playlist and artist tabs return early with the track section hidden and no track
            // rows rebuilt. The timer was already stopped above.
            if (_activeTab == "Playlists")
            {
                SectionPlaylists.Visibility = Visibility.Visible;
                SectionArtists.Visibility = Visibility.Collapsed;
                SectionTracks.Visibility = Visibility.Collapsed;
                return;
            }
            if (_activeTab == "Artists")
            {
                SectionPlaylists.Visibility = Visibility.Collapsed;
                SectionArtists.Visibility = Visibility.Visible;
                SectionTracks.Visibility = Visibility.Collapsed;
                return;
            }

            // Track tabs show both playlists and tracks. RefreshFollowedArtists has already set
            // the artist section's visibility, which for these tabs is shown only on All with at
            // least one artist.
            SectionPlaylists.Visibility = Visibility.Visible;
            SectionTracks.Visibility = Visibility.Visible;

            List<Track> tracksToShow = new();
            if (_activeTab == "Liked")
            {
                TxtTracksSectionTitle.Text = "Любимые треки";
                // ToList copies the collection, so a change to LikedTracks during the batched
                // render does not change the list being rendered.
                tracksToShow = ViewModel.LikedTracks.ToList();
            }
            else if (_activeTab == "Downloaded")
            {
                TxtTracksSectionTitle.Text = "Загруженные треки";
                tracksToShow = ViewModel.DownloadedTracks.ToList();
            }
            else
            {
                TxtTracksSectionTitle.Text = "Все треки";
                var all = new List<Track>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The key joins Id, Title and Artist and is compared without case. Sources are
                // added in order, so the first occurrence decides the row position. A track that
                // is both downloaded and in a playlist, with the same key, appears once at its
                // downloaded position. The same title with a different Id appears twice.
                void AddUnique(Track t) { var k = t.Id + "|" + t.Title + "|" + t.Artist; if (seen.Add(k)) all.Add(t); }

                foreach (var t in ViewModel.DownloadedTracks) AddUnique(t);
                foreach (var t in ViewModel.LikedTracks) AddUnique(t);
                foreach (var p in playlists) foreach(var t in p.Tracks) AddUnique(t);
                foreach (var t in ViewModel.RecentlyPlayed) AddUnique(t);

                tracksToShow = all;
            }

            // The count shows the full total at once, before all rows have been added by the
            // timer.
            TxtTracksCount.Text = $"· {tracksToShow.Count}";
            ListViewContainer.Children.Clear();

            if (tracksToShow.Count == 0)
            {
                TracksEmptyPanel.Visibility = Visibility.Visible;
                TrackListHeaders.Visibility = Visibility.Collapsed;
            }
            else
            {
                TracksEmptyPanel.Visibility = Visibility.Collapsed;
                TrackListHeaders.Visibility = Visibility.Visible;

                // The timer adds the rows. The -= before += leaves exactly one handler attached
                // even though this method runs many times. At 16 ms per tick with 32 rows per
                // tick, 200 tracks take seven ticks.
                _pendingTrackRows = tracksToShow;
                _nextTrackRow = 0;
                _trackRenderTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                _trackRenderTimer.Tick -= RenderTrackRowsBatch;
                _trackRenderTimer.Tick += RenderTrackRowsBatch;
                _trackRenderTimer.Start();
            }
        }

        /// <summary>
        /// Rebuilds the followed-artist cards from settings and starts a lookup for any avatars not
        /// yet known. A null list counts as empty.
        /// </summary>
        private void RefreshFollowedArtists()
        {
            // Names are trimmed before the duplicate check, so " Adele" and "adele" merge, and the
            // first spelling is kept. Blank names are dropped. The result is sorted by current
            // culture without case. Example: [" Adele", "adele", ""] gives ["Adele"].
            var artists = (SettingsService.Settings.FollowedArtists ?? [])
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            TxtFollowedArtistsCount.Text = $"· {artists.Count}";
            // All cards are recreated on each call. Each new card overwrites its name's entry in
            // _followedArtistImages.
            FollowedArtistsContainer.Children.Clear();
            foreach (var artist in artists)
                FollowedArtistsContainer.Children.Add(CreateFollowedArtistCard(artist));

            bool empty = artists.Count == 0;
            FollowedArtistsEmptyPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            FollowedArtistsScrollViewer.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            // The section is shown on the Artists tab, and on All only when at least one artist is
            // followed.
            SectionArtists.Visibility = _activeTab == "Artists" || (_activeTab == "All" && artists.Count > 0)
                ? Visibility.Visible : Visibility.Collapsed;

            // Only names with no cached URL and no lookup in progress are requested. The lookup is
            // started without waiting for it, so the cards appear at once with their initials.
            var missingAvatars = artists
                .Where(name => !_followedArtistAvatarUrls.ContainsKey(name) &&
                               !_artistAvatarLookupsInFlight.Contains(name))
                .ToList();
            if (missingAvatars.Count > 0)
                _ = LoadFollowedArtistAvatarsAsync(missingAvatars);
        }

        /// <summary>
        /// Marks the names as in flight, asks the music API for artist cards, caches each non-empty
        /// image URL and sets it on any card image already registered under that name.
        /// </summary>
        private async System.Threading.Tasks.Task LoadFollowedArtistAvatarsAsync(List<string> names)
        {
            foreach (var name in names)
                _artistAvatarLookupsInFlight.Add(name);
            try
            {
                var cards = await MusicApiService.GetArtistCardsAsync(names);
                foreach (var card in cards)
                {
                    // Cards without an image are skipped, so their names stay uncached and are
                    // requested again on the next refresh.
                    if (string.IsNullOrWhiteSpace(card.Img)) continue;
                    _followedArtistAvatarUrls[card.Name] = card.Img;
                    // The lookup is by the name the API returned, without case. A card whose
                    // returned name differs from the followed name is cached under that returned
                    // name and sets no image on the page.
                    if (_followedArtistImages.TryGetValue(card.Name, out var target))
                        CoverCacheService.SetCover(target.Image, card.Img, 288);
                }
            }
            catch { }
            finally
            {
                // Runs after success or failure, including exceptions discarded by the catch
                // above, so the next refresh can request these names again.
                foreach (var name in names)
                    _artistAvatarLookupsInFlight.Remove(name);
            }
        }

        /// <summary>
        /// Builds a clickable artist tile: a round initials placeholder, the avatar image over it,
        /// and a heart badge in the corner. Click opens the artist, and right-click offers open or
        /// remove.
        /// </summary>
        private UIElement CreateFollowedArtistCard(string name)
        {
            // An artist already loaded in the view model is matched by display name or username,
            // without case. Its avatar URL takes priority over the cached lookup result.
            var artistResult = ViewModel.Artists.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(candidate.Username, name, StringComparison.OrdinalIgnoreCase));
            var card = new StackPanel { Width = 164, Spacing = 9, HorizontalAlignment = HorizontalAlignment.Center };

            var avatar = new Grid { Width = 144, Height = 144 };
            // If no artist matched, or its AvatarUrl is blank, the cached URL from the background
            // lookup is used. If that is missing too, only the initials show until a lookup
            // succeeds.
            string? avatarUrl = !string.IsNullOrWhiteSpace(artistResult?.AvatarUrl)
                ? artistResult.AvatarUrl
                : _followedArtistAvatarUrls.GetValueOrDefault(name);
            // The decode size of 288 is twice the 144-pixel display size of the avatar.
            var avatarImage = CoverCacheService.NewCover(null, 288, Stretch.UniformToFill, false);
            avatarImage.Width = avatarImage.Height = 144;
            var fallbackText = new TextBlock
            {
                Text = ArtistInitials(name),
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 34,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Grid children draw in the order they are added, so this placeholder sits below the
            // avatar image and the heart badge.
            avatar.Children.Add(new Border
            {
                Width = 144, Height = 144, CornerRadius = new CornerRadius(72),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 20, 20, 22)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255)),
                BorderThickness = new Thickness(1), Child = fallbackText,
            });
            // Плейсхолдер закрашивается только когда арт реально загружен —
            // иначе намертво прибит к плейсхолдеру даже при успешной загрузке.
            avatarImage.Opacity = 0;
            avatarImage.ImageOpened += (_, _) =>
            {
                avatarImage.Opacity = 1;
                fallbackText.Visibility = Visibility.Collapsed;
            };
            if (!string.IsNullOrWhiteSpace(avatarUrl))
                CoverCacheService.SetCover(avatarImage, avatarUrl, 288);
            avatar.Children.Add(avatarImage);
            // Registered after the image is created, so a lookup that ends later can still set the
            // cover on this card.
            _followedArtistImages[name] = (avatarImage, fallbackText);
            avatar.Children.Add(new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(235, 20, 20, 22)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(45, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Child = new SoundyNative.Controls.SfIcon
                {
                    Symbol = SoundyNative.Controls.SfSymbol.HeartFill,
                    Size = 12,
                    Foreground = new SolidColorBrush(Colors.White),
                },
            });
            card.Children.Add(avatar);
            card.Children.Add(new TextBlock
            {
                Text = name,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 13.5,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            });
            var btn = new Button
            {
                Width = 164,
                Padding = new Thickness(8, 6, 8, 8),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(14),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = card,
            };
            // Gives screen readers a name for the button, since its content is only an image and
            // text inside panels.
            AutomationProperties.SetName(btn, "Открыть артиста " + name);
            btn.Click += (_, _) => MainWindow.Instance?.ShowArtistCard(name);
            // Handled is set to true so the right-tap does not also reach parent elements.
            btn.RightTapped += (_, args) =>
            {
                var menu = new SoundyContextMenu();
                var open = new SoundyContextMenuItem
                {
                    Text = LocalizationService.Get("OpenArtistProfile"),
                    Icon = MenuIcon(SoundyNative.Controls.SfSymbol.Person)
                };
                open.Click += (_, _) => MainWindow.Instance?.ShowArtistCard(name);
                var remove = new SoundyContextMenuItem
                {
                    Text = LocalizationService.Get("RemoveFollowedArtist"),
                    Icon = MenuIcon(SoundyNative.Controls.SfSymbol.Heart),
                    Foreground = new SolidColorBrush(Colors.White)
                };
                remove.Click += (_, _) => RemoveFollowedArtist(name);
                menu.Items.Add(open);
                menu.Items.Add(new SoundyContextMenuSeparator());
                menu.Items.Add(remove);
                menu.ShowAt(btn, args.GetPosition(btn));
                args.Handled = true;
            };
            return btn;
        }

        /// <summary>
        /// Builds up to two uppercase initials from the first two words. "daft punk" gives "DP",
        /// "Adele" gives "A", "a b c" gives "AB". A name with no words gives a music note.
        /// </summary>
        private static string ArtistInitials(string name)
        {
            string[] parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0) return "♪";
            char first = char.ToUpperInvariant(parts[0][0]);
            if (parts.Length == 1) return first.ToString();
            return $"{first}{char.ToUpperInvariant(parts[1][0])}";
        }

        /// <summary>
        /// Removes every stored entry equal to the name, ignoring case but with no trimming. It
        /// then saves settings and rebuilds the cards. A null list removes nothing, but settings
        /// are still saved and the cards refreshed.
        /// </summary>
        private void RemoveFollowedArtist(string name)
        {
            SettingsService.Settings.FollowedArtists?.RemoveAll(item =>
                string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
            SettingsService.Save();
            RefreshFollowedArtists();
        }

        /// <summary>
        /// Sends the user to the Discover page from the empty followed-artists panel.
        /// </summary>
        private void ExploreArtists_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance?.NavigateTo("Discover");
        }

        /// <summary>
        /// Timer tick handler. It adds at most 32 rows, numbered from 1, and stops the timer after
        /// the last row. Example with 70 tracks: rows 1–32, then 33–64, then 65–70, then the timer
        /// stops.
        /// </summary>
        private void RenderTrackRowsBatch(object? sender, object e)
        {
            int end = Math.Min(_nextTrackRow + 32, _pendingTrackRows.Count);
            while (_nextTrackRow < end)
            {
                ListViewContainer.Children.Add(CreateTrackRow(_pendingTrackRows[_nextTrackRow], _nextTrackRow + 1));
                _nextTrackRow++;
            }
            if (_nextTrackRow >= _pendingTrackRows.Count) _trackRenderTimer?.Stop();
        }

        /// <summary>
        /// Builds a 170-pixel playlist tile showing the cover, title and stored track count. Click
        /// opens the playlist page, and right-click offers play, shuffle, rename and delete.
        /// </summary>
        private UIElement CreatePlaylistCard(Playlist playlist)
        {
            var btn = new Button
            {
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };

            var s = new StackPanel { Width = 170, Spacing = 8 };
            
            var coverContainer = new Border
            {
                Width = 170,
                Height = 170,
                CornerRadius = new CornerRadius(18),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(24,255,255,255)),
                BorderThickness = new Thickness(1)
            };

            var img = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            CoverCacheService.SetCover(img, playlist.CoverUrl, 170);
            coverContainer.Child = img;

            var t = new TextBlock { Text = playlist.Title, Foreground = new SolidColorBrush(Colors.White), FontWeight = Microsoft.UI.Text.FontWeights.Medium, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis };
            // Uses the playlist's stored TrackCount, not the number of items in its Tracks list.
            var c = new TextBlock { Text = $"{playlist.TrackCount} треков", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120)), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };

            s.Children.Add(coverContainer);
            s.Children.Add(t);
            s.Children.Add(c);
            
            btn.Content = s;
            // SelectedPlaylist is set before navigating, so the playlist page has the right
            // playlist when it opens.
            btn.Click += (s, e) => {
                ViewModel.SelectedPlaylist = playlist;
                MainWindow.Instance?.NavigateTo("Playlist");
            };
            btn.RightTapped += (s, e) =>
            {
                var flyout = new SoundyContextMenu();
                var playItem = new SoundyContextMenuItem { Text = "Играть", Icon = MenuIcon(SoundyNative.Controls.SfSymbol.Play) };
                // Play and shuffle do nothing when the playlist has no tracks or a null track
                // list.
                playItem.Click += (a, b) => { if (playlist.Tracks?.Count > 0) ViewModel.PlayPlaylist(playlist); };
                flyout.Items.Add(playItem);
                var shuffleItem = new SoundyContextMenuItem { Text = "Перемешать", Icon = MenuIcon(SoundyNative.Controls.SfSymbol.Shuffle) };
                shuffleItem.Click += (a, b) => { if (playlist.Tracks?.Count > 0) ViewModel.ShufflePlaylist(playlist); };
                flyout.Items.Add(shuffleItem);
                flyout.Items.Add(new SoundyContextMenuSeparator());
                var renameItem = new SoundyContextMenuItem { Text = "Переименовать" };
                renameItem.Click += async (a, b) =>
                {
                    var nameBox = new TextBox { Text = playlist.Title };
                    var dlg = new ContentDialog { Title = "переименовать плейлист", Content = nameBox, PrimaryButtonText = "сохранить", CloseButtonText = "отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = this.XamlRoot };
                    // A blank or whitespace name is ignored as if the dialog had been cancelled.
                    // Otherwise the trimmed name is saved.
                    if (await dlg.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(nameBox.Text))
                    {
                        ViewModel.RenamePlaylist(playlist, nameBox.Text.Trim());
                        MainWindow.Instance?.UpdateUserPlaylists();
                        // The refresh rebuilds the cards only if _playlistsDirty was set by
                        // PlaylistsChanged during the rename.
                        RefreshLibraryContent();
                    }
                };
                flyout.Items.Add(renameItem);
                var deleteItem = new SoundyContextMenuItem { Text = "Удалить", Icon = MenuIcon(SoundyNative.Controls.SfSymbol.Trash, danger: true), Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 235, 90, 90)) };
                // Updates the shell's playlist list and refreshes this page right after deleting.
                // As with rename, the card is removed only if PlaylistsChanged set
                // _playlistsDirty.
                deleteItem.Click += (a, b) => { ViewModel.DeletePlaylist(playlist); MainWindow.Instance?.UpdateUserPlaylists(); RefreshLibraryContent(); };
                flyout.Items.Add(deleteItem);
                flyout.ShowAt(btn, new FlyoutShowOptions { Position = e.GetPosition(btn) });
                e.Handled = true;
            };

            return btn;
        }



        /// <summary>
        /// Menu icon brush: red for destructive items, light grey for all others.
        /// </summary>
        private static Microsoft.UI.Xaml.Controls.IconElement MenuIcon(SoundyNative.Controls.SfSymbol symbol, bool danger = false) =>
            SoundyNative.Controls.SfIcon.CreateIconElement(symbol,
                new SolidColorBrush(danger ? Windows.UI.Color.FromArgb(255, 235, 90, 90) : Windows.UI.Color.FromArgb(255, 214, 214, 220)));

        /// <summary>
        /// Creates a 34-pixel round icon button for track rows. The corner radius of 17 is half the
        /// size. The label is set as the accessible name because the button shows no text.
        /// </summary>
        private static Microsoft.UI.Xaml.Controls.Button MakeIconButton(SoundyNative.Controls.SfSymbol symbol, string label)
        {
            var btn = new Button
            {
                Width = 34, Height = 34,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(17),
                VerticalAlignment = VerticalAlignment.Center,
                Content = new SoundyNative.Controls.SfIcon
                {
                    Symbol = symbol, Size = 15,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 155, 155, 162)),
                },
            };
            AutomationProperties.SetName(btn, label);
            return btn;
        }

        /// <summary>
        /// Connects the shared track context menu to a row. Its callback rebuilds the list at once,
        /// unlike the more button, which only marks the page dirty.
        /// </summary>
        private void AttachTrackContextMenu(Microsoft.UI.Xaml.FrameworkElement el, Track track)
        {
            SoundyNative.Services.TrackContextMenuService.Attach(el, track, null, () => RefreshLibraryContent());
        }

        /// <summary>
        /// Shows a menu that adds the track to a new playlist, named in a dialog and filled in with
        /// the track title, or to any existing playlist. The list is refreshed after either choice.
        /// </summary>
        private void ShowAddToPlaylistFlyout(Microsoft.UI.Xaml.FrameworkElement anchor, Track track)
        {
            var menu = new SoundyContextMenu();

            var createItem = new SoundyContextMenuItem { Text = "Новый плейлист…", Icon = MenuIcon(SoundyNative.Controls.SfSymbol.Plus) };
            createItem.Click += async (s, e) =>
            {
                var nameBox = new TextBox { PlaceholderText = "Название", Text = track.Title };
                var dlg = new ContentDialog
                {
                    Title = "новый плейлист", Content = nameBox,
                    PrimaryButtonText = "создать", CloseButtonText = "отмена",
                    DefaultButton = ContentDialogButton.Primary, XamlRoot = this.XamlRoot,
                };
                if (await dlg.ShowAsync() == ContentDialogResult.Primary)
                {
                    // The trimmed name, which can be empty or null, is passed as is, and the track
                    // is added to whatever playlist comes back.
                    var pl = ViewModel.CreatePlaylistPersisted(nameBox.Text?.Trim());
                    ViewModel.AddTrackToPlaylist(pl, track);
                    MainWindow.Instance?.UpdateUserPlaylists();
                    RefreshLibraryContent();
                }
            };
            menu.Items.Add(createItem);

            // The separator is added only when at least one existing playlist follows it in the
            // menu.
            if (ViewModel.MyPlaylists.Count > 0)
                menu.Items.Add(new SoundyContextMenuSeparator());

            foreach (var playlist in ViewModel.MyPlaylists)
            {
                var target = playlist;
                var item = new SoundyContextMenuItem { Text = target.Title };
                item.Click += (s, e) =>
                {
                    ViewModel.AddTrackToPlaylist(target, track);
                    RefreshLibraryContent();
                };
                menu.Items.Add(item);
            }

            menu.ShowAt(anchor);
        }

        /// <summary>
        /// Builds one track row as a button over a six-column grid: index, cover, title and artist,
        /// album, duration and actions. Click plays or toggles the track, and right-click opens the
        /// shared menu.
        /// </summary>
        private UIElement CreateTrackRow(Track track, int index)
        {
            var btn = new Button
            {
                Tag = "LibraryTrackRow",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10)
            };

            var grid = new Grid();
            // Column widths are 36, 54, star, 180, 60 and auto. The TrackListHeaders shown above
            // the rows are a separate element.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var idxTb = new TextBlock
            {
                Text = index.ToString(),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120)),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(idxTb, 0);

            var coverContainer = new Border
            {
                Width = 42,
                Height = 42,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var cover = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            // The decode size of 48 is a little larger than the 42-pixel box. The source badge
            // wraps the cover, and the format badge is added to that wrapper.
            SoundyNative.Services.CoverCacheService.SetCover(cover, track.CoverUrl, 48);
            var coverGrid = SoundyNative.Controls.SourceBadge.WrapCover(cover, track.Source, 18);
            SoundyNative.Controls.TrackFormatBadge.AddAi(coverGrid, track, true);
            coverContainer.Child = coverGrid;
            Grid.SetColumn(coverContainer, 1);

            var titleArtist = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
            var titleTb = new TextBlock { Text = track.Title, Foreground = new SolidColorBrush(Colors.White), FontSize = 13.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
            var artistTb = new TextBlock { Text = track.Artist, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 140)), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            // Turns on artist navigation for the artist text inside the row.
            SoundyNative.Controls.ArtistNavigation.SetIsEnabled(artistTb, true);
            titleArtist.Children.Add(titleTb);
            titleArtist.Children.Add(artistTb);
            Grid.SetColumn(titleArtist, 2);

            var albumTb = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(track.Album) ? "Soundy Single" : track.Album,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 110, 110, 110)),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(albumTb, 3);

            var durTb = new TextBlock
            {
                Text = track.DurationStr,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120)),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(durTb, 4);

            // Действия
            var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8, 0, 0, 0) };
            
            // The icon and label show the current IsDownloaded state. A click flips the flag,
            // preloads lyrics when it becomes true, updates the icon, shows a toast and marks the
            // page dirty. The row stays where it is until the next rebuild.
            var dlBtn = MakeIconButton(track.IsDownloaded ? SoundyNative.Controls.SfSymbol.ArrowDownCircleFill : SoundyNative.Controls.SfSymbol.ArrowDownCircle, track.IsDownloaded ? "Удалить загрузку" : "Скачать");
            dlBtn.Click += (s, e) => {
                track.IsDownloaded = !track.IsDownloaded;
                if (track.IsDownloaded)
                    _ = SoundyNative.Services.LyricsService.PreloadLyricsAsync(track);
                if (dlBtn.Content is SoundyNative.Controls.SfIcon dlIcon)
                    dlIcon.Symbol = track.IsDownloaded ? SoundyNative.Controls.SfSymbol.ArrowDownCircleFill : SoundyNative.Controls.SfSymbol.ArrowDownCircle;
                MainWindow.Instance?.ShowNotificationToast(track.IsDownloaded ? "Загрузка завершена" : "Загрузка удалена", $"{track.Artist} — {track.Title}");
                _libraryDirty = true;
            };

            // A track counts as liked if its own flag is set or a matching item is in LikedTracks.
            // The same test runs again after each toggle.
            var isLiked = track.IsLiked || ViewModel.LikedTracks.Any(item => item.Matches(track));
            var heartBtn = MakeIconButton(isLiked ? SoundyNative.Controls.SfSymbol.HeartFill : SoundyNative.Controls.SfSymbol.Heart, isLiked ? "Убрать из любимого" : "Добавить в любимое");
            if (isLiked && heartBtn.Content is SoundyNative.Controls.SfIcon heartIcon)
                heartIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 244, 92, 112));
            
            heartBtn.Click += (s, e) => {
                ViewModel.ToggleLike(track);
                var liked = track.IsLiked || ViewModel.LikedTracks.Any(item => item.Matches(track));
                if (heartBtn.Content is SoundyNative.Controls.SfIcon hi) { hi.Symbol = liked ? SoundyNative.Controls.SfSymbol.HeartFill : SoundyNative.Controls.SfSymbol.Heart; 
                // Liked hearts are pink and the rest grey. The colour is reset on each toggle, so
                // it always matches the new state.
                hi.Foreground = new SolidColorBrush(liked ? Windows.UI.Color.FromArgb(255, 244, 92, 112) : Windows.UI.Color.FromArgb(255, 155, 155, 162)); }
                _libraryDirty = true;
            };

            var moreBtn = MakeIconButton(SoundyNative.Controls.SfSymbol.Ellipsis, "Другие действия");
            // This menu's callback only marks the page dirty, so the list changes on the next load
            // or tab click, not while the menu is open.
            moreBtn.Click += (s, e) => SoundyNative.Services.TrackContextMenuService.CreateMenu(track, null, () => _libraryDirty = true, moreBtn.XamlRoot).ShowAt(moreBtn);

            actionsPanel.Children.Add(dlBtn);
            actionsPanel.Children.Add(heartBtn);
            actionsPanel.Children.Add(moreBtn);
            Grid.SetColumn(actionsPanel, 5);

            grid.Children.Add(idxTb);
            grid.Children.Add(coverContainer);
            grid.Children.Add(titleArtist);
            grid.Children.Add(albumTb);
            grid.Children.Add(durTb);
            grid.Children.Add(actionsPanel);

            btn.Content = grid;
            
            btn.Click += (s,e) => {
                ViewModel.PlayOrToggleTrack(track);
            };

            // The shared menu's callback rebuilds the whole list. The numbering and the row set
            // then match the collections after the menu action.
            AttachTrackContextMenu(btn, track);

            return btn;
        }

        // ===================== Import Playlist Modal =====================
        private void OpenImportModal_Click(object sender, RoutedEventArgs e)
        {
            // Resets the link, the status text and the preview each time the modal opens. It does
            // not clear the last analysis result.
            TxtImportUrl.Text = "";
            TxtImportStatus.Visibility = Visibility.Collapsed;
            ImportPreviewCard.Visibility = Visibility.Collapsed;
            ImportModalOverlay.Visibility = Visibility.Visible;
        }

        private void CloseImportModal_Click(object sender, RoutedEventArgs e)
        {
            ImportModalOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fetches the playlist behind the entered link and shows a preview when tracks are found,
        /// or a status message otherwise. The button is disabled and a spinner is shown while the
        /// request runs.
        /// </summary>
        private async void AnalyzePlaylist_Click(object sender, RoutedEventArgs e)
        {
            var url = TxtImportUrl.Text?.Trim();
            // Cleared before validation, so a failed or empty analysis cannot leave an older
            // result ready to confirm.
            _currentImportResult = null;

            if (string.IsNullOrWhiteSpace(url))
            {
                TxtImportStatus.Text = "Пожалуйста, введите корректную ссылку на плейлист.";
                TxtImportStatus.Visibility = Visibility.Visible;
                return;
            }

            TxtImportStatus.Visibility = Visibility.Collapsed;
            ImportPreviewCard.Visibility = Visibility.Collapsed;

            ImportProgressRing.Visibility = Visibility.Visible;
            ImportProgressRing.IsActive = true;
            BtnAnalyzePlaylist.IsEnabled = false;
            TxtAnalyzeBtnLabel.Text = "Поиск треков...";

            try
            {
                var result = await MusicApiService.ImportPlaylistAsync(url);
                if (result != null && result.Tracks.Count > 0)
                {
                    _currentImportResult = result;
                    TxtPreviewTitle.Text = result.Title;
                    // Chooses the wording by comparing found and listed counts. 50 of 50 found
                    // uses the "all playable" text, and 40 of 50 gives "found 40 of 50". A listed
                    // count of 0 with 5 found also uses the first text.
                    TxtPreviewCount.Text = result.Tracks.Count >= result.TrackCount
                        ? $"{result.Source} · {result.Tracks.Count} треков, все можно слушать"
                        : $"{result.Source} · нашли {result.Tracks.Count} из {result.TrackCount} треков";
                    ImportPreviewCard.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtImportStatus.Text = "Не удалось получить треки. проверьте, что плейлист открыт для всех.";
                    TxtImportStatus.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the request is shown in the modal instead of ending the
                // handler.
                TxtImportStatus.Text = $"ошибка импорта: {ex.Message}";
                TxtImportStatus.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs on every path, so the button is enabled again and its label restored after
                // success, empty results or an error.
                ImportProgressRing.IsActive = false;
                ImportProgressRing.Visibility = Visibility.Collapsed;
                BtnAnalyzePlaylist.IsEnabled = true;
                TxtAnalyzeBtnLabel.Text = "Найти треки";
            }
        }

        /// <summary>
        /// Turns the analysed import into a saved playlist, adds it to MyPlaylists, closes the
        /// modal and refreshes the page.
        /// </summary>
        private void ConfirmImport_Click(object sender, RoutedEventArgs e)
        {
            if (_currentImportResult == null) return;

            // The "N" format gives a 32-character hex Id with no hyphens. The cover falls back to
            // the first track's cover, then to an empty string. The count is the number of tracks
            // found, not the number listed by the source.
            var plName = new Models.Playlist
            {
                Id = Guid.NewGuid().ToString("N"),
                Title = _currentImportResult.Title,
                CoverUrl = string.IsNullOrWhiteSpace(_currentImportResult.CoverUrl)
                    ? _currentImportResult.Tracks.FirstOrDefault()?.CoverUrl ?? string.Empty
                    : _currentImportResult.CoverUrl,
                TrackCount = _currentImportResult.Tracks.Count,
                Tracks = _currentImportResult.Tracks
            };

            // Saved through PlaylistService and added to MyPlaylists as separate steps. The
            // refresh below rebuilds the cards only if saving raised PlaylistsChanged.
            PlaylistService.AddOrUpdate(plName);
            ViewModel.MyPlaylists.Add(plName);

            ImportModalOverlay.Visibility = Visibility.Collapsed;
            RefreshLibraryContent();
        }

        // ===================== Actions =====================
        private void ToggleViewMode_Click(object sender, RoutedEventArgs e)
        {
            // Flips between the list and grid containers. The active button is drawn white on
            // black and the other gets the inactive outline.
            _isGridView = !_isGridView;
            ListViewContainer.Visibility = _isGridView ? Visibility.Collapsed : Visibility.Visible;
            GridViewContainer.Visibility = _isGridView ? Visibility.Visible : Visibility.Collapsed;

            var white = new SolidColorBrush(Colors.White);
            var black = new SolidColorBrush(Colors.Black);
            var transparent = new SolidColorBrush(Colors.Transparent);
            var inactiveBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 102, 102, 102));
            var normalBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 255, 255, 255));

            if (_isGridView)
            {
                ViewGridBtn.Background = white; ViewGridBtn.Foreground = black; ViewGridBtn.BorderThickness = new Thickness(0);
                ViewListBtn.Background = transparent; ViewListBtn.Foreground = inactiveBrush; ViewListBtn.BorderBrush = normalBorder; ViewListBtn.BorderThickness = new Thickness(1);
            }
            else
            {
                ViewListBtn.Background = white; ViewListBtn.Foreground = black; ViewListBtn.BorderThickness = new Thickness(0);
                ViewGridBtn.Background = transparent; ViewGridBtn.Foreground = inactiveBrush; ViewGridBtn.BorderBrush = normalBorder; ViewGridBtn.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Opens the music folder, syncs local tracks, then refreshes the page. The refresh itself
        /// does not scan the folder.
        /// </summary>
        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            LocalMusicService.OpenMusicFolder();
            LocalMusicService.SyncTracks();
            RefreshLibraryContent();
        }

        /// <summary>
        /// Lets the user pick audio or ZIP files, imports them on a background thread, merges the
        /// results into the downloaded list and reports the count in a dialog. Exceptions from any
        /// step are discarded.
        /// </summary>
        private async void UploadTrack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new FileOpenPicker
                {
                    SuggestedStartLocation = PickerLocationId.MusicLibrary,
                    ViewMode = PickerViewMode.List
                };
                foreach (var filter in new[] { ".mp3", ".flac", ".wav", ".m4a", ".ogg", ".aac", ".wma", ".zip" })
                    picker.FileTypeFilter.Add(filter);
                // Desktop WinUI pickers need the owner window handle, and without it the picker
                // cannot be shown.
                InitializeWithWindow.Initialize(picker, App.WindowHandle);

                var files = await picker.PickMultipleFilesAsync();
                if (files == null || files.Count == 0) return;

                // Task.Run keeps the file copying off the UI thread. The handler resumes on the UI
                // thread before touching controls.
                int imported = await Task.Run(() => LocalMusicService.ImportFiles(files.Select(f => f.Path)));
                RefreshImportedTracks(imported);
                var summary = new ContentDialog
                {
                    Title = "загрузка треков",
                    Content = imported > 0
                        ? $"Добавлено треков: {imported}. Они появились в разделе «Загруженные». ZIP-архивы распакованы автоматически."
                        : "Не удалось добавить файлы (проверьте формат).",
                    CloseButtonText = "Ок",
                    XamlRoot = this.XamlRoot,
                };
                await summary.ShowAsync();
            }
            catch { }
        }

        /// <summary>
        /// Folder version of the upload. The user picks a folder, it is imported in the background,
        /// tracks are merged and a count dialog is shown. Errors appear as a toast with the
        /// exception message.
        /// </summary>
        private async void UploadFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.MusicLibrary };
            InitializeWithWindow.Initialize(picker, App.WindowHandle);
            var folder = await picker.PickSingleFolderAsync();
            if (folder == null) return;

            int imported = await Task.Run(() => LocalMusicService.ImportFolder(folder.Path));
            RefreshImportedTracks(imported);
            var summary = new ContentDialog
            {
                Title = "импорт папки",
                Content = imported > 0
                    ? $"Добавлено треков: {imported}. Они скопированы в папку Soundy → Music и появились в «Загруженных». ZIP-архивы внутри папки распакованы автоматически."
                    : "В выбранной папке не нашлось поддерживаемых аудиофайлов.",
                CloseButtonText = "Ок",
                XamlRoot = this.XamlRoot,
            };
            await summary.ShowAsync();
            }
            catch (Exception ex) { MainWindow.Instance?.ShowNotificationToast("Импорт папки", ex.Message); }
        }

        /// <summary>
        /// Rescans local files, adds tracks not yet present, then switches to the Downloaded tab
        /// when anything was imported. Otherwise it only refreshes the current view.
        /// </summary>
        private void RefreshImportedTracks(int imported)
        {
            foreach (var track in LocalMusicService.ScanLocalTracks())
            {
                if (!ViewModel.DownloadedTracks.Any(existing => existing.Matches(track)))
                    ViewModel.DownloadedTracks.Add(track);
            }
            // Passing TabDownloaded as the sender makes SubTab_Click style it as active and set
            // the tab from its Tag before rebuilding.
            if (imported > 0)
                SubTab_Click(TabDownloaded, new RoutedEventArgs());
            else
                RefreshLibraryContent();
        }

        // ----------------------------------------------------------------
        // Сведение вокала и баса в дорожку
        // ----------------------------------------------------------------
        private async void StemMix_Click(object sender, RoutedEventArgs e)
        {
            // Builds a dialog in code to pick a vocal file and a bass file, set a level for each,
            // name the output and render a WAV mix. The mixed file is then merged into the
            // downloaded tracks. Both paths are held in these locals and written by the pick
            // buttons' callbacks.
            string? vocalPath = null, bassPath = null;

            // Opens a single-file audio picker owned by the app window. It returns the chosen
            // path, or null if the user cancels.
            async Task<string?> PickStemAsync(string role)
            {
                var picker = new FileOpenPicker
                {
                    SuggestedStartLocation = PickerLocationId.MusicLibrary,
                    ViewMode = PickerViewMode.List,
                };
                foreach (var filter in new[] { ".wav", ".mp3", ".m4a", ".wma", ".flac", ".aac", ".ogg" })
                    picker.FileTypeFilter.Add(filter);
                InitializeWithWindow.Initialize(picker, App.WindowHandle);
                return (await picker.PickSingleFileAsync())?.Path;
            }

            // Creates a pick button that stores the chosen path through setPath and shows the file
            // name in fileLabel. A cancelled pick leaves both unchanged.
            Button MakePickButton(string text, Action<string> setPath, TextBlock fileLabel, string role)
            {
                var btn = new Button
                {
                    Content = text,
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 35, 35, 38)),
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 245, 247)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(45, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 7, 12, 7),
                };
                btn.Click += async (_, _) =>
                {
                    var path = await PickStemAsync(role);
                    if (string.IsNullOrWhiteSpace(path)) return;
                    setPath(path);
                    fileLabel.Text = System.IO.Path.GetFileName(path);
                    fileLabel.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 220, 220, 224));
                };
                return btn;
            }

            var vocalLevelText = new TextBlock
            {
                Text = "75%",
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 205, 205, 210)),
                Width = 42, TextAlignment = TextAlignment.Right,
            };
            var bassLevelText = new TextBlock
            {
                Text = "75%",
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 205, 205, 210)),
                Width = 42, TextAlignment = TextAlignment.Right,
            };

            var vocalFile = new TextBlock
            {
                Text = "Файл не выбран",
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 125, 125, 130)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 330, VerticalAlignment = VerticalAlignment.Center,
            };
            var bassFile = new TextBlock
            {
                Text = "Файл не выбран",
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 125, 125, 130)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 330, VerticalAlignment = VerticalAlignment.Center,
            };

            var vocalPick = MakePickButton("Выбрать вокал", p => vocalPath = p, vocalFile, "вокал");
            var bassPick = MakePickButton("Выбрать бас", p => bassPath = p, bassFile, "бас");

            // Both sliders run 0–100 in whole steps, starting at 75. They are divided by 100 when
            // the render starts, so 75 becomes a level of 0.75.
            var vocalLevel = new Slider { Minimum = 0, Maximum = 100, Value = 75, StepFrequency = 1, IsThumbToolTipEnabled = false, MinWidth = 280 };
            var bassLevel = new Slider { Minimum = 0, Maximum = 100, Value = 75, StepFrequency = 1, IsThumbToolTipEnabled = false, MinWidth = 280 };
            vocalLevel.ValueChanged += (_, args) => vocalLevelText.Text = $"{args.NewValue:0}%";
            bassLevel.ValueChanged += (_, args) => bassLevelText.Text = $"{args.NewValue:0}%";

            var outputName = new TextBox
            {
                Text = "Вокал + бас",
                PlaceholderText = "Название готового трека",
            };
            var status = new TextBlock
            {
                Text = "Сте́мы должны начинаться с одной и той же точки. итог сохранится в wav.",
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 145, 145, 150)),
                TextWrapping = TextWrapping.Wrap,
            };
            var progress = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Visibility = Visibility.Collapsed, Height = 4 };

            var vocalRow = new Grid { ColumnSpacing = 10 };
            vocalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            vocalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            vocalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(vocalPick, 0); vocalRow.Children.Add(vocalPick);
            Grid.SetColumn(vocalFile, 1); vocalRow.Children.Add(vocalFile);
            Grid.SetColumn(vocalLevelText, 2); vocalRow.Children.Add(vocalLevelText);

            var bassRow = new Grid { ColumnSpacing = 10 };
            bassRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bassRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bassRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(bassPick, 0); bassRow.Children.Add(bassPick);
            Grid.SetColumn(bassFile, 1); bassRow.Children.Add(bassFile);
            Grid.SetColumn(bassLevelText, 2); bassRow.Children.Add(bassLevelText);

            var panel = new StackPanel
            {
                Spacing = 12,
                MinWidth = 520, MaxWidth = 640,
            };
            panel.Children.Add(new TextBlock { Text = "Вокал", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 240, 242)), FontWeight = Microsoft.UI.Text.FontWeights.Medium });
            panel.Children.Add(vocalRow);
            panel.Children.Add(vocalLevel);
            panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Windows.UI.Color.FromArgb(28, 255, 255, 255)), Margin = new Thickness(0, 3, 0, 3) });
            panel.Children.Add(new TextBlock { Text = "Бас", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 240, 242)), FontWeight = Microsoft.UI.Text.FontWeights.Medium });
            panel.Children.Add(bassRow);
            panel.Children.Add(bassLevel);
            panel.Children.Add(new TextBlock { Text = "Уровни будут автоматически сбалансированы, чтобы избежать перегруза.", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 130, 130, 136)), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(outputName);
            panel.Children.Add(progress);
            panel.Children.Add(status);

            var dialog = new ContentDialog
            {
                Title = "свести вокал и бас",
                Content = panel,
                PrimaryButtonText = "свести в wav",
                CloseButtonText = "отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot,
            };

            bool rendered = false;
            // Primary-button handler. It checks that both files are chosen, locks the inputs,
            // renders with progress, then merges the result into the library. A second primary
            // click after success closes the dialog.
            dialog.PrimaryButtonClick += async (_, args) =>
            {
                // Cancel must be set before the first await. The dialog reads it when the handler
                // returns at that await, and this keeps it open while rendering.
                args.Cancel = true;
                // After a successful render the primary button reads as done, so the next click
                // simply closes the dialog.
                if (rendered)
                {
                    dialog.Hide();
                    return;
                }
                if (string.IsNullOrWhiteSpace(vocalPath) || string.IsNullOrWhiteSpace(bassPath))
                {
                    status.Text = "Сначала выбери оба файла — вокал и бас.";
                    return;
                }
                dialog.IsPrimaryButtonEnabled = false;
                dialog.IsSecondaryButtonEnabled = false;
                vocalPick.IsEnabled = bassPick.IsEnabled = false;
                vocalLevel.IsEnabled = bassLevel.IsEnabled = outputName.IsEnabled = false;
                progress.Visibility = Visibility.Visible;
                status.Text = "Сведение идёт в реальном времени. можно подождать здесь…";

                // Progress<double> runs its callback on the context where it was created, here the
                // UI thread. Reported fractions become percent, so 0.42 gives 42.
                var progressReader = new Progress<double>(value => progress.Value = value * 100d);

                try
                {
                    var savedPath = await StemMixService.RenderToMusicFolderAsync(
                        vocalPath!,
                        bassPath!,
                        vocalLevel.Value / 100.0,
                        bassLevel.Value / 100.0,
                        outputName.Text,
                        progressReader);

                    // Syncs and rescans so the new WAV joins DownloadedTracks through the same
                    // match check as other local files, then rebuilds the page.
                    LocalMusicService.SyncTracks();
                    foreach (var track in LocalMusicService.ScanLocalTracks())
                    {
                        if (!ViewModel.DownloadedTracks.Any(existing => existing.Matches(track)))
                            ViewModel.DownloadedTracks.Add(track);
                    }
                    RefreshLibraryContent();

                    status.Text = $"готово — микс сохранён в медиатеку:\n{System.IO.Path.GetFileName(savedPath)}";
                    dialog.PrimaryButtonText = "готово";
                    dialog.IsPrimaryButtonEnabled = true;
                    dialog.IsSecondaryButtonEnabled = true;
                    rendered = true;
                }
                catch (Exception ex)
                {
                    // On failure every control is enabled again and the progress bar hidden, so
                    // the user can change inputs and try again.
                    status.Text = $"не удалось свести дорожки: {ex.Message}";
                    dialog.IsPrimaryButtonEnabled = true;
                    dialog.IsSecondaryButtonEnabled = true;
                    vocalPick.IsEnabled = bassPick.IsEnabled = true;
                    vocalLevel.IsEnabled = bassLevel.IsEnabled = outputName.IsEnabled = true;
                    progress.Visibility = Visibility.Collapsed;
                }
            };

            await dialog.ShowAsync();
        }

        /// <summary>
        /// Prompts for a playlist name and creates a saved playlist with the trimmed text. The
        /// default name numbers it after the existing ones: with 3 playlists it offers "#4".
        /// </summary>
        private async void CreatePlaylist_Click(object sender, RoutedEventArgs e)
        {
            var nameBox = new TextBox
            {
                PlaceholderText = "Название плейлиста",
                Text = $"Мой плейлист #{ViewModel.MyPlaylists.Count + 1}",
            };
            var dialog = new ContentDialog
            {
                Title = "новый плейлист",
                Content = nameBox,
                PrimaryButtonText = "создать",
                CloseButtonText = "отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot,
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                ViewModel.CreatePlaylistPersisted(nameBox.Text?.Trim());
                MainWindow.Instance?.UpdateUserPlaylists();
                RefreshLibraryContent();
            }
        }
    }
}
