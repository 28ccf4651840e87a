/*
 * Wires up the home page and keeps its time-of-day header current. The constructor caches the page
 * and creates a 16 ms timer for the update-hold gesture. It also attaches drag handling to five
 * carousel ScrollViewers and subscribes to view-model, collection and update-service events,
 * queuing most of their UI work onto the page's DispatcherQueue. Loaded subscribes to theme,
 * appearance, recommendation and language events and starts a 10-second clock, and Unloaded stops
 * the clock, cancels hold and carousel work and removes those four subscriptions. Sections are
 * built on the first load, and later loads only rebuild the history section.
 */
using System;
using SoundyNative.Models;
using SoundyNative.Services;
using System.Collections.Generic;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.Core;
using SoundyNative.ViewModels;


namespace SoundyNative.Views
{
    public sealed partial class HomePage : Page
    {
        /// <summary>
        /// Returns the shared MainViewModel.Instance, so this page and every handler below read and
        /// subscribe to that one object.
        /// </summary>
        public MainViewModel ViewModel => MainViewModel.Instance;

        // ─── Wave carousel stack-holders ──────────────────────────────────────
        private readonly List<WaveCardHolder> _activeCards = new();
        private readonly List<WaveCardHolder> _exitingCards = new();

        // ─── Track cards (history + playlists) ───────────────────────────────
        private readonly List<TrackCardBinding> _trackCardBindings = new();

        // ─── Skeleton shimmer storyboards ────────────────────────────────────
        private readonly List<Storyboard> _skeletonSbs = new();

        /// <summary>
        /// Set on the first Loaded so that history, playlists and releases are built once; because
        /// the page is cached, later Loaded events only refresh history.
        /// </summary>
        private bool _isSectionsLoaded = false;
        private bool _isPageActive = false;
        private bool _appReleaseBannerShown = false;
        private int _waveStackRefreshQueued = 0;
        private int _modernRefreshInFlight = 0;

        // Track-id keyed cards, with a parallel previous-key list for diffing
        private readonly Dictionary<string, Grid> _historyCardElements = new(StringComparer.OrdinalIgnoreCase);
        private List<string> _previousHistoryKeys = new();

        private readonly Dictionary<Panel, (List<Track> Tracks, DateTime At)> _liveRows = new();
        private readonly Dictionary<Panel, int> _liveRowGenerations = new();

        private Microsoft.UI.Xaml.DispatcherTimer? _updateHoldTimer;
        private DateTime _updateHoldStartedAt;
        private uint? _updateHoldPointerId;
        private bool _updateHoldActive;
        private bool _updateDownloadStarted;
        private bool _updateDialogPreview;

        // Clock refresh timer — ticks every 10s to update header clock
        private Microsoft.UI.Xaml.DispatcherTimer? _clockTimer;
        private DateTime _suppressTapUntil = DateTime.MinValue;

        private EventHandler<object>? _swapRenderHandler;

        // Mouse-drag state for carousel ScrollViewers.
        private ScrollViewer? _dragSv;
        private double _dragStartX;
        private double _dragStartOffset;
        private bool _dragging;
        private double _dragLastX;
        private DateTime _dragLastTime;
        private double _dragVelocity;

        // Pending app-update banner state
        private string _pendingUpdateVersion = "";
        private CancellationTokenSource? _bannerUpdateCts;

        public HomePage()
        {
            App.AppLog("HomePage() constructor started");
            this.InitializeComponent();
            App.AppLog("HomePage: InitializeComponent succeeded");
            // Required caching keeps one HomePage instance across navigations, which is why the
            // constructor's subscriptions are made only once and why Loaded checks
            // _isSectionsLoaded.
            this.NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;

            // A 16 ms interval gives about 60 ticks per second for UpdateHoldTimer_Tick.
            _updateHoldTimer = new Microsoft.UI.Xaml.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _updateHoldTimer.Tick += UpdateHoldTimer_Tick;

            this.Loaded += HomePage_Loaded;
            this.Unloaded += HomePage_Unloaded;

            SoundyNative.Controls.LiquidScroll.Attach(ContentView);

            // Mouse-drag pan on every carousel ScrollViewer.
            foreach (var sv in new[]
            {
                WaveModeScrollViewer,
                ReleasesScrollViewer,
                HistoryScrollViewer,
                PlaylistsScrollViewer,
                ModernScrollViewer
            })
            {
                // Each of the five ScrollViewers listed above gets the same SetupCarousel
                // treatment.
                SetupCarousel(sv);
            }

            ViewModel.PropertyChanged += (s, e) =>
            {
                // Any of these four properties can change what is shown as playing. The refresh is
                // enqueued so it runs on the page's dispatcher thread, whichever thread raised the
                // event.
                if (e.PropertyName == nameof(MainViewModel.IsPlaying)
                    || e.PropertyName == nameof(MainViewModel.CurrentTrack)
                    || e.PropertyName == nameof(MainViewModel.IsWaveActive)
                    || e.PropertyName == nameof(MainViewModel.SelectedPlaylist))
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        // Checked inside the queued callback, so the artist-card state at run time
                        // decides whether the refresh is skipped.
                        if (ViewModel.IsArtistCardOpen)
                            return;

                        UpdateWavePlayState();
                        UpdateTrackCardsPlayingState();
                    });
                }

                // IsPlaying is left out here, so a plain play/pause toggle updates play state
                // without queuing a wave stack refresh.
                if (e.PropertyName == nameof(MainViewModel.CurrentTrack)
                    || e.PropertyName == nameof(MainViewModel.IsWaveActive)
                    || e.PropertyName == nameof(MainViewModel.SelectedPlaylist))
                    QueueWaveStackRefresh();

                if (e.PropertyName == nameof(MainViewModel.IsArtistCardOpen))
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        // Opening the artist card pauses the wave stack animation. Closing it runs
                        // the play-state updates and the stack refresh that were skipped while it
                        // was open.
                        if (ViewModel.IsArtistCardOpen)
                        {
                            PauseWaveStackAnimation();
                            return;
                        }

                        UpdateWavePlayState();
                        UpdateTrackCardsPlayingState();
                        QueueWaveStackRefresh();
                    });
                }
            };
            // Resizing calls RefreshWaveStack directly instead of going through
            // QueueWaveStackRefresh.
            SizeChanged += (_, _) => RefreshWaveStack();
            ViewModel.Queue.CollectionChanged += (s, e) => QueueWaveStackRefresh();
            ViewModel.WaveUpcomingTracks.CollectionChanged += (s, e) => QueueWaveStackRefresh();
            // History and footer are queued as two separate dispatcher items, history first.
            ViewModel.RecentlyPlayed.CollectionChanged += (s, e) =>
            {
                DispatcherQueue.TryEnqueue(UpdateHistorySection);
                DispatcherQueue.TryEnqueue(UpdateHomeFooter);
            };
            ViewModel.MyPlaylists.CollectionChanged += (s, e) => DispatcherQueue.TryEnqueue(LoadPlaylistsSection);

            // The url argument is not used; the banner gets only the version and notes.
            UpdateService.UpdateAvailable += (ver, notes, url) =>
            {
                DispatcherQueue.TryEnqueue(() => ShowUpdateBanner(ver, notes));
            };
        }

        // ─── Header clock ────────────────────────────────────────────────────────

        private void StartClockTimer()
        {
            // The timer and its Tick handler are created once and reused, so repeated Loaded
            // events do not attach a second handler.
            if (_clockTimer == null)
            {
                _clockTimer = new Microsoft.UI.Xaml.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(10)
                };
                _clockTimer.Tick += (_, _) => UpdateHeaderClock();
            }
            // Updating before Start shows a correct header at once instead of after the first
            // 10-second tick.
            UpdateHeaderClock();
            _clockTimer.Start();
        }

        private void StopClockTimer()
        {
            _clockTimer?.Stop();
        }

        private void UpdateHeaderClock()
        {
            var now = DateTime.Now;
            var isEnglish = LocalizationService.CurrentLanguage == "EN";

            // Each named element is null-checked before it is written.
            if (TxtHeroGreeting != null)
            {
                var hour = now.Hour;
                string tod;
                // Hours 5–11 give morning, 12–16 afternoon, 17–22 evening, and 23 or 0–4 night;
                // for example 16:59 shows afternoon and 17:00 shows evening. Any language code
                // other than "EN" gets the Russian text.
                if (hour >= 5 && hour < 12) tod = isEnglish ? "good morning" : "доброе утро";
                else if (hour >= 12 && hour < 17) tod = isEnglish ? "good afternoon" : "добрый день";
                else if (hour >= 17 && hour < 23) tod = isEnglish ? "good evening" : "добрый вечер";
                else tod = isEnglish ? "good night" : "доброй ночи";
                TxtHeroGreeting.Text = tod;
            }

            if (TxtHeroTotalTracks != null)
            {
                var totalTracks = ViewModel.AllTracks.Count;
                // When AllTracks is empty the count falls back to recently played plus upcoming
                // wave tracks; for example 0, 3 and 7 give "10 tracks", and a total of 0 hides the
                // label.
                if (totalTracks == 0)
                {
                    totalTracks = ViewModel.RecentlyPlayed.Count + ViewModel.WaveUpcomingTracks.Count;
                }
                
                if (totalTracks > 0)
                {
                    TxtHeroTotalTracks.Text = isEnglish ? $"{totalTracks} tracks" : $"{totalTracks} треков";
                    TxtHeroTotalTracks.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtHeroTotalTracks.Visibility = Visibility.Collapsed;
                }
            }
        }

        // ─── Page lifecycle ──────────────────────────────────────────────────────

        private async void HomePage_Loaded(object sender, RoutedEventArgs e)
        {
            // These four subscriptions are removed in HomePage_Unloaded, so each show/hide cycle
            // of the cached page adds and removes one handler per event.
            ThemeService.ThemeChanged += OnThemeChanged;
            ThemeService.AppearanceChanged += OnAppearanceChanged;
            RecommendationService.RecommendationsUpdated += OnRecommendationsUpdated;
            LocalizationService.LanguageChanged += OnLanguageChanged;

            // Start header clock
            StartClockTimer();
            UpdateLanguageUi();
            ShowAppReleaseBannerIfNeeded();
            OnPageActivated();
            UpdateWavePlayState();
            ApplyTheme();

            // Show any pending update banner
            if (UpdateService.PendingUpdate.HasValue)
                ShowUpdateBanner(UpdateService.PendingUpdate.Value.Version, UpdateService.PendingUpdate.Value.Notes);

            if (!_isSectionsLoaded)
            {
                _isSectionsLoaded = true;
                UpdateHistorySection();
                LoadPlaylistsSection();
                LoadTrendingReleasesAsync();
            }
            else
            {
                UpdateHistorySection();
            }
        }

        /// <summary>
        /// An appearance change is queued to the dispatcher and rebuilds every section, calling
        /// LoadModernSection with false.
        /// </summary>
        private void OnAppearanceChanged()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyTheme();
                UpdateHistorySection();
                LoadPlaylistsSection();
                LoadModernSection(false);
                LoadTrendingReleasesAsync();
            });
        }

        private void OnRecommendationsUpdated()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Releases are loaded only when the container is still empty and NewReleases has
                // items, so existing release cards are not rebuilt on every recommendation update.
                if (ReleasesContainer.Children.Count == 0 && ViewModel.NewReleases.Count > 0)
                    LoadTrendingReleasesAsync();
            });
        }


        private void HomePage_Unloaded(object sender, RoutedEventArgs e)
        {
            StopClockTimer();
            CancelUpdateHold();
            CancelCarouselAnimation();
            ThemeService.ThemeChanged -= OnThemeChanged;
            ThemeService.AppearanceChanged -= OnAppearanceChanged;
            RecommendationService.RecommendationsUpdated -= OnRecommendationsUpdated;
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        /// <summary>
        /// The handler only queues UpdateLanguageUi onto the dispatcher instead of running it
        /// inline.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e) =>
            DispatcherQueue.TryEnqueue(UpdateLanguageUi);

        private void UpdateLanguageUi()
        {
            // The clock is refreshed first because the greeting and track-count text depend on
            // LocalizationService.CurrentLanguage.
            UpdateHeaderClock();
            if (WaveHeroTitle != null) WaveHeroTitle.Text = LocalizationService.Get("MyWave");

            bool isEnglish = LocalizationService.CurrentLanguage == "EN";

            if (AppReleaseEyebrow != null)
                AppReleaseEyebrow.Text = isEnglish ? "SOUNDY APP RELEASE" : "НОВЫЙ РЕЛИЗ SOUNDY";
            if (AppReleaseTitle != null)
                AppReleaseTitle.Text = isEnglish ? "Soundy 1.0 is here" : "Soundy 1.0 уже здесь";
            if (AppReleaseSubtitle != null)
                AppReleaseSubtitle.Text = isEnglish
                    ? "The first public release. See what’s new."
                    : "Первый публичный релиз приложения. Посмотри, что нового.";
            if (AppReleaseNotesText != null)
                AppReleaseNotesText.Text = isEnglish ? "What’s new" : "Что нового";
            if (WaveShuffleText != null)
                WaveShuffleText.Text = isEnglish ? "Shuffle" : "Перемешать";
            if (TxtRecentlyHeading != null)
                TxtRecentlyHeading.Text = isEnglish ? "Recently played" : "Недавно слушали";
            if (TxtPlaylistsHeading != null)
                TxtPlaylistsHeading.Text = isEnglish ? "Playlists" : "Плейлисты";
            if (TxtModernHeading != null)
                TxtModernHeading.Text = isEnglish ? "New scene" : "Современное";

            if (TxtReleasesHeading != null)
                TxtReleasesHeading.Text = isEnglish ? "Latest releases" : "Актуальные релизы";
            if (TxtFooterPrompt != null)
                TxtFooterPrompt.Text = isEnglish
                    ? "Still looking for something to play?"
                    : "Не нашли, что послушать?";

            // Chips and play state are rebuilt after the static texts, so they are redone on every
            // language change as well as on Loaded.
            BuildWaveModeChips();
            UpdateWavePlayState();
        }
    }
}
