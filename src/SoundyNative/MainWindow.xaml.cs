using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI;
using Windows.Graphics;
using SoundyNative.Views;
using SoundyNative.Controls;
using System.Collections.ObjectModel;
using System.Security.Cryptography;

namespace SoundyNative;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Null until the constructor runs. Set once per constructed window.
    /// </summary>
    public static MainWindow? Current { get; private set; }

    // Дублирует static Current.
    public static MainWindow Instance => Current!;

    // Главный ViewModel приложения. Нужен страницам (например LaunchRadio),
    // чтобы звать его методы напрямую, без хаков через Window.Current.Content
    public MainViewModel ViewModel => _vm;

    /// <summary>
    /// Compared by reference, so each page instance is tracked separately.
    /// </summary>
    private readonly HashSet<FrameworkElement> _navigationBehaviorsAttached = new();
    private string _currentPage = "Home";
    private bool _isArtistCardsView = true;
    private bool _artistReleaseNewestFirst = true;
    private string _artistReleaseFilter = "all";
    private string _artistProfileUrl = "";
    private List<ArtistRelease> _currentArtistReleases = new();
    private double _interfaceScale = 1.0;
    public ObservableCollection<Track> UpNextTracks => _upNextTracks;
    private ObservableCollection<Track> _upNextTracks = new();

    // Кнопки лирики ниже панели управления. Ref'ы храним в списке чтобы
    // не реагировать на каждый SidePanel_SizeChanged.Kind + UpdateLyricButtonsState
    // ставит одинаковое состояние на оба списка.
    private readonly List<Microsoft.UI.Xaml.Controls.Button> _lyricButtons = new();
    // Отдельный список для кнопки лирики верхнего окна плеера.
    private readonly List<Microsoft.UI.Xaml.Controls.Button> _inWindowLyricButtons = new();

    // Открытая в данный момент вкладка чата.
    private string _chatActiveTab = "global";     // "global" | "direct"
    // ID уведомлений, у которых раскрыто по 4-5 последних комментариев.
    private readonly HashSet<string> _expandedNotificationComments = new();

    // Кэш Track'ов по TrackId. Чтобы при HostPublishSnapshotAsync не дёргать
    // MusicApiService.GetTrackByIdAsync на каждом heartbeat'е — раз узнал трек,
    // держим его в памяти. Идея из Reference/App.Service.ts: serviceTrackCacheRef.
    private readonly Dictionary<string, Track> _listenRoomTrackCache =
        new(StringComparer.OrdinalIgnoreCase);

    // Время последней публикации current-track — используется таймером
    // ListenRoomPulseAsync для решения «нужен ли heartbeat».
    private DateTime _listenRoomLastPublishUtc = DateTime.MinValue;

    // Время последнего refresh состава (openRoom + member/list). Чтобы не слать
    // member/list на каждом heartbeat-е — слать не чаще 1 раза в 8 с, плюс сразу,
    // когда phase меняется или первый снапшот.
    private DateTime _listenRoomLastMemberRefreshUtc = DateTime.MinValue;

    // Последний CoverUrl, для которого мы поставили EqLiquidController на
    // FsCoverImage и StandByCoverImage. Лямбда подписки на CoverUrl знает,
    // что текущий трек сменился только когда CoverUrl поменялся — а не каждый
    // PropertyChanged по любому другому полю (IsPlaying, IsLiked и т.д.),
    // иначе LiquidMotion.BeginNew сбрасывал бы позицию спринга.
    private string _lastCoverUrlForUi = string.Empty;

    // Простейшая навигация history — back/forward. Бэк — стек, в который при
    // каждой NavigateTo пушим {Page, SearchQuery} текущего состояния. На back
    // vse страницы перезагружаются; SearchQuery специально сохраняется.
    private readonly List<NavEntry> _navBack = new();
    private readonly List<NavEntry> _navForward = new();

    private readonly Dictionary<FrameworkElement, Microsoft.UI.Xaml.DispatcherTimer>
        _springAnimTimers = new();
    private readonly Dictionary<FrameworkElement, Microsoft.UI.Xaml.DispatcherTimer>
        _feAnimTimers = new();

    // Бесконечные react-bits Bounce-анимации для всех вертикальных
    // визуализаторов (плеер-обложка + StandBy). Храним чтобы останавливать
    // на паузе и не пожирать CPU.
    // Все вертикальные визуализаторы анимируются WinUI-Storyboard'ами,
    // которые исполняются на отдельном composition-thread'е — виз бежит
    // строго с FPS монитора, при этом фон перехватывает DispatcherQueue
    // слабо (его бы тормозили и объект-of-Translation Storyboard'ы —
    // но их рендер-поток другой). Тикер DispatcherQueue больше не
    // используется для бэкграунда.
    private readonly List<Microsoft.UI.Xaml.Media.Animation.Storyboard>
        _coverVizStoryboards = new();

    // Slider'ы 10-полосного эквалайзера в плейер-флайаутах. Стейт-машина эквалайзера
    // (читается плеером, пишется настройкой) полностью общая: AudioService.SetEqualizerBands
    // + AppSettings.EqualizerBands. Слайдер в плеере — просто другой editor того же
    // частотного профиля, на котором живёт и Settings-эквалайзер, и Preset "Flat". Слайдеры
    // идёт в порядке EqCenters (32 Hz → 16 kHz), с Min=-12 Max=+12, Step=0.5 — meведь
    // тот же диапазон что и в Settings UI.
    private readonly List<Microsoft.UI.Xaml.Controls.Slider> _playerEqSliders = new();
    // Лейблы dB рядом со слайдером в третьей строке. Резервируем чтобы обновлять в
    // LiveMarkupToggled и в RefreshPlayerEqSliders — иначе лейблы зависают на старых
    // цифрах после смены пресета.
    private readonly List<Microsoft.UI.Xaml.Controls.TextBlock> _playerEqLabels = new();

    // Кэш последней загрузки открытой страницы артиста. UI откладывает большие
    // полки по scroll-у, а роутинг новой страницы не дёргает API повторно.
    private List<Track> _currentArtistTopTracks = new();
    private List<UserAccount> _allAdminAccounts = new(); // Cache for Admin Panel search/stats
    private string _artistPageFor = "";
    private double _artistReleaseCardSize = 184.0;
    // Стек имён артистов для back-навигации. Push только при «полной» смене
    // страницы артиста (открытие из карточки/тайла). Когда меняется только
    // фильтр (all/songs/albums) или Show всё/свернуть — текущее имя
    // заменяется, trail не растёт. Back берёт последний пушнутый.
    private readonly List<string> _artistTrail = new();
    private List<Track> _currentArtistReleasesList = new();
    private List<Track> _currentAlbumTracks = new();

    public MainWindow()
    {
        App.AppLog("MainWindow: constructor started");
        // Logged and rethrown. The window cannot exist without its XAML tree.
        try { InitializeComponent(); App.AppLog("MainWindow: InitializeComponent() succeeded"); }
        catch (Exception ex) { App.AppLog($"MainWindow: InitializeComponent() EXCEPTION: {ex}"); throw; }

        // Animated icon motion uses the navigation button content and scale
        // transform to communicate selection and handoff without changing the
        // existing click handlers or keyboard behaviour.
        SoundyNative.Controls.NavigationIconMotion.Attach(
            TopNavHome, TopNavDiscover, TopNavSearch, TopNavLibrary, TopNavSettings,
            SideHome, SideDiscover, SideSearch, SideLibrary, SideLikedBtn, SideHistoryBtn, SideNewPlaylistBtn, SideMusicFolderBtn, SideSettingsBtn);

        // This must run before anything reads PlayerPillContainer.Parent, because it moves the
        // pill out of its XAML parent into PlayerPillTopLayer.
        PromoteMiniPlayerToTopLayer();
        // Current is set before _vm exists. Anything that reaches ViewModel through Current before
        // the next line gets null.
        Current = this;
        _vm = new SoundyNative.ViewModels.MainViewModel();

        // WinUI 3 ScrollView uses DCompPresenter for compositor-level panning;
        // mouse wheel-to-horizontal relay must be explicit. Attach handlers to
        // the current release belts and any later host-level horizontal scroller.
        SoundyNative.Controls.LiquidScroll.AttachHorizontalPan(ArtistSimilarScroller);
        // Walks the whole tree only after it is loaded, so elements created by XAML are present.
        // This runs on every Loaded of RootGrid.
        RootGrid.Loaded += (_, _) =>
        {
            SoundyNative.Controls.LiquidScroll.AttachTree(RootGrid);
            SoundyNative.Controls.ShelfNavigation.AttachTree(RootGrid);
        };

        // Applied before the rest of the UI state is set, using the stored setting.
        ApplyInterfaceScale(SettingsService.Settings.InterfaceScale);
        App.AppLog("MainWindow: MainViewModel created");

        // ── Player EQ flyout wiring ────────────────────────────────────
        // При открытии flyout'а — синхронизируем слайдеры с состоянием
        // плеера (могли смениться внешне через MediaSession или Settings).
        if (PlayerEqFlyout is not null)
        {
            // Re-read on each opening, not cached, because the bands may have changed outside the
            // flyout.
            PlayerEqFlyout.Opening += (s, e) => RefreshPlayerEq();
        }
        // Правый клик по плеер-баруу = открыть пресет-флайаут. RightTapped ставим
        // на контейнер PlayerPill, не на сам flyout target, потому что UserControl
        // не template-able. Child-button'ы отдельные (они внутри PlayerPillContainer,
        // пузырятся до родителя), так что кнопки плей/пауза остаются на LeftTapped.
        if (PlayerPillContainer is not null)
        {
            PlayerPillContainer.RightTapped += PlayerPill_RightTapped;
        }

        // Транслейт fs-device-flyout по AudioService.OutputDeviceChanged.
        if (FsDeviceFlyout is not null)
        {
            FsDeviceFlyout.Opening += (s, e) => LoadDeviceListAsync();
        }
        // Device changes may come from a non-UI thread and are marshalled. The call below sets the
        // label's initial state.
        _vm.AudioService.OutputDeviceChanged += (s, e) =>
            DispatcherQueue.TryEnqueue(() => UpdateDeviceLabel());
        UpdateDeviceLabel();
        // ────────────────────────────────────────────────────────────────
        DispatcherQueue.TryEnqueue(() => ShowOnboardingIfNeeded());

        // Заголовок, title bar, иконка
        Title = "soundy";
        // ExtendsContentIntoTitleBar надо ставить СРАЗУ ПЕРЕД SetTitleBar —
        // DesktopChildSiteBridge в WinAppSDK перепрыгивает Width/Height
        // пары только при фактическом переключении режима; если флаг
        // уже был true (или мы его ставим дважды), сервера меняется
        // только один layout pass, и через миллисекунды после OnLaunched
        // пришла инициализация WinUI которая перепрыгнула на клиентский
        // размер (см. iter 11-14 в DEVLOG.md).
        try
        {
            ExtendsContentIntoTitleBar = true;
            if (AppWindowTitleBar.IsCustomizationSupported())
            {
                // Отключаем не пересчитывающийся ReferenceTextColor — двойная защита:
                // и явно задаём transparent, и AppTitleBarArea panel фиксированной
                // высоты под ним рисует свой контур.
                var tb = AppWindow.TitleBar;
                tb.ExtendsContentIntoTitleBar = true;
                tb.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
                tb.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
                // Alpha 220/255 is about 86% white. Inactive 100 is about 39%, hover 32 about 13%,
                // pressed 52 about 20%.
                tb.ButtonForegroundColor = Windows.UI.Color.FromArgb(220, 255, 255, 255);
                tb.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(100, 255, 255, 255);
                tb.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(32, 255, 255, 255);
                tb.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;
                tb.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(52, 255, 255, 255);
                tb.ButtonPressedForegroundColor = Microsoft.UI.Colors.White;
            }
            // null снимает Microsoft-овский EraseHeader+NCHITTEST антипаттерн.
            SetTitleBar(null);
            // Taken after SetTitleBar(null), for the window this AppWindow.Id belongs to.
            _nonClientInputSrc = Microsoft.UI.Input.InputNonClientPointerSource.GetForWindowId(AppWindow.Id);
            // AppWindow.Resize takes physical pixels, so at 150% scaling 1500×900 shows as about
            // 1000×600 effective pixels.
            AppWindow.Resize(new SizeInt32(1500, 900));
            var icoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            if (System.IO.File.Exists(icoPath)) AppWindow.SetIcon(icoPath);
        } catch { }

        // Пересчитываем drag-region при первой отрисовке + при любом resize.
        AppTitleBarArea.Loaded += (s, e) => UpdateTitleBarRegions();
        AppTitleBarArea.SizeChanged += (s, e) => UpdateTitleBarRegions();
        // An element's SizeChanged fires only when its own size changes. This window-level handler
        // also covers resizes that leave AppTitleBarArea's size the same.
        SizeChanged += (s, e) => UpdateTitleBarRegions();

        // Кэшируем страницы при переключении (ссылка на SearchPage сохраняется между переходами)
        ContentFrame.CacheSize = 20;

        // HomePage — never re-instantiated; lives forever in HomePageHost and
        // toggles visibility relative to ContentFrame.
        App.AppLog("MainWindow: creating HomePage...");
        try
        {
            // Created once and added to HomePageHost. A failure is logged and rethrown, which
            // aborts window construction.
            _homePage = new HomePage();
            HomePageHost.Children.Add(_homePage);
            App.AppLog("MainWindow: HomePage added to HomePageHost");
            // HomePage uses its own scrolly stack — apply inset directly.
            PlayerInset.Apply(_homePage);
        }
        catch (Exception ex) { App.AppLog($"MainWindow: HomePage creation FAILED: {ex}"); throw; }

        // Wire navigation behaviours + apply TitleArea insets to the new ContentFrame root.
        ContentFrame.Navigated += (_, e) =>
        {
            if (e.Content is FrameworkElement fe)
            {
                // Hero pages scroll their whole header; smaller panels keep own inset.
                PlayerInset.Apply(fe);
                // HashSet.Add returns false for a page instance it already holds, so a page
                // restored from the frame cache gets its behaviours only once. The set keeps a
                // strong reference to every page it has seen for the life of the window.
                if (_navigationBehaviorsAttached.Add(fe))
                {
                    // Attach pointer behaviours after the XBF root element has
                    // completed its binding pass. Synchronous wiring was fine on
                    // startup but can corrupt freshly generated elements during
                    // route switching on WinUI 3.
                    DispatcherQueue.TryEnqueue(() => AttachNavigationBehaviors(fe));
                }
                // Только тяжёлые страницы cached. LibraryPage / DiscoverPage /
                // SettingsPage / HistoryPage / ProfilePage — Cache восстанавливает
                // их состояние (Tab, content) на повторном входе без редр. SearchPage
                // и ArtistPage не кэшируются, чтобы NavigateTo(param)
                // запускал OnNavigatedTo для нового поиска/артиста.
                if (fe is DiscoverPage or LibraryPage or SettingsPage
                       or HistoryPage or ProfilePage)
                {
                    ((Microsoft.UI.Xaml.Controls.Page)fe).NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;
                }
            }
        };

        // Начальное состояние: HomePage on host visible, ContentFrame empty + hidden.
        HomePageHost.Opacity = 1;
        HomePageHost.IsHitTestVisible = true;
        ContentFrame.Opacity = 0;
        ContentFrame.IsHitTestVisible = false;
        HighlightSideNav(SideHome);
        UpdateTopNavSelection("Home");
        ApplyNavigationLayout();
        SetupPlayerBlurOverlays();
        ApplyBackgroundSettings();
        ApplyPlayerViewMode(SettingsService.Settings.PlayerViewMode);
        SoundyNative.Services.ThemeService.AppearanceChanged += () => DispatcherQueue.TryEnqueue(() =>
        {
            ApplyThemeUi();
            ApplyBackgroundSettings();
            ApplyPlayerViewMode(SettingsService.Settings.PlayerViewMode);
        });

        // Подписка на ViewModel (точечная)
        _vm.PropertyChanged += (s, e) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                // The handler may be raised off the UI thread, so every branch is queued to the
                // dispatcher in raise order. Property names not listed here are ignored.
                if (e.PropertyName == nameof(MainViewModel.CurrentTrack))    UpdateTrackUi();
                else if (e.PropertyName == nameof(MainViewModel.IsPlaying))  UpdatePlayState();
                else if (e.PropertyName == nameof(MainViewModel.Progress))   UpdateProgress();
                else if (e.PropertyName == nameof(MainViewModel.CurrentTimeStr)
                      || e.PropertyName == nameof(MainViewModel.DurationStr)) UpdateTimeUi();
                else if (e.PropertyName == nameof(MainViewModel.IsQueueOpen)) UpdateQueueVisibility();
                else if (e.PropertyName == nameof(MainViewModel.IsFullscreen)) UpdateFullscreenVisibility();
                else if (e.PropertyName == nameof(MainViewModel.IsSidebarCollapsed)) UpdateSidebarCollapse();
                else if (e.PropertyName == nameof(MainViewModel.Volume)
                      || e.PropertyName == nameof(MainViewModel.IsMuted))     UpdateVolumeUi();
            });

        _vm.NavigationRequested += (s, page) =>
            DispatcherQueue.TryEnqueue(() => NavigateTo(page));

        LocalizationService.LanguageChanged += (s, e) =>
            DispatcherQueue.TryEnqueue(() => UpdateLanguageUi());
        ThemeService.Initialize();
        // Runs a second time after ThemeService.Initialize, so the background reflects the state
        // Initialize sets up.
        ApplyBackgroundSettings();
        ThemeService.ThemeChanged += (theme) => DispatcherQueue.TryEnqueue(() => ApplyThemeUi());

        // Subscriptions above deliver only later changes. These calls pull the current state once.
        UpdateTrackUi();
        UpdatePlayState();
        UpdateQueueList();
        UpdateUserPlaylists();
        UpdateLanguageUi();
        UpdateVolumeUi();
        UpdateSidebarCollapse();
        ApplyThemeUi();
        UpdateProfileBadge();
        AuthService.UserChanged += () => DispatcherQueue.TryEnqueue(UpdateProfileBadge);
        UpdateNotificationCreatorVisibility();
        NotificationService.Initialize(DispatcherQueue);
        ChatService.Initialize(DispatcherQueue);

        // DispatcherQueueTimer, а не System.Threading.Timer — последний
        // ходил на ThreadPool, и await ListenRoomPulseAsync резюмился там,
        // откуда мы дёргали _vm.AudioService.CreateLocalOfferAsync, а она
        // лезет в MediaPlaybackSession.PositionChanged — у WinUI этот
        // event бросает "invoked from an unexpected thread"
        // (https://github.com/microsoft/microsoft-ui-xaml/issues/9948).
        _listenRoomTimer = DispatcherQueue.CreateTimer();
        // Every 1500 ms. ListenRoomPulseAsync decides on each tick whether a heartbeat or member
        // refresh is due.
        _listenRoomTimer.Interval = TimeSpan.FromMilliseconds(1500);
        // Tick does not wait for the awaited pulse, so a pulse that runs longer than 1.5 s can
        // overlap the next tick.
        _listenRoomTimer.Tick += async (_, _) => await ListenRoomPulseAsync();
        _listenRoomTimer.Start();

        // Подписка на live-обновления уведомлений/чата
        NotificationService.NotificationsUpdated +=
            () => DispatcherQueue.TryEnqueue(UpdateNotificationsUi);
        NotificationService.NewNotificationReceived +=
            (notif) => DispatcherQueue.TryEnqueue(() => OnNewNotificationReceived(notif));
        ChatService.GlobalMessagesUpdated +=
            () => DispatcherQueue.TryEnqueue(UpdateGlobalChatUi);
        ChatService.ConversationsUpdated +=
            () => DispatcherQueue.TryEnqueue(UpdateDmConversationsUi);
        ChatService.DmMessagesUpdated +=
            (peerId) => DispatcherQueue.TryEnqueue(() => UpdateDmThreadUi(peerId));
        UpdateNotificationsUi();

        ShowHelloIntro();

        AppSpotlight.Opened += (s, e) =>
        {
            // Подсвечиваем кнопку поиска в стиле summon-сета (как-будто мы уже на SearchPage),
            // но параллельно сохраняем подсветку предыдущего экрана (Home/Discover/Library/...)
            // через ResetNavButtons в AppSpotlight.Closed.
            UpdateTopNavSelection("Search");
            HighlightSideNav(SideSearch);
        };
        // ResetNavButtons clears the search highlight. Pages not named in the switch are left with
        // no side-nav highlight.
        AppSpotlight.Closed += (s, e) =>
        {
            ResetNavButtons();
            UpdateTopNavSelection(_currentPage);
            switch (_currentPage)
            {
                case "Home": HighlightSideNav(SideHome); break;
                case "Discover": HighlightSideNav(SideDiscover); break;
                case "Library": HighlightSideNav(SideLibrary); break;
                case "LostMedia": HighlightSideNav(SideLostMedia); break;
                case "Settings": HighlightSideNav(SideSettingsBtn); break;
            }
        };

        if (this.Content is UIElement rootElement)
        {
            rootElement.PreviewKeyDown += RootElement_PreviewKeyDown;
            // Звуки интерфейса (щелчки при наборе текста) — настройка UiSounds.
            AudioFeedbackService.IsEnabled = SettingsService.Settings.UiSounds;
            AudioFeedbackService.AttachGlobal(rootElement);
            // Боковые кнопки мыши перехватываем ЗДЕСЬ — на корневом UIElement главного
            // окна, заведомо живом в ЛЮБОМ состоянии, какая отдельная страница бы
            // ни была открыта.
        rootElement.AddHandler(UIElement.PointerPressedEvent,
                new PointerEventHandler(RootElement_SideButtons),
                handledEventsToo: true);
        }

        // Боковые кнопки мыши также ловим на уровне окна (по HWND) при его активации.
        Activated += (_, _) =>
            SoundyNative.Services.MouseSideButtons.Attach(
                WinRT.Interop.WindowNative.GetWindowHandle(this),
                backwards => { if (backwards) GoBack(); else GoForward(); });
        InitStandByTimers();
        OnboardingService.Initialize();
        // Only the artist's name is passed on.
        _vm.ArtistCardRequested += (s, artist) => ShowArtistCard(artist.Name);

        // Network status — MusicApiService raises StatusChanged as it learns
        // its state, we marshal the event to the UI thread.
        Services.MusicApiService.StatusChanged += (status) =>
            DispatcherQueue.TryEnqueue(() => UpdateNetworkStatusUi(status));
        // Apply current value right now so the card starts in Checking state
        // (no waiting for the first phase event).
        UpdateNetworkStatusUi(Services.MusicApiService.Status);
        Services.UpdateService.Initialize(DispatcherQueue);
        Services.UpdateService.UpdateAvailable += (ver, notes, url) =>
            DispatcherQueue.TryEnqueue(() => ShowUpdateNotification(ver, notes));

        // Подписка на готовые blur-обложки полноэкранного плеера и StandBy.
        // Установка бекграунда их *только* когда URL всё ещё текущий трек,
        // иначе юзер сменил трек пока BlurService.BlurAsync искал первый — мы
        // бы рендерили блюр от предыдущего +2s при следующей смене.
        Services.BlurService.BlurredCoverReady += (url, img) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                // The comparison is done on the UI thread against the track current at that
                // moment. A blur that finishes after a track change is dropped, and so is one when
                // CurrentTrack is null and url is not null.
                if (_vm.CurrentTrack?.CoverUrl != url) return;
                if (FsBlurredBackground is not null) FsBlurredBackground.Source = img;
                if (StandByBlurredBg is not null) StandByBlurredBg.Source = img;
            });

        // На введение: при закрытии окна аккуратно стоп запускатель — иначе WebView2
        // останется жить дальше в фонe после Closed.
        Closed += (s, e) =>
        {
            // Exceptions from closing the intro WebView are swallowed so that Closed always
            // completes.
            try { _introWebView?.Close(); } catch { }
        };

        // The flags are read on the raising thread. Work is queued only while a lyrics view is
        // open.
        _vm.AudioService.PositionChanged += (s, e) =>
        {
            if (_isLyricsOpen)
                DispatcherQueue.TryEnqueue(UpdateLiveLyrics);
            if (_isInWindowLyricsOpen)
                DispatcherQueue.TryEnqueue(UpdateInWindowLiveLyrics);
        };

        _vm.AudioService.BufferingChanged += (s, e) =>
            DispatcherQueue.TryEnqueue(UpdateCoverBufferingAnimation);
    }

    /// <summary>
    /// Returns without change if the pill has no Panel parent or the top layer is absent. Its Grid
    /// attached values are reset to the single cell 0,0 so it does not keep the row or column it
    /// had in its old grid.
    /// </summary>
    private void PromoteMiniPlayerToTopLayer()
    {
        if (PlayerPillContainer?.Parent is not Microsoft.UI.Xaml.Controls.Panel oldParent ||
            PlayerPillTopLayer == null)
        {
            return;
        }

        // A UIElement can have only one parent, so it has to be removed before the Add below.
        oldParent.Children.Remove(PlayerPillContainer);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(PlayerPillContainer, 0);
        Microsoft.UI.Xaml.Controls.Grid.SetRowSpan(PlayerPillContainer, 1);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(PlayerPillContainer, 0);
        Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(PlayerPillContainer, 1);
        PlayerPillTopLayer.Children.Add(PlayerPillContainer);
    }

    /// <summary>
    /// Idempotent: the pill is reparented only when it is not already in the top layer, and
    /// otherwise only z-index and visibility are set.
    /// </summary>
    private void KeepMiniPlayerAbovePageOverlays()
    {
        if (PlayerPillContainer == null || PlayerPillTopLayer == null)
        {
            return;
        }

        // Removal from any other parent must come first, or Add throws because the element is
        // still parented.
        if (!ReferenceEquals(PlayerPillContainer.Parent, PlayerPillTopLayer))
        {
            if (PlayerPillContainer.Parent is Microsoft.UI.Xaml.Controls.Panel oldParent)
            {
                oldParent.Children.Remove(PlayerPillContainer);
            }
            Microsoft.UI.Xaml.Controls.Grid.SetRow(PlayerPillContainer, 0);
            Microsoft.UI.Xaml.Controls.Grid.SetRowSpan(PlayerPillContainer, 1);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(PlayerPillContainer, 0);
            Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(PlayerPillContainer, 1);
            PlayerPillTopLayer.Children.Add(PlayerPillContainer);
        }

        // 1200 puts the top layer above sibling overlays with lower z-index. The pill itself is 1
        // inside that layer.
        Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(PlayerPillTopLayer, 1200);
        Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(PlayerPillContainer, 1);

        // Полноэкранный плеер уже имеет собственные элементы управления воспроизведением.
        // StandBy — автономный элемент экрана, который не накладывается на текущую панель страницы.
        if (_vm?.IsFullscreen == true ||
            _isStandByActive ||
            FullscreenOverlay?.Visibility == Visibility.Visible)
        {
            PlayerPillTopLayer.Visibility = Visibility.Collapsed;
            PlayerPillTopLayer.IsHitTestVisible = false;
            PlayerPillContainer.Visibility = Visibility.Collapsed;
            PlayerPillContainer.Opacity = 0;
            return;
        }

        // With no current track and no fullscreen or StandBy, visibility is left as it was.
        if (_vm?.CurrentTrack != null)
        {
            PlayerPillTopLayer.Visibility = Visibility.Visible;
            PlayerPillTopLayer.IsHitTestVisible = true;
            PlayerPillContainer.Visibility = Visibility.Visible;
            PlayerPillContainer.Opacity = 1;
            if (PlayerPillTrans != null) PlayerPillTrans.Y = 0;
        }
    }

    /// <summary>
    /// Created on first access and reused after that.
    /// </summary>
    private BitmapImage PlaceholderBlur => _placeholderBlur ??= new BitmapImage(new Uri("ms-appx:///Assets/Covers/placeholder_blur.jpg"));
}
