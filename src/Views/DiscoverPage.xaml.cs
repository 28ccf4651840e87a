/*
 * Builds the Discover screen in code: a shelf of artist cards, a new-release hero with a shelf of
 * further releases, four category tiles, a grid of featured genre tiles, and an overlay of
 * endlessly scrolling chip rows. Both data shelves are filled cached-first: a cached list (or
 * skeleton placeholders) is shown at once, then fresh data replaces it only when it is non-empty.
 * Card clicks either fill MainViewModel's queue through PlayList or pass a query or artist name to
 * MainWindow. Hover zoom on every card goes through AnimateScale, which keeps one storyboard per
 * transform. Marquee rows share _marqueeSbs and _isPageActive, and OnPageActivated and
 * OnPageDeactivated start and stop them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using SoundyNative.Controls;
using SoundyNative.Models;
using SoundyNative.Services;
using SoundyNative.ViewModels;
using Windows.UI;

namespace SoundyNative.Views
{
    public sealed partial class DiscoverPage : Page
    {
        /// <summary>
        /// Maps each ScaleTransform to its running zoom storyboard so a new hover animation can
        /// stop the previous one first; weak keys mean a removed card's transform does not stay
        /// alive because of this table.
        /// </summary>
        private static readonly ConditionalWeakTable<ScaleTransform, Storyboard> ScaleAnimations = new();
        /// <summary>
        /// Exposes the shared view-model singleton to the page.
        /// </summary>
        public MainViewModel ViewModel => MainViewModel.Instance;

        /// <summary>
        /// Last rendered release list; element 0 is the hero, and the hero's play and "more"
        /// buttons read it.
        /// </summary>
        private List<Track> _releases = new();
        /// <summary>
        /// Cover URL of the current hero; the BlurredCoverReady handler compares against it so a
        /// blurred image that arrives late for an earlier hero is ignored.
        /// </summary>
        private string? _heroBgUrl;

        // Теги жанров/настроений/занятий/эпох для раскрывающегося блока.
        private static readonly Dictionary<string, (string Ru, string En)[]> CategoryChips = new()
        {
            ["genres"] = new[] {
                ("Фонк", "phonk"), ("Хип-хоп", "hip hop"), ("Рэп", "rap"), ("Рок", "rock"), ("Поп", "pop"),
                ("Электроника", "electronic"), ("Хаус", "house"), ("Техно", "techno"), ("Транс", "trance"),
                ("Дабстеп", "dubstep"), ("Драм-н-бэйс", "drum and bass"), ("Джаз", "jazz"), ("Блюз", "blues"),
                ("Соул", "soul"), ("R&B", "rnb"), ("Метал", "metal"), ("Панк", "punk"), ("Инди", "indie"),
                ("Классика", "classical"), ("Регги", "reggae"), ("Кантри", "country"), ("Фолк", "folk"),
                ("Диско", "disco"), ("Lo-Fi", "lofi"), ("Трэп", "trap"), ("Дрилл", "drill"),
                ("Джампстайл", "jumpstyle"), ("Хардстайл", "hardstyle"), ("Гранж", "grunge"),
                ("Синти-поп", "synthpop"), ("Альт-рок", "alternative rock"), ("Хардкор", "hardcore"),
                ("Амбиент", "ambient"), ("Фьюжн", "fusion"), ("Ска", "ska"), ("Гэридж", "garage"),
            },
            ["moods"] = new[] {
                ("Бодрое", "upbeat energetic"), ("Спокойное", "calm chill"), ("Грустное", "sad songs"),
                ("Романтика", "romantic"), ("Агрессивное", "aggressive"), ("Меланхолия", "melancholy"),
                ("Энергия", "energy workout"), ("Расслабление", "relax"), ("Ностальгия", "nostalgia"),
                ("Мечтательное", "dreamy"), ("Тёмное", "dark"), ("Летнее", "summer vibes"),
                ("Ночное", "night drive"), ("Позитив", "happy"), ("Атмосферное", "atmospheric"),
            },
            ["activities"] = new[] {
                ("Тренировка", "workout"), ("За рулём", "driving"), ("Учёба", "study focus"),
                ("Работа", "work focus"), ("Вечеринка", "party"), ("Сон", "sleep"), ("Прогулка", "walk"),
                ("Готовка", "cooking"), ("Медитация", "meditation"), ("Гейминг", "gaming"),
                ("Фокус", "focus"), ("Дорога", "road trip"),
            },
            ["eras"] = new[] {
                ("60-е", "60s"), ("70-е", "70s"), ("80-е", "80s"), ("90-е", "90s"),
                ("2000-е", "2000s"), ("2010-е", "2010s"), ("2020-е", "2020s"), ("Ретро", "retro"),
            },
        };

        // Палитра пилюль — нейтральные тона на чёрном.
        private static readonly string[] ChipPalette = {
            "#1C1E26", "#22202E", "#1D232A", "#262024", "#1C2422", "#231F2A",
            "#20232E", "#25212E", "#1F2528", "#252220", "#1E2522", "#241F2B",
        };

        // Кнопки категорий (раскрытие раздела).
        private static readonly (string Ru, string Key, string Icon)[] Categories = {
            ("Жанры", "genres", "genres.svg"),
            ("Настроения", "moods", "moods.svg"),
            ("Занятия", "activities", "activities.svg"),
            ("Эпохи", "eras", "eras.svg"),
        };

        // Плитки жанров: подпись RU/EN и поисковый запрос.
        private static readonly (string Ru, string En, string Query)[] FeaturedGenres = {
            ("Фонк", "Phonk", "phonk"),
            ("Хип-хоп", "Hip-hop", "hip hop"),
            ("Рэп", "Rap", "rap"),
            ("Рок", "Rock", "rock"),
            ("Поп", "Pop", "pop"),
            ("Электроника", "Electronic", "electronic"),
            ("Хаус", "House", "house"),
            ("Инди", "Indie", "indie"),
            ("Трэп", "Trap", "trap"),
            ("Lo-Fi", "Lo-Fi", "lofi"),
            ("Метал", "Metal", "metal"),
            ("R&B", "R&B", "rnb"),
        };

        /// <summary>
        /// Per-row marquee state, stored in the row host's Tag so page activation code can find
        /// every row by walking GenreChipsHost's children.
        /// </summary>
        private sealed class MarqueeState
        {
            /// <summary>
            /// One copy of the row's chips; every appended copy repeats exactly this list.
            /// </summary>
            public List<(string Ru, string En)> Chips = new();
            /// <summary>
            /// Palette index the row's first chip uses; each copy starts from it so all copies have
            /// identical colors and the loop seam cannot be seen.
            /// </summary>
            public int ColorStart;
            /// <summary>
            /// Number of chip copies currently in Content; StartMarquee raises it until the row
            /// covers the viewport.
            /// </summary>
            public int Copies;
            /// <summary>
            /// When true the row scrolls right (from -width to 0) instead of left.
            /// </summary>
            public bool Reverse;
            /// <summary>
            /// Seconds taken to shift the row by exactly one copy's width.
            /// </summary>
            public double DurationSec;
            public StackPanel Content = null!;
            public Grid Host = null!;
            public TranslateTransform Tt = null!;
            /// <summary>
            /// Storyboard currently driving Tt; null when none is running, which makes the hover
            /// Pause and Resume calls no-ops.
            /// </summary>
            public Storyboard? Sb;
        }

        public DiscoverPage()
        {
            InitializeComponent();
            // Required caching keeps this instance across navigations, so the event subscriptions
            // and the built UI below are made once rather than on each visit.
            NavigationCacheMode = NavigationCacheMode.Required;

            // Language changes are queued onto the page's dispatcher before any element is
            // touched; category tiles are rebuilt because their titles, subtitles and tooltips are
            // fixed when built.
            LocalizationService.LanguageChanged += (s, e) =>
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateLanguage();
                    BuildCategoryCards();
                });

            // New recommendations reload the artist shelf; the null-conditional dispatcher skips
            // the reload when there is no dispatcher.
            RecommendationService.RecommendationsUpdated += () =>
                DispatcherQueue?.TryEnqueue(() =>
                {
                    _ = LoadArtistsAsync();
                });

            // Initial fill; both loads are started without awaiting so the constructor returns
            // while data is fetched.
            UpdateLanguage();
            BuildCategoryCards();
            _ = LoadArtistsAsync();
            _ = LoadReleasesAsync();

            // The blurred hero background can be produced after RenderReleases ran; it is applied
            // only if its URL still matches the current hero.
            SoundyNative.Services.BlurService.BlurredCoverReady += (url, img) =>
            {
                DispatcherQueue?.TryEnqueue(() =>
                {
                    if (url == _heroBgUrl) ReleaseHeroBg.Source = img;
                });
            };

            // ContentView gets the page's scroll behavior; each horizontal shelf hands wheel input
            // to ContentView and gets horizontal panning and shelf navigation of its own.
            LiquidScroll.Attach(ContentView);
            foreach (var hr in new[] { ArtistsScrollViewer, DiscoverRowScrollViewer })
            {
                LiquidScroll.ForwardWheel(hr, ContentView);
                LiquidScroll.AttachHorizontalPan(hr);
                ShelfNavigation.Attach(hr);
            }
        }

        /// <summary>
        /// Gate checked by StartMarquee; it starts false, so no marquee animates until
        /// OnPageActivated is called.
        /// </summary>
        private bool _isPageActive;

        /// <summary>
        /// Restarts the marquee of every row when the chip overlay is open; StartMarquee replaces
        /// any storyboard a row still holds.
        /// </summary>
        public void OnPageActivated()
        {
            _isPageActive = true;
            if (GenreChipsOverlay.Visibility == Visibility.Visible)
            {
                foreach (var fe in GenreChipsHost.Children.OfType<FrameworkElement>())
                    if (fe.Tag is MarqueeState ms) StartMarquee(ms);
            }
        }

        /// <summary>
        /// Stops every row's storyboard, removes it from the shared list and clears the row's
        /// reference, so nothing animates while the page is hidden.
        /// </summary>
        public void OnPageDeactivated()
        {
            _isPageActive = false;
            foreach (var fe in GenreChipsHost.Children.OfType<FrameworkElement>())
                if (fe.Tag is MarqueeState ms && ms.Sb != null)
                {
                    try { ms.Sb.Stop(); } catch { }
                    _marqueeSbs.Remove(ms.Sb);
                    ms.Sb = null;
                }
            _marqueeSbs.Clear();
        }

        /// <summary>
        /// Six skeleton blocks appear only when there is no cache and the host is empty, so a
        /// reload after RecommendationsUpdated never swaps existing cards for placeholders. An
        /// empty fresh result leaves whatever is shown in place.
        /// </summary>
        private async Task LoadArtistsAsync()
        {
            var cached = ArtistCardsService.LoadCached();
            if (cached.Count > 0) RenderArtists(cached);
            else if (ArtistCardsHost.Children.Count == 0)
                for (int i = 0; i < 6; i++)
                    ArtistCardsHost.Children.Add(Skeleton.Block(ArtistW, ArtistH, 24));

            // Card data is requested for the names in the view model's popular-artist list.
            var fresh = await ArtistCardsService.GetAsync(
                ViewModel.PopularArtists.Select(a => a.Name));
            if (fresh.Count > 0) RenderArtists(fresh);
        }

        private void RenderArtists(List<ArtistCardInfo> cards)
        {
            // Clearing first also removes the skeleton placeholders.
            ArtistCardsHost.Children.Clear();
            foreach (var a in cards) ArtistCardsHost.Children.Add(CreateArtistCard(a));
        }

        /// <summary>
        /// Card size in pixels; it also sets the cover size argument and the zoom center in
        /// CreateArtistCard.
        /// </summary>
        private const double ArtistW = 214, ArtistH = 288;

        private FrameworkElement CreateArtistCard(ArtistCardInfo a)
        {
            // Only the photo gets the zoom transform, so on hover the image scales inside the card
            // while the text, badge and button stay put.
            var photo = CoverCacheService.NewCover(a.Img, (int)ArtistW, Stretch.UniformToFill, true);
            photo.Width = ArtistW; photo.Height = ArtistH;
            // Center set to half the fixed card size (107, 144) so scaling grows from the middle.
            var zoom = new ScaleTransform { CenterX = ArtistW / 2, CenterY = ArtistH / 2 };
            photo.RenderTransform = zoom;

            // Dark scrim starting 35% down the card: fully transparent at that point, alpha 235
            // black at the bottom edge, behind the name and subtitle.
            var scrim = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new Windows.Foundation.Point(0.5, 0.35),
                    EndPoint = new Windows.Foundation.Point(0.5, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = Color.FromArgb(0, 0, 0, 0), Offset = 0 },
                        new GradientStop { Color = Color.FromArgb(235, 0, 0, 0), Offset = 1 },
                    },
                },
            };

            // A release dated within the last 21 days marks the card as fresh and adds the "Новое"
            // badge.
            var fresh = IsRecent(a.LatestDate, 21);
            // With a known latest title the subtitle reads type label, quoted title and release
            // label; a throwaway Track carries the date into ReleaseLabel, with an empty string
            // when the date is null. Otherwise the fan-count label is shown.
            var sub = a.LatestTitle != null
                ? $"{ArtistCardsService.TypeLabel(a.LatestType)} «{a.LatestTitle}» · {HomeFeedService.ReleaseLabel(new Track { ReleaseDate = a.LatestDate ?? "" })}"
                : ArtistCardsService.FansLabel(a.Fans);

            var nameTb = new TextBlock
            {
                Text = a.Name,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 21, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            ArtistNavigation.SetIsEnabled(nameTb, true);

            // The 64-pixel right margin keeps text clear of the 42-pixel play button and its
            // 16-pixel right margin.
            var meta = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(18, 0, 64, 18),
                Spacing = 3,
                Children =
                {
                    nameTb,
                    new TextBlock
                    {
                        Text = sub, Foreground = new SolidColorBrush(Color.FromArgb(255, 199, 199, 204)),
                        FontSize = 12,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxLines = 2, TextWrapping = TextWrapping.Wrap,
                    },
                },
            };

            var content = new Grid
            {
                Width = ArtistW, Height = ArtistH,
                CornerRadius = new CornerRadius(24),
                Background = Skeleton.Static,
                Children = { photo, scrim, meta },
            };
            // The badge sits top-left with a 14-pixel inset.
            if (fresh)
            {
                content.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Colors.White),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 9, 4),
                    Margin = new Thickness(14),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = "Новое", Foreground = new SolidColorBrush(Colors.Black),
                        FontSize = 10.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                        CharacterSpacing = 60,
                    },
                });
            }

            var playBtn = new Button
            {
                Width = 42, Height = 42,
                CornerRadius = new CornerRadius(21),
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 16, 18),
                Content = new SfIcon
                {
                    Symbol = SfSymbol.Play, Size = 15,
                    Foreground = new SolidColorBrush(Colors.Black),
                    Margin = new Thickness(2, 0, 0, 0),
                },
            };
            // The round play button starts playback; clicking anywhere else on the card opens the
            // artist card instead.
            playBtn.Click += async (_, _) => await PlayArtistAsync(a);
            content.Children.Add(playBtn);

            var card = new Button
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(24),
                BorderBrush = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                Background = new SolidColorBrush(Colors.Transparent),
                Content = content,
            };
            // Zoom is reset before the artist card opens so the card does not stay enlarged.
            card.Click += (_, _) =>
            {
                AnimateScale(zoom, 1);
                MainWindow.Current?.ShowArtistCard(a.Name);
            };
            // Pointer leave, release, cancel and capture loss all return the photo to scale 1, so
            // a card does not stay zoomed after any way the pointer interaction ends.
            card.PointerEntered += (_, _) => AnimateScale(zoom, 1.06);
            card.PointerExited += (_, _) => AnimateScale(zoom, 1);
            card.PointerReleased += (_, _) => AnimateScale(zoom, 1);
            card.PointerCanceled += (_, _) => AnimateScale(zoom, 1);
            card.PointerCaptureLost += (_, _) => AnimateScale(zoom, 1);
            return card;
        }

        /// <summary>
        /// Builds a queue from the artist's latest track (if it passes the niche filter) plus up to
        /// 20 search results that pass the filter, whose normalized artist contains the normalized
        /// name, and whose Id is not already queued. Example: latest track plus 30 matches gives 21
        /// tracks.
        /// </summary>
        private async Task PlayArtistAsync(ArtistCardInfo a)
        {
            var queue = new List<Track>();
            if (a.LatestTrack != null && WaveService.IsNicheDiscoveryCandidate(a.LatestTrack))
                queue.Add(a.LatestTrack);
            try
            {
                var key = WaveService.NormalizeKey(a.Name);
                var more = await MusicApiService.SearchAsync(a.Name, "all");
                queue.AddRange(more
                    .Where(t => WaveService.IsNicheDiscoveryCandidate(t)
                        && WaveService.NormalizeKey(t.Artist).Contains(key)
                        && !queue.Any(x => x.Id == t.Id))
                    .Take(20));
            }
            catch { }

            // With nothing to play, the artist's name is opened in search instead.
            if (queue.Count > 0)
                PlayList(queue, 0);
            else
                MainWindow.Current?.OpenSearch(a.Name);
        }

        // ---- Новые релизы ----

        private async Task LoadReleasesAsync()
        {
            // Cached releases are filtered by the niche filter; seven skeleton cards appear only
            // when nothing is cached and the host is empty, and fresh data replaces the view only
            // when non-empty.
            var cached = HomeFeedService.LoadCached("releases")
                .Where(WaveService.IsNicheDiscoveryCandidate).ToList();
            if (cached.Count > 0) RenderReleases(cached);
            else if (ReleaseCardsHost.Children.Count == 0)
                for (int i = 0; i < 7; i++)
                    ReleaseCardsHost.Children.Add(Skeleton.Card(170, seed: i));
            var fresh = (await HomeFeedService.GetReleasesAsync()).Where(WaveService.IsNicheDiscoveryCandidate).ToList();
            if (fresh.Count > 0) RenderReleases(fresh);
        }

        /// <summary>
        /// Callers pass only non-empty lists, since list[0] is read unguarded. Element 0 becomes
        /// the hero and elements from index 1 become cards.
        /// </summary>
        private void RenderReleases(List<Track> list)
        {
            _releases = list;
            var hero = list[0];
            ReleaseHero.Visibility = Visibility.Visible;
            CoverCacheService.SetCover(ReleaseHeroCover, hero.CoverUrl, 236);
            // The URL is recorded before the blurred cover is requested, so a BlurredCoverReady
            // event for this cover matches it.
            _heroBgUrl = hero.CoverUrl;
            ReleaseHeroBg.Source = string.IsNullOrWhiteSpace(hero.CoverUrl) ? null
                : BlurService.GetBlurredCover(hero.CoverUrl); // null на первом проходе → дорисуется позже
            var dt = HomeFeedService.ReleaseLabel(hero);
            ReleaseHeroLabel.Text = "Новый релиз" + (dt != null ? $" · {dt}" : "");
            // The album name is preferred, with the track title as fallback when it is blank.
            ReleaseHeroTitle.Text = string.IsNullOrWhiteSpace(hero.Album) ? hero.Title : hero.Album;
            ReleaseHeroArtist.Text = hero.Artist;
            // Only the first comma-separated artist is used, e.g. "A, B" gives "A".
            ReleaseHeroMoreText.Text = $"ещё от {hero.Artist.Split(',')[0].Trim()}";

            ReleaseCardsHost.Children.Clear();
            for (int i = 1; i < list.Count; i++)
                ReleaseCardsHost.Children.Add(CreateReleaseCard(list, i));
        }

        private FrameworkElement CreateReleaseCard(List<Track> list, int index)
        {
            // Each card keeps the whole list and its own index, so clicking queues the full list
            // including the hero and starts at this card.
            var t = list[index];
            var cover = CoverCacheService.NewCover(t.CoverUrl, 170, Stretch.UniformToFill, true);
            cover.Width = cover.Height = 170;
            var coverGrid = new Grid
            {
                Width = 170, Height = 170, CornerRadius = new CornerRadius(16),
                Children = { cover },
            };
            // Source, FLAC and AI badges are overlaid on the cover grid.
            SourceBadge.AddCorner(coverGrid, t.Source);
            TrackFormatBadge.AddFlac(coverGrid, t);
            TrackFormatBadge.AddAi(coverGrid, t);
            var dt = HomeFeedService.ReleaseLabel(t);
            var artistTb = new TextBlock { Text = t.Artist, Foreground = new SolidColorBrush(Color.FromArgb(255,161,161,166)), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            SoundyNative.Controls.ArtistNavigation.SetIsEnabled(artistTb, true);
            var meta = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = string.IsNullOrWhiteSpace(t.Album) ? t.Title : t.Album,
                        Foreground = new SolidColorBrush(Colors.White), FontSize = 13.5,
                        FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                        TextTrimming = TextTrimming.CharacterEllipsis },
                    artistTb,
                    new TextBlock { Text = dt ?? "",
                        Foreground = new SolidColorBrush(Color.FromArgb(255,110,110,115)), FontSize = 11.5 },
                },
            };
            var btn = new Button
            {
                Width = 170, Padding = new Thickness(0), BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Colors.Transparent),
                Content = new StackPanel { Spacing = 10, Children = { coverGrid, meta } },
            };
            btn.Click += (_, _) => PlayList(list, index);
            return btn;
        }

        private void ReleaseHeroPlay_Click(object sender, RoutedEventArgs e)
        {
            // Plays from the hero, which is element 0 of the queued list.
            if (_releases.Count > 0) PlayList(_releases, 0);
        }

        private void ReleaseHeroMore_Click(object sender, RoutedEventArgs e)
        {
            // Opens search for the hero's first listed artist, split the same way as the "more"
            // label.
            if (_releases.Count > 0)
                MainWindow.Current?.OpenSearch(_releases[0].Artist.Split(',')[0].Trim());
        }

        /// <summary>
        /// Replaces the whole playback queue with the list, then plays list[index]; the index must
        /// be within the list.
        /// </summary>
        private void PlayList(List<Track> list, int index)
        {
            var vm = MainViewModel.Instance;
            vm.Queue.Clear();
            foreach (var t in list) vm.Queue.Add(t);
            vm.PlayTrack(list[index]);
        }

        /// <summary>
        /// Compares calendar dates only. Example: a date 10 days ago with days = 21 gives 10 ≤ 21,
        /// true; a future date gives a negative difference and is also true. Null or unparsable
        /// input returns false.
        /// </summary>
        private static bool IsRecent(string? date, int days)
        {
            if (DateTime.TryParse(date, out var d))
                return (DateTime.Today - d.Date).TotalDays <= days;
            return false;
        }

        /// <summary>
        /// Animates ScaleX and ScaleY to the target over 380 ms with cubic ease-out, starting from
        /// the current value since no From is set; repeated hover events simply retarget the
        /// transform.
        /// </summary>
        private static void AnimateScale(ScaleTransform st, double to)
        {
            // Остановить существующую анимацию для этого ScaleTransform
            if (ScaleAnimations.TryGetValue(st, out var oldSb))
            {
                // Stopping the previous storyboard prevents two animations fighting over the same
                // transform.
                oldSb.Stop();
                ScaleAnimations.Remove(st);
            }
            const double dur = 380;
            var sb = new Storyboard();
            foreach (var prop in new[] { "ScaleX", "ScaleY" })
            {
                var da = new DoubleAnimation
                {
                    To = to, Duration = TimeSpan.FromMilliseconds(dur),
                    EnableDependentAnimation = true,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                };
                Storyboard.SetTarget(da, st);
                Storyboard.SetTargetProperty(da, prop);
                sb.Children.Add(da);
            }
            // Сохранить новый Storyboard
            ScaleAnimations.Add(st, sb);

            // Completion of a storyboard that was replaced returns early, so it cannot overwrite
            // the newer target.
            sb.Completed += (_, _) =>
            {
                if (!ScaleAnimations.TryGetValue(st, out var currentSb) || currentSb != sb)
                    return;
                // Stop releases the animated values, so the target is then written directly to
                // keep the final scale, and the table entry is dropped.
                sb.Stop();
                st.ScaleX = to;
                st.ScaleY = to;
                ScaleAnimations.Remove(st);
            };
            sb.Begin();
        }

        // ---- категории + развёртывание раздела (жанры/настроения/занятия/эпохи) ----

        private void BuildCategoryCards()
        {
            // Tiles are localized by checking the language code for "EN"; every other value uses
            // Russian.
            bool en = LocalizationService.CurrentLanguage == "EN";
            // Children and columns are both cleared because this runs again on every language
            // change; without it, columns would pile up.
            CategoryTiles.Children.Clear();
            CategoryTiles.ColumnDefinitions.Clear();
            // One equal star column per category, four in all.
            for (int col = 0; col < Categories.Length; col++)
            {
                CategoryTiles.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                });
                var (ru, key, icon) = Categories[col];
                // English titles come from the key; an unknown key falls back to the Russian
                // title.
                string title = en ? key switch { "genres" => "Genres", "moods" => "Moods",
                    "activities" => "Activities", "eras" => "Eras", _ => ru } : ru;
                // Subtitle counts the category's chips, e.g. "eras" has 8 entries, giving "8
                // collections".
                int count = CategoryChips.TryGetValue(key, out var cch) ? cch.Length : 0;
                string sub = en ? $"{count} collections" : $"{count} подборок";
                string tip = en ? $"Open {title.ToLowerInvariant()}" : $"Открыть раздел «{title.ToLowerInvariant()}»";
                var tile = MakeCategoryTile(title, sub, icon, tip, () => OpenGenreChips(key, title));
                Grid.SetColumn(tile, col);
                CategoryTiles.Children.Add(tile);
            }

            // Featured genres are laid out six per row; a new row starts whenever i % 6 == 0, so
            // 12 genres make two rows.
            GenresContainer.Children.Clear();
            Grid? row = null;
            for (int i = 0; i < FeaturedGenres.Length; i++)
            {
                if (i % 6 == 0)
                {
                    row = new Grid { ColumnSpacing = 12 };
                    for (int c = 0; c < 6; c++)
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    GenresContainer.Children.Add(row);
                }
                var (ru, name, query) = FeaturedGenres[i];
                string label = en ? name : ru;
                string tip = en ? $"Find {label}" : $"Найти «{label}»";
                var tile = MakeGenreTile(label, query, tip);
                Grid.SetColumn(tile, i % 6);
                // row is never null here because index 0 always creates the first row.
                row!.Children.Add(tile);
            }
        }

        /// <summary>
        /// The visible Border sits inside a transparent Button that supplies click, tooltip and
        /// zoom; hover swaps in lighter background and border colors and scales to 1.018.
        /// </summary>
        private FrameworkElement MakeCategoryTile(string title, string subtitle, string icon, string tooltip, Action onClick)
        {
            var card = new Border
            {
                Height = 142, CornerRadius = new CornerRadius(17),
                Background = new SolidColorBrush(ParseHex("#101010")),
                BorderBrush = new SolidColorBrush(ParseHex("#242428")),
                BorderThickness = new Thickness(1),
            };

            // Badge (top-right) and text (bottom-left) share one Grid cell and are kept apart by
            // alignment alone.
            var content = new Grid { Margin = new Thickness(16) };
            var badge = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(ParseHex("#1A1A1D")),
                BorderBrush = new SolidColorBrush(ParseHex("#2B2B30")),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new Image
                {
                    Source = new SvgImageSource(new Uri($"ms-appx:///Assets/Categories/{icon}")),
                    Width = 19, Height = 19, Opacity = 0.88,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            content.Children.Add(badge);

            var text = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Left,
                Spacing = 3,
                MaxWidth = 260,
            };
            text.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 21, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            text.Children.Add(new TextBlock
            {
                Text = subtitle,
                Foreground = new SolidColorBrush(ParseHex("#9C9CA3")),
                FontSize = 12.5,
            });
            content.Children.Add(text);
            card.Child = content;

            // No numeric center is set because the tile's size is not known when it is built;
            // RenderTransformOrigin at (0.5, 0.5) centers the zoom instead.
            var zoom = new ScaleTransform();
            var btn = new Button
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Colors.Transparent),
                CornerRadius = card.CornerRadius,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = card,
                RenderTransform = zoom,
                RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            };
            ToolTipService.SetToolTip(btn, tooltip);
            btn.PointerEntered += (_, _) =>
            {
                card.Background = new SolidColorBrush(ParseHex("#171719"));
                card.BorderBrush = new SolidColorBrush(ParseHex("#3A3A40"));
                AnimateScale(zoom, 1.018);
            };
            btn.PointerExited += (_, _) =>
            {
                card.Background = new SolidColorBrush(ParseHex("#101010"));
                card.BorderBrush = new SolidColorBrush(ParseHex("#242428"));
                AnimateScale(zoom, 1);
            };
            btn.PointerReleased += (_, _) => AnimateScale(zoom, 1);
            btn.PointerCanceled += (_, _) => AnimateScale(zoom, 1);
            btn.PointerCaptureLost += (_, _) => AnimateScale(zoom, 1);
            // The zoom is reset before the callback opens the chip overlay.
            btn.Click += (_, _) =>
            {
                AnimateScale(zoom, 1);
                onClick();
            };
            return btn;
        }

        /// <summary>
        /// Same layout pattern as category tiles, smaller: title in a star column and a chevron in
        /// an auto column, hover scale 1.015, and a click opens search with the tile's query.
        /// </summary>
        private FrameworkElement MakeGenreTile(string title, string query, string tooltip)
        {
            var card = new Border
            {
                Height = 54, CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(ParseHex("#111111")),
                BorderBrush = new SolidColorBrush(ParseHex("#242428")),
                BorderThickness = new Thickness(1),
            };
            var content = new Grid { Margin = new Thickness(14, 0, 12, 0) };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = new SolidColorBrush(ParseHex("#E8E8EA")),
                FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var arrow = new SfIcon
            {
                Symbol = SfSymbol.ChevronRight, Size = 13,
                Foreground = new SolidColorBrush(ParseHex("#77777F")),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(arrow, 1);
            content.Children.Add(arrow);
            card.Child = content;

            var zoom = new ScaleTransform();
            var btn = new Button
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Colors.Transparent),
                CornerRadius = card.CornerRadius,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = card,
                RenderTransform = zoom,
                RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            };
            ToolTipService.SetToolTip(btn, tooltip);
            btn.PointerEntered += (_, _) =>
            {
                card.Background = new SolidColorBrush(ParseHex("#19191B"));
                card.BorderBrush = new SolidColorBrush(ParseHex("#39393E"));
                AnimateScale(zoom, 1.015);
            };
            btn.PointerExited += (_, _) =>
            {
                card.Background = new SolidColorBrush(ParseHex("#111111"));
                card.BorderBrush = new SolidColorBrush(ParseHex("#242428"));
                AnimateScale(zoom, 1);
            };
            btn.PointerReleased += (_, _) => AnimateScale(zoom, 1);
            btn.PointerCanceled += (_, _) => AnimateScale(zoom, 1);
            btn.PointerCaptureLost += (_, _) => AnimateScale(zoom, 1);
            btn.Click += (_, _) =>
            {
                AnimateScale(zoom, 1);
                MainWindow.Current?.OpenSearch(query);
            };
            return btn;
        }

        /// <summary>
        /// The title is set before the key check, so an unknown key changes the title but does not
        /// open the overlay.
        /// </summary>
        private void OpenGenreChips(string key, string title)
        {
            TxtGenreChipsTitle.Text = title;
            if (!CategoryChips.TryGetValue(key, out var chips)) return;
            BuildChips(chips);
            // The overlay becomes visible before the fade so its rows can load and measure; their
            // Loaded and SizeChanged handlers start the marquees.
            GenreChipsOverlay.Visibility = Visibility.Visible;
            var sb = new Storyboard();
            // Fades opacity from 0 to 1 over 220 ms.
            var fadeIn = new DoubleAnimation
            {
                From = 0, To = 1,
                Duration = TimeSpan.FromMilliseconds(220),
                EnableDependentAnimation = true,
            };
            Storyboard.SetTarget(fadeIn, GenreChipsOverlay);
            Storyboard.SetTargetProperty(fadeIn, "Opacity");
            sb.Children.Add(fadeIn);
            sb.Begin();
        }

        /// <summary>
        /// Fades out from the current opacity over 180 ms; only when the fade ends is the overlay
        /// collapsed and every marquee storyboard stopped.
        /// </summary>
        private void CloseGenreChips_Click(object sender, RoutedEventArgs e)
        {
            var sb = new Storyboard();
            var fadeOut = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(180),
                EnableDependentAnimation = true,
            };
            Storyboard.SetTarget(fadeOut, GenreChipsOverlay);
            Storyboard.SetTargetProperty(fadeOut, "Opacity");
            sb.Completed += (s, ev) =>
            {
                GenreChipsOverlay.Visibility = Visibility.Collapsed;
                foreach (var m in _marqueeSbs) { try { m.Stop(); } catch { } }
                _marqueeSbs.Clear();
            };
            sb.Children.Add(fadeOut);
            sb.Begin();
        }

        /// <summary>
        /// Every running marquee storyboard, so closing, rebuilding or deactivating can stop them
        /// all at once.
        /// </summary>
        private readonly List<Storyboard> _marqueeSbs = new();

        /// <summary>
        /// Stops existing marquees and clears old rows, then deals chips round-robin into four
        /// rows, chip i going to row i % 4. Example: 15 moods give rows of 4, 4, 4 and 3; 8 eras
        /// give 2 each.
        /// </summary>
        private void BuildChips(IList<(string Ru, string En)> chips)
        {
            foreach (var m in _marqueeSbs) { try { m.Stop(); } catch { } }
            _marqueeSbs.Clear();
            GenreChipsHost.Children.Clear();
            var rows = new List<(string, string)>[4];
            for (int i = 0; i < 4; i++) rows[i] = new List<(string, string)>();
            for (int i = 0; i < chips.Count; i++) rows[i % 4].Add(chips[i]);
            // Seconds per one-copy shift for rows 0 to 3, so neighbouring rows move at different
            // speeds.
            var durations = new[] { 42.0, 30.0, 54.0, 22.0 };
            int colorIdx = 0;
            for (int r = 0; r < 4; r++)
            {
                // With fewer than four chips, the empty rows are skipped.
                if (rows[r].Count == 0) continue;
                // Odd rows scroll in reverse; colorIdx is passed by reference so palette colors
                // continue from row to row.
                GenreChipsHost.Children.Add(CreateMarqueeRow(rows[r], r % 2 == 1, durations[r % durations.Length], ref colorIdx));
            }
        }

        /// <summary>
        /// Adds one copy of the chips, colors cycling through the 12-color palette from colorStart.
        /// </summary>
        private void AppendMarqueeCopy(StackPanel content, List<(string Ru, string En)> chips, int colorStart)
        {
            int ci = colorStart;
            foreach (var (ru, query) in chips)
            {
                var color = ChipPalette[ci % ChipPalette.Length];
                content.Children.Add(MakeChip(ru, query, color));
                ci++;
            }
        }

        /// <summary>
        /// Starts with two copies so child index chips.Count exists and one copy's width can be
        /// measured.
        /// </summary>
        private FrameworkElement CreateMarqueeRow(List<(string Ru, string En)> chips, bool reverse,
                                                  double durationSec, ref int colorIndex)
        {
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            int colorStart = colorIndex;

            var state = new MarqueeState
            {
                Chips = chips, ColorStart = colorStart,
                Copies = 0, Reverse = reverse, DurationSec = durationSec,
                Content = content, Tt = new TranslateTransform(),
            };
            content.RenderTransform = state.Tt;

            for (int i = 0; i < 2; i++) { AppendMarqueeCopy(content, chips, colorStart); state.Copies++; }
            // Advances the shared color index by one copy. Example: a row starting at 0 with 4
            // chips leaves the next row starting at 4.
            colorIndex = colorStart + chips.Count;

            var host = new Grid
            {
                Height = 48,
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            host.Children.Add(content);
            state.Host = host;
            host.Tag = state;
            // The clip is redrawn to the host's current size so overflowing copies stay hidden,
            // and the marquee is restarted for the new width.
            host.SizeChanged += (s, e) =>
            {
                host.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
                {
                    Rect = new Windows.Foundation.Rect(0, 0, host.ActualWidth, host.ActualHeight),
                };
                StartMarquee(state);
            };
            content.Loaded += (s, e) => StartMarquee(state);
            // Hovering a row pauses its scroll; leaving resumes it.
            host.PointerEntered += (s, e) =>
            {
                try { state.Sb?.Pause(); } catch { }
            };
            host.PointerExited += (s, e) =>
            {
                try { state.Sb?.Resume(); } catch { }
            };
            return host;
        }

        /// <summary>
        /// Does nothing unless the page is active and the overlay is visible; that return also ends
        /// any pending retry loop.
        /// </summary>
        private void StartMarquee(MarqueeState st)
        {
            if (!_isPageActive || GenreChipsOverlay.Visibility != Visibility.Visible)
                return;

            // One copy's width, spacing included, is the X offset of the first chip of the second
            // copy within the content panel.
            double setWidth = 0;
            try
            {
                int n = st.Chips.Count;
                if (st.Content.Children.Count > n)
                {
                    if (st.Content.Children[n] is FrameworkElement sep)
                    {
                        var p = sep.TransformToVisual(st.Content).TransformPoint(new Windows.Foundation.Point(0, 0));
                        setWidth = p.X;
                    }
                }
            }
            catch { }

            // Zero or near-zero width means layout has not run yet; the call is re-queued at low
            // priority until it has.
            if (setWidth <= 1)
            {
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => StartMarquee(st));
                return;
            }

            // A host not yet measured is treated as 1920 pixels wide.
            double viewport = st.Host.ActualWidth;
            if (viewport <= 1) viewport = 1920;
            // Enough copies to cover the viewport plus two spare. Example: viewport 1200, copy
            // width 500 gives ceil(2.4) = 3, plus 2 = 5 copies.
            int target = (int)Math.Ceiling(viewport / setWidth) + 2;
            if (target < 2) target = 2;

            bool added = false;
            while (st.Copies < target)
            {
                AppendMarqueeCopy(st.Content, st.Chips, st.ColorStart);
                st.Copies++;
                added = true;
            }
            // New copies change layout, so the animation is started on a later pass once they are
            // measured.
            if (added)
            {
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => StartMarquee(st));
                return;
            }

            // A row keeps at most one storyboard; the old one is stopped and dropped from the
            // shared list.
            if (st.Sb != null)
            {
                try { st.Sb.Stop(); } catch { }
                _marqueeSbs.Remove(st.Sb);
            }
            // Shifting by exactly one copy width and repeating means the jump back at each loop
            // lands on an identical copy, so the scroll looks continuous.
            double drift = setWidth;
            var anim = new DoubleAnimation
            {
                From = st.Reverse ? -drift : 0,
                To = st.Reverse ? 0 : -drift,
                Duration = TimeSpan.FromSeconds(st.DurationSec),
                RepeatBehavior = RepeatBehavior.Forever,
                EnableDependentAnimation = true,
            };
            var sb = new Storyboard();
            Storyboard.SetTarget(anim, st.Tt);
            Storyboard.SetTargetProperty(anim, "X");
            sb.Children.Add(anim);
            st.Sb = sb;
            _marqueeSbs.Add(sb);
            sb.Begin();
        }

        /// <summary>
        /// Resting background is the palette color at alpha 220; hover uses one fixed color for
        /// every chip. The search query is stored in Tag for Chip_Click.
        /// </summary>
        private FrameworkElement MakeChip(string label, string query, string colorHex)
        {
            var baseColor = ParseHex(colorHex);
            var defaultBg = new SolidColorBrush(Windows.UI.Color.FromArgb(220, baseColor.R, baseColor.G, baseColor.B));
            var defaultBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255));
            var hoverBg = new SolidColorBrush(Windows.UI.Color.FromArgb(240, 48, 52, 68));
            var hoverBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(90, 255, 255, 255));

            var btn = new Button
            {
                Background = defaultBg,
                BorderBrush = defaultBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(18, 9, 18, 10),
                Tag = query,
                Content = new TextBlock
                {
                    Text = label,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(235, 240, 245, 255)),
                    FontSize = 14,
                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                },
            };
            btn.PointerEntered += (s, e) =>
            {
                btn.Background = hoverBg;
                btn.BorderBrush = hoverBorder;
            };
            btn.PointerExited += (s, e) =>
            {
                btn.Background = defaultBg;
                btn.BorderBrush = defaultBorder;
            };
            btn.Click += Chip_Click;
            return btn;
        }

        /// <summary>
        /// The overlay starts fading out before search opens.
        /// </summary>
        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string query)
            {
                CloseGenreChips_Click(sender, e);
                MainWindow.Current?.OpenSearch(query);
            }
        }

        /// <summary>
        /// Reads the first six hex digits after any leading '#' and forces alpha to 255, e.g.
        /// "#101010" gives (16, 16, 16); strings with fewer than six digits make Substring throw.
        /// </summary>
        private static Windows.UI.Color ParseHex(string hex)
        {
            hex = hex.TrimStart('#');
            byte r = System.Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = System.Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = System.Convert.ToByte(hex.Substring(4, 2), 16);
            return Windows.UI.Color.FromArgb(255, r, g, b);
        }
        /// <summary>
        /// Opens search with the clicked button's Tag when the Tag is a string.
        /// </summary>
        private void Genre_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string query)
                MainWindow.Current?.OpenSearch(query);
        }

        /// <summary>
        /// The header text comes from LocalizationService; the three section titles are picked
        /// directly by the "EN" check.
        /// </summary>
        private void UpdateLanguage()
        {
            bool en = LocalizationService.CurrentLanguage == "EN";
            TxtDiscoverHeader.Text = LocalizationService.Get("Discover");
            TxtPopularArtists.Text = en ? "Your artists" : "Ваши артисты";
            TxtNewReleases.Text = en ? "New releases" : "Новые релизы";
            TxtGenresMoods.Text = en ? "Explore categories" : "Категории";
        }

        private void ArtistItem_Click(object sender, RoutedEventArgs e)
        {
            // Opens the artist card for a button whose Tag is the artist's name.
            if (sender is Button btn && btn.Tag is string name) MainWindow.Current?.ShowArtistCard(name);
        }

        private void TrackItem_Click(object sender, RoutedEventArgs e)
        {
            // Plays or toggles the track stored in the button's Tag.
            if (sender is Button btn && btn.Tag is Track track)
            {
                MainViewModel.Instance.PlayOrToggleTrack(track);
            }
        }

        private void PlayTrack_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string id)
            {
                // Looks the Id up in MockDataService's track list; an unknown Id does nothing.
                var track = MockDataService.Tracks.FirstOrDefault(t => t.Id == id);
                if (track != null)
                {
                    MainViewModel.Instance.PlayOrToggleTrack(track);
                }
            }
        }

        private void Artist_Click(object sender, RoutedEventArgs e)
        {
            // Navigates to the "Library" section regardless of which artist was clicked.
            MainWindow.Current?.NavigateTo("Library");
        }
    }
}
