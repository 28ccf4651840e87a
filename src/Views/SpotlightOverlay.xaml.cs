/*
 * Provides a keyboard-driven search overlay. Typing is debounced, then tracks, playlists, artists
 * and users are fetched in parallel, deduplicated, ranked and cached. The caches are rendered as
 * sectioned rows in an animated dropdown. Two stopwatch-driven timers animate the overlay window
 * (opacity, vertical offset) and the dropdown (height, opacity, corner radius, clip). Each search
 * carries a request id, and its results are dropped once a newer keystroke, filter change or clear
 * has bumped the counter. One selected index is shared by the item list, row buttons, arrow keys,
 * hover and quick actions, and running an item hides the overlay first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using SoundyNative.Services;
using SoundyNative.ViewModels;

namespace SoundyNative.Views
{
    public sealed partial class SpotlightOverlay : UserControl
    {
        /// <summary>
        /// Flipped at the very start of Show and Hide, before any animation runs, so IsOpen reports
        /// the requested state even while the fade is still in progress.
        /// </summary>
        private bool _isOpen = false;
        /// <summary>
        /// Holds a tag chosen from the source menu; "All", or any tag without a mapping in
        /// PerformSearchAsync, searches every source.
        /// </summary>
        private string _currentFilter = "All";
        /// <summary>
        /// A fresh timer is created on every keystroke; stopping the previous one is what cancels
        /// its pending search, so only the last 200 ms pause fires a request.
        /// </summary>
        private DispatcherTimer? _debounceTimer;

        // Elapsed-Driven Animation State & Timers
        private DispatcherTimer? _windowAnimTimer;
        /// <summary>
        /// Both animations are paced by real elapsed time from the stopwatches, not by counting
        /// ticks, so a late or skipped 16 ms tick just jumps further along the easing curve instead
        /// of stretching the duration.
        /// </summary>
        private DispatcherTimer? _dropdownAnimTimer;
        private readonly Stopwatch _windowStopwatch = new Stopwatch();
        private readonly Stopwatch _dropdownStopwatch = new Stopwatch();
        /// <summary>
        /// The window fade and slide always last this long, however far the values still have to
        /// travel when a new run starts.
        /// </summary>
        private const double WINDOW_ANIM_DURATION_MS = 140;
        /// <summary>
        /// Start values are captured from the live properties at the beginning of each run, so an
        /// interrupted animation continues smoothly from wherever it stopped.
        /// </summary>
        private double _winStartOpacity;
        private double _winTargetOpacity;
        private double _winStartY;
        private double _winTargetY;
        /// <summary>
        /// Overwritten by every new run, and only the run that reaches progress 1 invokes it; a
        /// Show during Hide's fade therefore drops the pending collapse and the Closed event.
        /// </summary>
        private Action? _winCompleteCallback;

        /// <summary>
        /// Same start/target pattern as the window fields, captured from DropdownContainer and
        /// SpotlightCard when AnimateDropdown begins.
        /// </summary>
        private double _dropdownStartHeight;
        private double _dropdownTargetHeight;
        private double _dropdownStartOpacity;
        private double _dropdownTargetOpacity;
        private double _dropdownStartRadius;
        private double _dropdownTargetRadius;
        /// <summary>
        /// Only ever incremented; each search snapshots it, and a snapshot that no longer matches
        /// marks that search as stale so its results are discarded.
        /// </summary>
        private long _searchRequestId;
        /// <summary>
        /// Set while a playlist is being opened or imported, so repeated clicks or Enter presses do
        /// not start a second import.
        /// </summary>
        private bool _openingPlaylist;


        /// <summary>
        /// Default length of every dropdown height, opacity and radius transition; callers can pass
        /// another duration.
        /// </summary>
        private const double DROPDOWN_ANIM_DURATION_MS = 240;

        // Search results data
        private readonly List<SpotlightItem> _spotlightItems = new List<SpotlightItem>();
        /// <summary>
        /// Kept parallel to _spotlightItems: both are appended together in RenderResults, so index
        /// i names the same result in each list. Category headers live only in ResultsContainer and
        /// are in neither list.
        /// </summary>
        private readonly List<Button> _resultButtons = new List<Button>();
        /// <summary>
        /// -1 means no selection; RenderResults sets it to 0 whenever it shows at least one item.
        /// </summary>
        private int _selectedIndex = -1;

        /// <summary>
        /// The caches hold the last accepted search. RenderResults reads only these lists, and
        /// OpenSearchAlbum rebuilds an album's track list from _cachedTracks.
        /// </summary>
        private List<SoundyNative.Models.Track> _cachedTracks = new List<SoundyNative.Models.Track>();
        private List<SoundyNative.Models.PublicUser> _cachedUsers = new List<SoundyNative.Models.PublicUser>();
        private List<SoundyNative.Models.Artist> _cachedArtists = new List<SoundyNative.Models.Artist>();
        private List<SoundyNative.Models.Album> _cachedAlbums = new List<SoundyNative.Models.Album>();
        private List<SoundyNative.Models.Playlist> _cachedPlaylists = new List<SoundyNative.Models.Playlist>();
       
        /// <summary>
        /// Opened fires only after the show animation completes and focus is in the search box;
        /// Closed fires only after the hide animation collapses the control.
        /// </summary>
        public event EventHandler? Opened;
        public event EventHandler? Closed;

        public bool IsOpen => _isOpen;

        /// <summary>
        /// Builds the XAML tree, adds a placeholder skeleton to the loading panel once, and keeps
        /// the card width tied to the control's size.
        /// </summary>
        public SpotlightOverlay()
        {
            InitializeComponent();
            
            // Five skeleton track rows are inserted once here and then only shown or hidden with
            // LoadingPanel, never rebuilt.
            LoadingPanel.Children.Add(SoundyNative.Controls.Skeleton.TrackRows(5, 40, 4));

            SizeChanged += (_, e) =>
            {
                // Leaves 16 px per side and caps the card at 680: a 500 px wide control gives
                // min(680, 468) = 468, and anything under 32 px wide gives 0.
                SpotlightWindow.Width = Math.Max(0, Math.Min(680, e.NewSize.Width - 32));
                UpdateDropdownClip();
            };
        }

        /// <summary>
        /// Resizes the clip rectangle to the card width and the dropdown's current height, so rows
        /// outside the animated height stay hidden.
        /// </summary>
        private void UpdateDropdownClip()
        {
            // ActualWidth is 0 before the first layout pass, so the width set in the SizeChanged
            // handler is used instead.
            double width = SpotlightWindow.ActualWidth > 0 ? SpotlightWindow.ActualWidth : SpotlightWindow.Width;
            DropdownClipGeometry.Rect = new Windows.Foundation.Rect(0, 0, Math.Max(0, width), Math.Max(0, DropdownContainer.Height));
        }

        /// <summary>
        /// Opens the overlay, optionally pre-filling the search box; calling it while already open
        /// only updates the text and refocuses.
        /// </summary>
        public void Show(string query = "")
        {
            // With no new query the existing text is selected, so the next keystroke replaces it.
            if (_isOpen)
            {
                // Already open: just set the requested text and refocus.
                if (!string.IsNullOrEmpty(query))
                {
                    SearchBox.Text = query;
                    // Putting the caret after the text lets typing extend the query instead of
                    // overwriting it.
                    SearchBox.SelectionStart = query.Length;
                }
                else
                {
                    SearchBox.SelectAll();
                }
                SearchBox.Focus(FocusState.Programmatic);
                return;
            }
            // Set before the animation, so a Hide issued mid-fade sees the overlay as open and
            // reverses the fade.
            _isOpen = true;
            
            if (!string.IsNullOrEmpty(query))
            {
                SearchBox.Text = query;
                SearchBox.SelectionStart = query.Length;
            }

            // The control must be visible before the fade starts; opacity animates from its
            // current value, which is 0 after a completed Hide.
            Visibility = Visibility.Visible;

            // Run window fade and translation animation
            StartWindowAnimation(1.0, 0.0, () =>
            {
                // Focus and selection wait until the animation ends, when the search box is fully
                // visible and at its final position.
                SearchBox.Focus(FocusState.Programmatic);
                if (string.IsNullOrEmpty(query))
                {
                    SearchBox.SelectAll();
                }
                Opened?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Fades out and slides up 10 px; the control is collapsed only once the fade finishes, so
        /// the fade stays visible.
        /// </summary>
        public void Hide()
        {
            if (!_isOpen) return;
            // Cleared immediately so Toggle and ExecuteItem see the overlay as closed while the
            // fade-out is still running.
            _isOpen = false;

            StartWindowAnimation(0.0, -10.0, () =>
            {
                // If Show interrupts this fade, StartWindowAnimation replaces this callback, so
                // the overlay is never collapsed underneath a reopening.
                if (Visibility != Visibility.Collapsed) Visibility = Visibility.Collapsed;
                Closed?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Chooses the action from the logical open flag, not from visibility, which lags behind
        /// during the hide fade.
        /// </summary>
        public void Toggle()
        {
            if (_isOpen) Hide();
            else Show();
        }

        /// <summary>
        /// Moves Opacity and SpotlightTrans.Y from their current values to the targets over
        /// WINDOW_ANIM_DURATION_MS, then calls onComplete once.
        /// </summary>
        private void StartWindowAnimation(double targetOpacity, double targetY, Action? onComplete = null)
        {
            // Stopping the previous timer first prevents two timers writing Opacity at once; the
            // interrupted run's callback is discarded with it.
            _windowAnimTimer?.Stop();
            _winStartOpacity = Opacity;
            _winTargetOpacity = targetOpacity;
            _winStartY = SpotlightTrans.Y;
            _winTargetY = targetY;
            _winCompleteCallback = onComplete;

            _windowStopwatch.Restart();

            // Each run gets a new timer with a new Tick handler, so a handler from an earlier run
            // is never attached to this one.
            _windowAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _windowAnimTimer.Tick += (s, e) =>
            {
                double elapsed = _windowStopwatch.Elapsed.TotalMilliseconds;
                double progress = Math.Clamp(elapsed / WINDOW_ANIM_DURATION_MS, 0.0, 1.0);

                // Ease-Out-Quart
                double t = 1.0 - Math.Pow(1.0 - progress, 4.0);

                // Ease-out-quart front-loads the motion: at 70 of 140 ms, progress 0.5 gives t = 1
                // - 0.5^4 = 0.9375, so a fade from 0 to 1 is already at 0.9375 opacity.
                Opacity = _winStartOpacity + (_winTargetOpacity - _winStartOpacity) * t;
                SpotlightTrans.Y = _winStartY + (_winTargetY - _winStartY) * t;

                // The final tick writes the exact targets, which removes any floating-point
                // residue, before running the completion callback.
                if (progress >= 1.0)
                {
                    _windowAnimTimer.Stop();
                    _windowStopwatch.Stop();
                    Opacity = _winTargetOpacity;
                    SpotlightTrans.Y = _winTargetY;
                    _winCompleteCallback?.Invoke();
                }
            };
            _windowAnimTimer.Start();
        }

        /// <summary>
        /// Animates dropdown height, opacity and the card's corner radius together, and keeps the
        /// clip in step on every tick; a target height near zero also hides all content panels at
        /// the end.
        /// </summary>
        private void AnimateDropdown(double targetHeight, double targetOpacity, double targetRadius, double durationMs = DROPDOWN_ANIM_DURATION_MS)
        {
            _dropdownAnimTimer?.Stop();

            // An unset Height reads as NaN, which would make every interpolated value NaN, so the
            // first run starts from 0.
            _dropdownStartHeight = double.IsNaN(DropdownContainer.Height) ? 0 : DropdownContainer.Height;
            _dropdownTargetHeight = targetHeight;
            _dropdownStartOpacity = DropdownContainer.Opacity;
            _dropdownTargetOpacity = targetOpacity;
            // Only TopLeft is read because every write here sets all four corners to the same
            // value.
            _dropdownStartRadius = SpotlightCard.CornerRadius.TopLeft;
            _dropdownTargetRadius = targetRadius;

            _dropdownStopwatch.Restart();

            _dropdownAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _dropdownAnimTimer.Tick += (s, e) =>
            {
                double elapsed = _dropdownStopwatch.Elapsed.TotalMilliseconds;
                double progress = Math.Clamp(elapsed / durationMs, 0.0, 1.0);

                // Ease-Out-Quart
                double t = 1.0 - Math.Pow(1.0 - progress, 4.0);

                // All three values share the same eased t, so height, opacity and radius arrive
                // together.
                double currentHeight = _dropdownStartHeight + (_dropdownTargetHeight - _dropdownStartHeight) * t;
                double currentOpacity = _dropdownStartOpacity + (_dropdownTargetOpacity - _dropdownStartOpacity) * t;
                double currentRadius = _dropdownStartRadius + (_dropdownTargetRadius - _dropdownStartRadius) * t;

                DropdownContainer.Height = Math.Max(0, currentHeight);
                DropdownContainer.Opacity = Math.Clamp(currentOpacity, 0.0, 1.0);
                SpotlightCard.CornerRadius = new CornerRadius(currentRadius);

                double width = SpotlightWindow.ActualWidth > 0 ? SpotlightWindow.ActualWidth : SpotlightWindow.Width;
                // The clip follows the interpolated height on each tick, so rows below the growing
                // or shrinking edge are never drawn.
                DropdownClipGeometry.Rect = new Windows.Foundation.Rect(0, 0, Math.Max(0, width), Math.Max(0, currentHeight));

                if (progress >= 1.0)
                {
                    _dropdownAnimTimer.Stop();
                    _dropdownStopwatch.Stop();
                    DropdownContainer.Height = _dropdownTargetHeight;
                    DropdownContainer.Opacity = _dropdownTargetOpacity;
                    SpotlightCard.CornerRadius = new CornerRadius(_dropdownTargetRadius);
                    // Recomputes the clip from the final height that was just written.
                    UpdateDropdownClip();

                    // Once the dropdown has shrunk to nothing, the panels are collapsed so they
                    // don't reappear with stale content the next time the dropdown grows.
                    if (_dropdownTargetHeight <= 0.1)
                    {
                        LoadingPanel.Visibility = Visibility.Collapsed;
                        EmptyPanel.Visibility = Visibility.Collapsed;
                        ResultsScrollViewer.Visibility = Visibility.Collapsed;
                        QuickActionsPanel.Visibility = Visibility.Collapsed;
                    }
                }
            };
            _dropdownAnimTimer.Start();
        }

        // === EVENT HANDLERS ===

        private void ScrimBackdrop_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // Tapping outside the card closes the overlay; marking the event handled keeps the tap
            // from reaching elements behind it.
            Hide();
            e.Handled = true;
        }

        /// <summary>
        /// Resets the debounce, claims a new request id and either collapses the dropdown for an
        /// empty query or shows a compact loading state and schedules the search.
        /// </summary>
        private void SearchBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            _debounceTimer?.Stop();
            // Bumping the id here invalidates every search already in flight, even one whose
            // debounce has already fired.
            var requestId = ++_searchRequestId;

            var q = SearchBox.Text.Trim();
            // Whitespace-only input is treated as empty: every cache is cleared, so a later render
            // cannot show old results.
            if (string.IsNullOrWhiteSpace(q))
            {
                _spotlightItems.Clear();
                _resultButtons.Clear();
                _cachedTracks.Clear();
                _cachedUsers.Clear();
                _cachedArtists.Clear();
                _cachedAlbums.Clear();
                _cachedPlaylists.Clear();
                _selectedIndex = -1;
                // Height 0 with radius 28 returns the card to its collapsed search-bar shape.
                AnimateDropdown(0, 0, 28, DROPDOWN_ANIM_DURATION_MS);
                return;
            }

            // Show the loading state in a compact dropdown.
            LoadingPanel.Visibility = Visibility.Visible;
            EmptyPanel.Visibility = Visibility.Collapsed;
            ResultsScrollViewer.Visibility = Visibility.Collapsed;
            // 76 px is enough for the compact loading view; RenderResults later animates to the
            // height of the real content.
            AnimateDropdown(76, 1.0, 22, DROPDOWN_ANIM_DURATION_MS);

            // 200ms debounce to prevent overwhelming the API
            _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            // Only fires after 200 ms without further typing, because each keystroke stops the
            // previous timer.
            _debounceTimer.Tick += async (s, ev) =>
            {
                _debounceTimer.Stop();
                try
                {
                   await PerformSearchAsync(q, requestId);
                }
                catch
                {
                    // Failures from a search that has since been superseded are ignored, so they
                    // cannot overwrite the newer search's view.
                    if (requestId != _searchRequestId)
                        return;

                    // With empty caches, RenderResults shows the empty state instead of leaving
                    // the loading skeleton up.
                    _cachedTracks.Clear();
                    _cachedUsers.Clear();
                    _cachedArtists.Clear();
                    _cachedAlbums.Clear();
                    _cachedPlaylists.Clear();
                    try
                    {
                        RenderResults();
                    }
                    catch
                    {
                        // If rendering fails too, at least the skeleton is hidden.
                        LoadingPanel.Visibility = Visibility.Collapsed;
                    }
                }
            };
            _debounceTimer.Start();
        }

        /// <summary>
        /// Empties the box and the result lists and collapses the dropdown; the id bump makes any
        /// in-flight search discard its results.
        /// </summary>
        private void ClearSearch()
        {
            SearchBox.Text = "";
            _searchRequestId++;
            _spotlightItems.Clear();
            _resultButtons.Clear();
            _selectedIndex = -1;
            AnimateDropdown(0, 0, 28, DROPDOWN_ANIM_DURATION_MS);
            SearchBox.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Runs one search for the query, drops the outcome if it has gone stale, then
        /// deduplicates, ranks and caches every category and renders them.
        /// </summary>
        private async Task PerformSearchAsync(string query, long requestId)
        {
            // Maps the filter tag to a short source key for the track search; anything unmapped,
            // including "All", becomes "all".
            var sourceKey = _currentFilter switch
            {
                "Spotify" => "sp",
                "YouTubeMusic" => "ytm",
                "YouTube" => "yt",
                "SoundCloud" => "sc",
                "YandexMusic" => "ym",
                "InternetArchive" => "ia",
                "VK" => "vk",
                _ => "all"
            };

            List<SoundyNative.Models.Track> tracksResult = new();
            List<SoundyNative.Models.Playlist> plsResult = new();
            List<SoundyNative.Models.Artist> artistsResult = new();

            try
            {
                // All four requests start before any is awaited, so they run concurrently; only
                // the track search is narrowed by the source filter.
                var tracksTask = MusicApiService.SearchAsync(query, sourceKey);
                var plsTask = MusicApiService.SearchPlaylistsAsync(query);
                var artistsTask = MusicApiService.SearchArtistsAsync(query);
                var usersTask = MusicApiService.SearchUsersAsync(query);

                // Waits at most 9 s. On timeout the method continues, and each request that has
                // not completed successfully contributes an empty list.
                await Task.WhenAny(Task.WhenAll(tracksTask, plsTask, artistsTask, usersTask), Task.Delay(9000));

                // Stale if a newer request was issued or the box text changed while waiting; the
                // comparison is ordinal and whitespace-trimmed.
                if (requestId != _searchRequestId || !string.Equals(SearchBox.Text.Trim(), query.Trim(), StringComparison.Ordinal))
                    return;

                // Each category is taken only if its own task succeeded with a non-null list, so
                // one failing service doesn't blank the others.
                if (tracksTask.IsCompletedSuccessfully && tracksTask.Result != null) tracksResult = tracksTask.Result;
                if (plsTask.IsCompletedSuccessfully && plsTask.Result != null) plsResult = plsTask.Result;
                if (artistsTask.IsCompletedSuccessfully && artistsTask.Result != null) artistsResult = artistsTask.Result;
                // Users go straight into the cache here, while the other categories are processed
                // further below.
                _cachedUsers = usersTask.IsCompletedSuccessfully && usersTask.Result != null ? usersTask.Result : new List<SoundyNative.Models.PublicUser>();
            }
            catch
            {
                // An exception thrown while starting or reading the tasks still leads to
                // rendering, with whatever results were gathered before it, unless the request is
                // stale.
                if (requestId != _searchRequestId) return;
            }

            // Checked again because the exception path above can fall through to this point.
            if (requestId != _searchRequestId || !string.Equals(SearchBox.Text.Trim(), query.Trim(), StringComparison.Ordinal))
                return;

            // Duplicates are folded by lowercase trimmed title, lowercase trimmed artist and
            // normalized source, and the first occurrence is kept. The same song from two
            // different sources therefore stays as two rows.
            var unifiedTracks = tracksResult
                .Where(t => t != null)
                .GroupBy(t => (
                    (t.Title ?? "").Trim().ToLowerInvariant(),
                    (t.Artist ?? "").Trim().ToLowerInvariant(),
                    SoundyNative.Models.MusicSource.Normalize(t.Source)))
                .Select(g => g.First())
                .ToList();

            // Ranking buckets, where lower sorts first: exact title 0, exact artist 1, title
            // prefix 2, artist prefix 3, title contains 4, artist contains 5, else 6. For query
            // "love", "Love" ranks 0 and "Lovely" ranks 2. Ties are ordered by title using a
            // case-insensitive ru-RU culture comparer.
            var qTrim = (query ?? "").Trim().ToLowerInvariant();
            _cachedTracks = unifiedTracks
                .OrderBy(t =>
                {
                    var title = (t.Title ?? "").Trim().ToLowerInvariant();
                    var author = (t.Artist ?? "").Trim().ToLowerInvariant();
                    if (title == qTrim) return 0;
                    if (author == qTrim) return 1;
                    if (title.StartsWith(qTrim)) return 2;
                    if (author.StartsWith(qTrim)) return 3;
                    if (title.Contains(qTrim)) return 4;
                    if (author.Contains(qTrim)) return 5;
                    return 6;
                })
                .ThenBy(t => t.Title, StringComparer.Create(new System.Globalization.CultureInfo("ru-RU"), true))
                .ToList();

            // Artists are deduplicated by trimmed name, ignoring case, keeping the first returned.
            _cachedArtists = artistsResult
                .Where(a => a != null)
                .GroupBy(a => (a.Name ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // Albums are derived from the raw track results rather than fetched: a track counts if
            // its album or artist contains the query. Tracks are grouped by lowercase album and
            // artist, and the Id becomes "search:" + album + "|" + artist, e.g. "search:abbey
            // road|the beatles".
            _cachedAlbums = tracksResult
                .Where(t => !string.IsNullOrWhiteSpace(t.Album) && ((t.Album ?? string.Empty).Contains(qTrim, StringComparison.OrdinalIgnoreCase) || (t.Artist ?? string.Empty).Contains(qTrim, StringComparison.OrdinalIgnoreCase)))
                .GroupBy(t => ((t.Album ?? string.Empty).Trim().ToLowerInvariant(), (t.Artist ?? string.Empty).Trim().ToLowerInvariant()))
                .Select(g => new SoundyNative.Models.Album
                {
                    Id = "search:" + g.Key.Item1 + "|" + g.Key.Item2,
                    Title = (g.First().Album ?? string.Empty).Trim(),
                    Artist = (g.First().Artist ?? string.Empty).Trim(),
                    CoverUrl = g.Select(t => t.CoverUrl).FirstOrDefault(url => !string.IsNullOrWhiteSpace(url)) ?? "",
                    TrackCount = tracksResult.Count(t => string.Equals(t.Album, g.First().Album, StringComparison.OrdinalIgnoreCase) && string.Equals(t.Artist, g.First().Artist, StringComparison.OrdinalIgnoreCase))
                })
                .ToList();

            // Remote results are merged with the user's own playlists and folded by ExternalUrl,
            // or Id when no URL is set, ignoring case. The remote copy wins because it comes
            // first. Only title or author matches are kept, ranked exact title 0, prefix 1,
            // contains 2.
            _cachedPlaylists = plsResult
                .Concat(MainViewModel.Instance.MyPlaylists)
                .GroupBy(p => string.IsNullOrWhiteSpace(p.ExternalUrl) ? p.Id : p.ExternalUrl, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Where(p => (p.Title ?? string.Empty).Contains(qTrim, StringComparison.OrdinalIgnoreCase) || (p.Author ?? string.Empty).Contains(qTrim, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p =>
                {
                    var title = (p.Title ?? "").Trim().ToLowerInvariant();
                    if (title == qTrim) return 0;
                    if (title.StartsWith(qTrim)) return 1;
                    if (title.Contains(qTrim)) return 2;
                    return 3;
                })
                .ThenBy(p => p.Title, StringComparer.Create(new System.Globalization.CultureInfo("ru-RU"), true))
                .ToList();

            // Reached only for the current request, so the caches rendered here all belong to one
            // query.
            RenderResults();
        }

        // === DATA → UI RENDERING ===

        private void SourceFilter_Click(object sender, RoutedEventArgs e)
        {
            // Applies the chosen source: stores the tag, updates the label and badge, and re-runs
            // the current query immediately without waiting for the debounce.
            if (sender is SoundyNative.Controls.SoundyContextMenuItem item && item.Tag is string filterTag)
            {
                _currentFilter = filterTag;
                TxtCurrentSource.Text = item.Text;

                // Empty for "All" or unknown tags, which hides the service badge and shows the
                // generic source icon instead.
                string serviceInitial = filterTag switch
                {
                    "Spotify" => "sp",
                    "YouTubeMusic" => "ytm",
                    "YouTube" => "yt",
                    "SoundCloud" => "sc",
                    "YandexMusic" => "ym",
                    "InternetArchive" => "ia",
                    "VK" => "vk",
                    _ => ""
                };

                CurrentServiceBadge.Source = serviceInitial;
                CurrentServiceBadge.Visibility = string.IsNullOrEmpty(serviceInitial) ? Visibility.Collapsed : Visibility.Visible;
                SourceGenericIcon.Visibility = string.IsNullOrEmpty(serviceInitial) ? Visibility.Visible : Visibility.Collapsed;

                // A pending debounced search is cancelled so it cannot fire later with the old
                // filter.
                _debounceTimer?.Stop();
                var currentQuery = SearchBox.Text.Trim();
                if (!string.IsNullOrWhiteSpace(currentQuery))
                {
                    LoadingPanel.Visibility = Visibility.Visible;
                    var requestId = ++_searchRequestId;
                    // Started without awaiting; the new request id makes any earlier search
                    // discard its results.
                    _ = PerformSearchAsync(currentQuery, requestId);
                }
            }
        }

        /// <summary>
        /// Builds a fresh menu on every click with six source entries; each entry passes itself as
        /// sender to SourceFilter_Click, which reads its Tag and Text.
        /// </summary>
        private void SourceFilterMenu_Click(object sender, RoutedEventArgs e)
        {
            var menu = new SoundyNative.Controls.SoundyContextMenu { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft };

            foreach (var (label, tag) in new[] {
                ("Везде", "All"),
                ("Spotify", "Spotify"),
                ("YouTube Music", "YouTubeMusic"),
                ("SoundCloud", "SoundCloud"),
                ("Яндекс Музыка", "YandexMusic"),
                ("Internet Archive · FLAC", "InternetArchive")
            })
            {
                var item = new SoundyNative.Controls.SoundyContextMenuItem { Text = label, Tag = tag, Icon = SoundyNative.Controls.SourceBadge.CreateMenuIcon(tag) };
                item.Click += (itemSender, _) => SourceFilter_Click(itemSender, new RoutedEventArgs());
                menu.Items.Add(item);
            }
            menu.ShowAt(BtnSourceFilter);
        }

        /// <summary>
        /// Rebuilds the result list from the caches in a fixed order: users, tracks, artists,
        /// albums, playlists. It then selects the first item and animates the dropdown to fit.
        /// </summary>
        private void RenderResults()
        {
            _spotlightItems.Clear();
            _resultButtons.Clear();
            ResultsContainer.Children.Clear();

            // Counts only sections that have a header; it feeds the height estimate below.
            int sectionCount = 0;

            // 0. USERS
            if (_cachedUsers.Count > 0)
            {
                sectionCount++;
                AddCategoryHeader("ЛЮДИ");
                // At most six users are shown; the other sections show every cached entry.
                foreach (var u in _cachedUsers.Take(6))
                {
                    var item = new SpotlightItem
                    {
                        Type = SpotlightResultType.User, Title = u.DisplayName, Subtitle = "@" + u.Username, Detail = "Профиль",
                        User = u
                    };
                    _spotlightItems.Add(item);
                    // The row's index is the item's position in _spotlightItems, taken right after
                    // adding it, so it also matches the button's index in _resultButtons.
                    var btn = CreateUserRow(u, _spotlightItems.Count - 1);
                    _resultButtons.Add(btn);
                    ResultsContainer.Children.Add(btn);
                }
            }

            // 1. TRACKS
            if (_cachedTracks.Count > 0)
            {
                sectionCount++;
                AddCategoryHeader("ТРЕКИ");
                foreach (var t in _cachedTracks)
                {
                    var item = new SpotlightItem
                    {
                        Type = SpotlightResultType.Track,
                        Title = t.Title,
                        Subtitle = t.Artist + (!string.IsNullOrEmpty(t.Album) ? " • " + t.Album : ""),
                        Detail = t.IsFlac ? "FLAC · " + t.DurationStr : t.DurationStr,
                        CoverUrl = t.CoverUrl,
                        Track = t
                    };
                    _spotlightItems.Add(item);
                    var btn = CreateItemRow(item, _spotlightItems.Count - 1);
                    _resultButtons.Add(btn);
                    ResultsContainer.Children.Add(btn);
                }
            }

            // 2. ARTISTS
            if (_cachedArtists.Count > 0)
            {
                sectionCount++;
                AddCategoryHeader("АРТИСТЫ");
                foreach (var a in _cachedArtists)
                {
                    var item = new SpotlightItem
                    {
                        Type = SpotlightResultType.Artist,
                        Title = a.Name,
                        Subtitle = string.IsNullOrWhiteSpace(a.Followers) ? "Исполнитель" : a.Followers + " · Исполнитель",
                        Detail = "Артист",
                        CoverUrl = a.AvatarUrl,
                        Artist = a
                    };
                    _spotlightItems.Add(item);
                    var btn = CreateItemRow(item, _spotlightItems.Count - 1);
                    _resultButtons.Add(btn);
                    ResultsContainer.Children.Add(btn);
                }
            }

            // 3. ALBUMS
            if (_cachedAlbums.Count > 0)
            {
                sectionCount++;
                AddCategoryHeader("АЛЬБОМЫ");
                foreach (var alb in _cachedAlbums)
                {
                    var item = new SpotlightItem
                    {
                        Type = SpotlightResultType.Album,
                        Title = alb.Title,
                        Subtitle = $"{alb.Artist} • {alb.Year} • {alb.TrackCount} треков",
                        Detail = "Альбом",
                        CoverUrl = alb.CoverUrl,
                        Album = alb
                    };
                    _spotlightItems.Add(item);
                    var btn = CreateItemRow(item, _spotlightItems.Count - 1);
                    _resultButtons.Add(btn);
                    ResultsContainer.Children.Add(btn);
                }
            }

            // 4. PLAYLISTS
            if (_cachedPlaylists.Count > 0)
            {
                sectionCount++;
                AddCategoryHeader("ПЛЕЙЛИСТЫ");
                foreach (var pl in _cachedPlaylists)
                {
                    var author = string.IsNullOrWhiteSpace(pl.Author) ? "Плейлист" : pl.Author;
                    var item = new SpotlightItem
                    {
                        Type = SpotlightResultType.Playlist,
                        Title = pl.Title,
                        Subtitle = pl.TrackCount > 0 ? $"{author} • {pl.TrackCount} треков" : author,
                        Detail = "Плейлист",
                        CoverUrl = pl.CoverUrl,
                        Playlist = pl
                    };
                    _spotlightItems.Add(item);
                    var btn = CreateItemRow(item, _spotlightItems.Count - 1);
                    _resultButtons.Add(btn);
                    ResultsContainer.Children.Add(btn);
                }
            }

            // The skeleton is hidden in both outcomes below.
            LoadingPanel.Visibility = Visibility.Collapsed;

            if (_spotlightItems.Count == 0)
            {
                _selectedIndex = -1;
                EmptyPanel.Visibility = Visibility.Visible;
                ResultsScrollViewer.Visibility = Visibility.Collapsed;
                QuickActionsPanel.Visibility = Visibility.Collapsed;
                // 116 px fits the empty-state panel.
                AnimateDropdown(116, 1.0, 22, DROPDOWN_ANIM_DURATION_MS);
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                ResultsScrollViewer.Visibility = Visibility.Visible;
                // The first item becomes selected, so Enter immediately runs the top result.
                _selectedIndex = 0;
                UpdateSelectionVisual();

                // Estimates 28 px per header, 50 px per row and 16 px padding. For 2 sections and
                // 10 rows: 56 + 500 + 16 = 572, clamped to 130..700.
                double contentH = sectionCount * 28 + _spotlightItems.Count * 50 + 16;
                // Leaves 150 px of the control's height free, but never goes below 130. In a 600
                // px tall control the limit is 450, so the 572 above becomes 450.
                double maxAvailable = ActualHeight > 0 ? Math.Max(130, ActualHeight - 150) : 700;
                double targetH = Math.Min(Math.Clamp(contentH, 130, 700), maxAvailable);
                AnimateDropdown(targetH, 1.0, 22, DROPDOWN_ANIM_DURATION_MS);
            }
        }

        // =====================================================================
        // USER ROW (Spotlight results list)
        // =====================================================================

        private Button CreateUserRow(SoundyNative.Models.PublicUser u, int index)
        {
            // Avatar fallback is the first character of the display name, upper-cased, or "?" for
            // an empty name.
            var avatarText = new TextBlock
            {
                Text = (u.DisplayName.Length > 0 ? u.DisplayName.Substring(0, 1) : "?").ToUpperInvariant(),
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var avatar = new Grid
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255)),
                Children = { avatarText }
            };
            if (!string.IsNullOrWhiteSpace(u.AvatarUrl))
            {
                // The image is added after the initial in the same Grid, so when present it is
                // drawn over the letter.
                avatar.Children.Add(new Image
                {
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                    Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(u.AvatarUrl)) { DecodePixelWidth = 80 }
                });
            }

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            var nameStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            nameStack.Children.Add(new TextBlock
            {
                Text = u.DisplayName, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Badges sit beside the name in a horizontal stack.
            nameStack.Children.Add(SoundyNative.Controls.Badges.Row(u.Badges, 15, 4));
            textStack.Children.Add(nameStack);
            textStack.Children.Add(new TextBlock
            {
                Text = "@" + u.Username, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 147)),
                FontSize = 12.5
            });

            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(avatar);
            grid.Children.Add(textStack);

            var btn = new Button
            {
                Content = grid,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 2),
                Tag = index
            };
            // The item is looked up by index when clicked, from whatever _spotlightItems holds at
            // that moment.
            btn.Click += (_, _) => { ExecuteItem(_spotlightItems[index]); };
            // Hovering moves the shared selection, so mouse and arrow keys always agree on the
            // highlighted row.
            btn.PointerEntered += (_, _) => { _selectedIndex = index; UpdateSelectionVisual(); };
            return btn;
        }

        /// <summary>
        /// Shows a profile card dialog for a user. The primary button opens a chat, but for the
        /// signed-in user it only reads as a label and does nothing.
        /// </summary>
        private async Task ShowUserCard(SoundyNative.Models.PublicUser u)
        {
            var ru = new System.Globalization.CultureInfo("ru-RU");
            var d = u.CreatedAt.ToLocalTime();
            // MonthGenitiveNames is zero-based, hence Month - 1; the genitive form gives the
            // correct Russian wording after the preposition.
            string joined = $"В Soundy с {ru.DateTimeFormat.MonthGenitiveNames[d.Month - 1]} {d.Year}";

            // Fixed 380×300 card: a 106 px banner row above a body row that fills the rest.
            var card = new Grid { Width = 380, Height = 300 };
            card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(106) });
            card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var banner = new Border { CornerRadius = new CornerRadius(20, 20, 0, 0) };
            var grad = new Microsoft.UI.Xaml.Media.LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1) };
            grad.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(255, 58, 58, 64), Offset = 0 });
            grad.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(255, 20, 20, 24), Offset = 1 });
            banner.Background = grad;
            card.Children.Add(banner);

            var body = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 15, 15, 18)), CornerRadius = new CornerRadius(0, 0, 20, 20) };
            Grid.SetRow(body, 1);
            card.Children.Add(body);

            var avatarText = new TextBlock
            {
                Text = (u.DisplayName.Length > 0 ? u.DisplayName.Substring(0, 1) : "?").ToUpperInvariant(),
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = 30, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // The avatar spans both rows: its top margin of 62 with a 96 px height covers 62..158,
            // crossing the banner edge at 106. The 5 px border in the body colour cuts it out
            // visually.
            var avatar = new Border
            {
                Width = 96, Height = 96, CornerRadius = new CornerRadius(48),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 48, 48, 54)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 15, 15, 18)),
                BorderThickness = new Thickness(5),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(24, 62, 0, 0),
                Child = new Grid { Children = { avatarText } }
            };
            if (!string.IsNullOrWhiteSpace(u.AvatarUrl) && avatar.Child is Grid ag)
            {
                ag.Children.Add(new Image
                {
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                    Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(u.AvatarUrl)) { DecodePixelWidth = 220 }
                });
            }
            card.Children.Add(avatar);

            // The 168 px top margin puts the text just below the avatar's bottom edge at 158.
            var info = new StackPanel { Spacing = 5, Margin = new Thickness(24, 168, 24, 0) };
            var nameStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            nameStack.Children.Add(new TextBlock
            {
                Text = u.DisplayName, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center
            });
            nameStack.Children.Add(SoundyNative.Controls.Badges.Row(u.Badges, 19, 6));
            info.Children.Add(nameStack);
            info.Children.Add(new TextBlock
            {
                Text = "@" + u.Username, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 148, 148, 155)),
                FontSize = 13
            });
            if (!string.IsNullOrWhiteSpace(u.Bio))
            {
                info.Children.Add(new TextBlock
                {
                    Text = u.Bio, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 210, 210, 215)),
                    FontSize = 13.5, TextWrapping = TextWrapping.Wrap, MaxLines = 2
                });
            }
            info.Children.Add(new TextBlock
            {
                Text = joined, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 104, 104, 112)),
                FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0)
            });
            card.Children.Add(info);

            // XamlRoot must be set for a ContentDialog to show; it is taken from this control.
            var dialog = new ContentDialog
            {
                Content = card,
                PrimaryButtonText = u.Id == AuthService.Current?.Id ? "Это вы" : "Написать",
                CloseButtonText = "Закрыть",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };
            // Self-chat is excluded again here because the primary button exists in both cases.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && u.Id != AuthService.Current?.Id)
            {
                MainWindow.Instance?.OpenChatWithUser(u.Id, u.DisplayName);
            }
        }

        /// <summary>
        /// Headers go only into ResultsContainer, not into the item or button lists, so they never
        /// shift selection indices.
        /// </summary>
        private void AddCategoryHeader(string title)
        {
            var header = new TextBlock
            {
                Text = title,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 110, 110, 115)),
                FontSize = 10.5,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                CharacterSpacing = 100,
                Margin = new Thickness(10, 8, 0, 4)
            };
            ResultsContainer.Children.Add(header);
        }

        /// <summary>
        /// Builds a three-column row: cover with optional source and format badges, title and
        /// subtitle, then a detail label.
        /// </summary>
        private Button CreateItemRow(SpotlightItem item, int index)
        {
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(12, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(18, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 6, 12, 6),
                Margin = new Thickness(0, 1, 0, 1),
                Tag = index
            };

            var innerGrid = new Grid();
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Cover thumbnail or icon
            var cornerRadius = item.Type == SpotlightResultType.Artist ? 18.0 : 7.0;
            // Radius 18 on a 36 px box makes artist covers circular; other types get slightly
            // rounded squares.
            var iconBorder = new Border
            {
                Width = 36, Height = 36,
                CornerRadius = new CornerRadius(cornerRadius),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(28, 255, 255, 255)),
                BorderThickness = new Thickness(1)
            };

            var img = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            // The cover is requested at 48 px through the shared cover cache.
            CoverCacheService.SetCover(img, item.CoverUrl, 48);
            iconBorder.Child = img;
            // Takes the source from whichever of track, artist or playlist is set; albums and
            // users have none, so they get no source badge.
            var sourceForBadge = item.Track?.Source ?? item.Artist?.Source ?? item.Playlist?.Source;
            FrameworkElement coverFrame = string.IsNullOrWhiteSpace(sourceForBadge)
                ? iconBorder
                : SoundyNative.Controls.SourceBadge.WrapCover(iconBorder, sourceForBadge, 18);
            // Tracks get an extra 36×36 Grid so the FLAC and AI badges can overlay the cover
            // frame.
            if (item.Track is { } searchedTrack)
            {
                var frame = new Grid { Width = 36, Height = 36, Children = { coverFrame } };
                SoundyNative.Controls.TrackFormatBadge.AddFlac(frame, searchedTrack);
                SoundyNative.Controls.TrackFormatBadge.AddAi(frame, searchedTrack, true);
                coverFrame = frame;
            }
            Grid.SetColumn(coverFrame, 0);
            innerGrid.Children.Add(coverFrame);

            // Title & subtitle
            var textStack = new StackPanel { Spacing = 1, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            var titleText = new TextBlock
            {
                Text = item.Title,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontSize = 13.5,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var subText = new TextBlock
            {
                Text = item.Subtitle,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 142, 147)),
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textStack.Children.Add(titleText);
            textStack.Children.Add(subText);
            Grid.SetColumn(textStack, 1);
            innerGrid.Children.Add(textStack);

            // Detail badge (FLAC, etc.)
            var detailText = new TextBlock
            {
                Text = item.Detail,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 128)),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detailText, 2);
            innerGrid.Children.Add(detailText);

            btn.Content = innerGrid;
            // Unlike user rows, this click runs the item captured when the row was built.
            btn.Click += (s, e) => { ExecuteItem(item); };
            btn.PointerEntered += (s, e) => { _selectedIndex = index; UpdateSelectionVisual(); };

            return btn;
        }

        /// <summary>
        /// Paints the selected row brighter than the rest and shows the quick-action panel only
        /// when the selection is a track.
        /// </summary>
        private void UpdateSelectionVisual()
        {
            // The normal brushes match the ones CreateItemRow starts with, so unselected item rows
            // look unchanged; user rows, created transparent, take the normal brushes after the
            // first call.
            var activeBg = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 255, 255, 255));
            var activeBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(48, 255, 255, 255));
            var normalBg = new SolidColorBrush(Windows.UI.Color.FromArgb(12, 255, 255, 255));
            var normalBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(18, 255, 255, 255));

            // Walks _resultButtons by the same index as _spotlightItems, relying on the two lists
            // being parallel.
            for (int i = 0; i < _resultButtons.Count; i++)
            {
                bool isSelected = (i == _selectedIndex);
                _resultButtons[i].Background = isSelected ? activeBg : normalBg;
                _resultButtons[i].BorderBrush = isSelected ? activeBorder : normalBorder;
            }

            if (_selectedIndex >= 0 && _selectedIndex < _spotlightItems.Count)
            {
                var item = _spotlightItems[_selectedIndex];
                // The like icon is refreshed from the track's current IsLiked on every selection
                // change.
                if (item.Type == SpotlightResultType.Track && item.Track != null)
                {
                    QuickActionsPanel.Visibility = Visibility.Visible;
                    IconQuickLike.Symbol = item.Track.IsLiked ? SoundyNative.Controls.SfSymbol.HeartFilled : SoundyNative.Controls.SfSymbol.Heart;
                    IconQuickLike.Foreground = item.Track.IsLiked ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 239, 68, 68)) : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 170, 170, 170));
                }
                else
                {
                    QuickActionsPanel.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                QuickActionsPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Arrow keys move a wrapping selection, Enter runs the selected item, and Escape clears
        /// the box or, if it is already empty, closes the overlay.
        /// </summary>
        private void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Down)
            {
                if (_spotlightItems.Count > 0)
                {
                    // Wraps from the last item to the first; from -1 it lands on 0.
                    _selectedIndex = (_selectedIndex + 1) % _spotlightItems.Count;
                    UpdateSelectionVisual();
                    e.Handled = true;
                }
            }
            else if (e.Key == Windows.System.VirtualKey.Up)
            {
                if (_spotlightItems.Count > 0)
                {
                    // Adding Count before the modulo keeps it non-negative: with 5 items, Up from
                    // 0 gives (0 - 1 + 5) % 5 = 4.
                    _selectedIndex = (_selectedIndex - 1 + _spotlightItems.Count) % _spotlightItems.Count;
                    UpdateSelectionVisual();
                    e.Handled = true;
                }
            }
            else if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // Enter does nothing when there is no selection, e.g. before results arrive.
                if (_selectedIndex >= 0 && _selectedIndex < _spotlightItems.Count)
                {
                    ExecuteItem(_spotlightItems[_selectedIndex]);
                    e.Handled = true;
                }
            }
            else if (e.Key == Windows.System.VirtualKey.Escape)
            {
                // Clear first; если уже пусто — Spotlight закрывается.
                if (!string.IsNullOrEmpty(SearchBox.Text))
                    ClearSearch();
                else
                    Hide();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Hides the overlay, then dispatches by result type; only the playlist case awaits,
        /// because it may need to import tracks.
        /// </summary>
        private async void ExecuteItem(SpotlightItem item)
        {
            // Hiding first lets the overlay fade while navigation or playback starts.
            Hide();
            switch (item.Type)
            {
                case SpotlightResultType.User:
                    if (item.User != null)
                    {
                        MainWindow.Instance?.OpenPublicProfile(item.User);
                    }
                    break;
                case SpotlightResultType.Track:
                    if (item.Track != null)
                    {
                        MainViewModel.Instance.PlayOrToggleTrack(item.Track);
                    }
                    break;
                case SpotlightResultType.Artist:
                    if (item.Artist != null)
                    {
                        MainViewModel.Instance.OpenArtistCard(item.Artist.Name);
                    }
                    break;
                case SpotlightResultType.Album:
                    if (item.Album != null)
                    {
                        OpenSearchAlbum(item.Album);
                    }
                    break;
                case SpotlightResultType.Playlist:
                    if (item.Playlist != null)
                    {
                        await OpenSearchPlaylistAsync(item.Playlist);
                    }
                    break;
            }
        }

        /// <summary>
        /// Opens a search-derived album as a playlist page built from the cached track results.
        /// </summary>
        private void OpenSearchAlbum(SoundyNative.Models.Album album)
        {
            // Matches on trimmed album and artist, ignoring case, against the values that were
            // trimmed when the album was built. Tracks keep the search ranking order.
            var albumTracks = _cachedTracks.Where(t => string.Equals((t.Album ?? string.Empty).Trim(), album.Title, StringComparison.OrdinalIgnoreCase) && string.Equals((t.Artist ?? string.Empty).Trim(), album.Artist, StringComparison.OrdinalIgnoreCase)).ToList();
            // The cache may have changed since the row was rendered, so an album can end up with
            // no tracks left.
            if (albumTracks.Count == 0)
            {
                MainWindow.Instance?.ShowNotificationToast("Альбом", "В поиске не осталось треков этого альбома. Попробуйте уточнить запрос.");
                return;
            }

            // Reuses the album's "search:" Id; AlbumArtist and AlbumMeta are set on the playlist
            // that the Playlist page displays.
            MainViewModel.Instance.SelectedPlaylist = new SoundyNative.Models.Playlist
            {
                Id = album.Id,
                Title = album.Title,
                CoverUrl = album.CoverUrl,
                TrackCount = albumTracks.Count,
                Tracks = albumTracks,
                AlbumArtist = album.Artist,
                AlbumMeta = "АЛЬБОМ"
            };
            MainWindow.Current?.NavigateTo("Playlist");
        }

        /// <summary>
        /// Opens a playlist result, first importing its tracks from ExternalUrl when the result
        /// carries none.
        /// </summary>
        private async Task OpenSearchPlaylistAsync(SoundyNative.Models.Playlist searchPlaylist)
        {
            // The flag is reset in finally, so early returns and exceptions release it too.
            if (_openingPlaylist) return;
            _openingPlaylist = true;
            try
            {
                // Results that already carry tracks, such as the user's own playlists, open
                // directly without a network call.
                if (searchPlaylist.Tracks.Count == 0)
                {
                    if (string.IsNullOrWhiteSpace(searchPlaylist.ExternalUrl))
                    {
                        MainWindow.Instance?.ShowNotificationToast("Плейлист", "У этого результата нет ссылки, по которой можно загрузить список треков.");
                        return;
                    }

                    var imported = await MusicApiService.ImportPlaylistAsync(searchPlaylist.ExternalUrl);
                    if (imported == null || imported.Tracks.Count == 0)
                    {
                        MainWindow.Instance?.ShowNotificationToast("Плейлист недоступен", "Не удалось загрузить треки этого плейлиста. Возможно, он закрыт или сервис временно недоступен.");
                        return;
                    }

                    // A new object is built so the cached search result is left unchanged; the
                    // imported cover is used unless it is blank.
                    searchPlaylist = new SoundyNative.Models.Playlist
                    {
                        Id = "search:" + searchPlaylist.Id,
                        Title = imported.Title,
                        CoverUrl = string.IsNullOrWhiteSpace(imported.CoverUrl) ? searchPlaylist.CoverUrl : imported.CoverUrl,
                        TrackCount = imported.Tracks.Count,
                        Tracks = imported.Tracks,
                        Author = searchPlaylist.Author,
                        ExternalUrl = searchPlaylist.ExternalUrl,
                        Source = searchPlaylist.Source
                    };
                }

                MainViewModel.Instance.SelectedPlaylist = searchPlaylist;
                MainWindow.Current?.NavigateTo("Playlist");
            }
            catch (Exception ex)
            {
                // Any failure during import or navigation is reported as a toast with the
                // exception message.
                MainWindow.Instance?.ShowNotificationToast("Плейлист недоступен", ex.Message);
            }
            finally
            {
                _openingPlaylist = false;
            }
        }

        /// <summary>
        /// Runs the selected item exactly as Enter would.
        /// </summary>
        private void QuickPlay_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedIndex >= 0 && _selectedIndex < _spotlightItems.Count)
            {
                ExecuteItem(_spotlightItems[_selectedIndex]);
            }
        }

        /// <summary>
        /// Toggles the like on the selected track, then redraws the heart from IsLiked as read
        /// after the toggle call.
        /// </summary>
        private void QuickLike_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedIndex >= 0 && _selectedIndex < _spotlightItems.Count)
            {
                var item = _spotlightItems[_selectedIndex];
                if (item.Track != null)
                {
                    MainViewModel.Instance.ToggleLike(item.Track);
                    IconQuickLike.Symbol = item.Track.IsLiked ? SoundyNative.Controls.SfSymbol.HeartFilled : SoundyNative.Controls.SfSymbol.Heart;
                    IconQuickLike.Foreground = item.Track.IsLiked ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 239, 68, 68)) : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 170, 170, 170));
                }
            }
        }
    }
}
