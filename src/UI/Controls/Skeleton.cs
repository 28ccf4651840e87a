/*
 * Builds grey placeholder shapes that shimmer while content loads, and tracks each cover image as
 * Loading, Loaded or Empty. All shimmer blocks share one gradient brush, and a single dispatcher
 * timer slides that brush's transform, so every placeholder sweeps in step. The timer runs while a
 * reference count is above zero. Track adds to the count while an element is loaded, and an image
 * adds to it while it is loading and in the tree. For an Image, the shimmer or a flat brush is
 * painted on its parent Border or Panel. The parent's first background is restored once the image
 * arrives.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace SoundyNative.Controls
{
    public static class Skeleton
    {
        public static readonly Color BaseColor = Color.FromArgb(255, 22, 22, 27);
        private static readonly Color HighlightColor = Color.FromArgb(255, 42, 42, 49);

        private static LinearGradientBrush? _shimmer;
        private static TranslateTransform? _sweep;
        private static SolidColorBrush? _static;
        /// <summary>
        /// Set once when the class initializes, so the sweep phase follows elapsed time and not the
        /// moment the timer last restarted.
        /// </summary>
        private static DateTime _start = DateTime.UtcNow;

        /// <summary>
        /// Created lazily, and the transform is kept so the timer can move it. Because it is a
        /// RelativeTransform, its offset is in brush-relative units, where 1 is the full width.
        /// </summary>
        public static Brush Shimmer
        {
            get
            {
                if (_shimmer == null)
                {
                    _sweep = new TranslateTransform();
                    var b = new LinearGradientBrush
                    {
                        StartPoint = new Windows.Foundation.Point(0, .2),
                        EndPoint = new Windows.Foundation.Point(1, .8),
                        RelativeTransform = _sweep
                    };
                    b.GradientStops.Add(new GradientStop { Color = BaseColor, Offset = 0.0 });
                    b.GradientStops.Add(new GradientStop { Color = BaseColor, Offset = .35 });
                    b.GradientStops.Add(new GradientStop { Color = HighlightColor, Offset = .5 });
                    b.GradientStops.Add(new GradientStop { Color = BaseColor, Offset = .65 });
                    b.GradientStops.Add(new GradientStop { Color = BaseColor, Offset = 1.0 });
                    _shimmer = b;
                }
                return _shimmer;
            }
        }

        public static Brush Static => _static ??= new SolidColorBrush(BaseColor);

        private static int _active;
        private static DispatcherQueueTimer? _timer;

        /// <summary>
        /// Each call adds one to the count. The first call on a thread with a dispatcher queue
        /// creates the timer, which ticks about 60 times a second.
        /// </summary>
        private static void Acquire()
        {
            _active++;
            if (_timer != null) return;
            var dq = DispatcherQueue.GetForCurrentThread();
            if (dq == null) return;
            // Makes sure the brush and its transform exist before the first tick.
            _ = Shimmer;
            _timer = dq.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(16);
            _timer.Tick += (s, e) =>
            {
                // t runs from 0 to 1 every 1300 ms, so X moves from -1.1 to 1.1 and carries the
                // highlight band from beyond the left edge to beyond the right. At t = 0.5, X is 0
                // and the highlight is centred.
                double t = (DateTime.UtcNow - _start).TotalMilliseconds % 1300 / 1300;
                if (_sweep != null) _sweep.X = -1.1 + t * 2.2;
            };
            _timer.Start();
        }

        private static void Release()
        {
            // The timer stops when the count reaches zero. Resetting the count to zero also clears
            // any value that went below it.
            if (--_active > 0 || _timer == null) return;
            _active = 0;
            _timer.Stop();
            _timer = null;
        }

        /// <summary>
        /// The captured flag lets each element hold at most one count. A second Loaded without an
        /// Unloaded adds nothing, and an Unloaded with no earlier Loaded releases nothing.
        /// </summary>
        public static T Track<T>(T element) where T : FrameworkElement
        {
            bool counted = false;
            element.Loaded += (s, e) => { if (!counted) { counted = true; Acquire(); } };
            element.Unloaded += (s, e) => { if (counted) { counted = false; Release(); } };
            return element;
        }

        public static Border Block(double width, double height, double radius = 6)
        {
            return Track(new Border
            {
                Width = width,
                Height = height,
                CornerRadius = new CornerRadius(radius),
                Background = Shimmer,
                HorizontalAlignment = HorizontalAlignment.Left
            });
        }

        /// <summary>
        /// Builds a square cover block and two text bars whose widths vary with seed. For width 160
        /// and seed 4, 4 % 3 = 1 gives 0.7 × 160 = 112, and 4 % 2 = 0 gives 80.
        /// </summary>
        public static StackPanel Card(double width = 160, int seed = 0)
        {
            return new StackPanel
            {
                Width = width,
                Spacing = 8,
                Margin = new Thickness(0, 0, 4, 0),
                Children = {
                    Block(width, width, radius: 14),
                    Block(width * (0.8 - (seed % 3) * .1), 13, 4),
                    Block(width * (0.5 + (seed % 2) * .1), 11, 4)
                }
            };
        }

        public static StackPanel TrackRows(int count, double coverSize = 44, double spacing = 6)
        {
            var stack = new StackPanel { Spacing = spacing };
            for (int i = 0; i < count; i++)
            {
                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    Padding = new Thickness(8, 4, 8, 4)
                };
                row.Children.Add(Block(coverSize, coverSize, 8));
                var text = new StackPanel { Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
                // The widths vary by index but come out the same on every run. For i = 0 to 3 they
                // are 150, 187, 224 and 151, since 3 × 37 = 111 wraps to 1. A count of zero or
                // less returns an empty panel.
                text.Children.Add(Block(150 + (i * 37 % 110), 12, 4));
                text.Children.Add(Block(90 + (i * 23 % 70), 10, 4));
                row.Children.Add(text);
                stack.Children.Add(row);
            }
            return stack;
        }

        public static StackPanel Lines(int count, double height = 22, double spacing = 18, double maxWidth = 420)
        {
            var stack = new StackPanel { Spacing = spacing };
            for (int i = 0; i < count; i++)
            {
                // The fraction runs from 0.45 to 0.94. For example, i = 1 gives 53 % 50 = 3, so
                // the width is 0.48 × 420 ≈ 202.
                stack.Children.Add(Block(maxWidth * (0.45 + (i * 53 % 50) / 100.0), height, 8));
            }
            return stack;
        }

        private enum CoverState
        {
            Loading,
            Loaded,
            Empty
        }

        /// <summary>
        /// Hooked keeps the event handlers from being added twice. Tracked records whether the
        /// image holds a timer count. OriginalHostBackground is saved once, at the moment
        /// HostStyled first becomes true.
        /// </summary>
        private sealed class ImageState
        {
            public CoverState State;
            public Brush? OriginalHostBackground;
            public bool HostStyled;
            public bool Hooked;
            public bool Tracked;
            public bool Animate = true;
        }

        private static readonly ConditionalWeakTable<Image, ImageState> _images = new();

        /// <summary>
        /// Creates an entry on first use. IsLoaded uses TryGetValue instead, so querying an unseen
        /// image adds nothing.
        /// </summary>
        private static ImageState StateOf(Image img) => _images.GetValue(img, _ => new ImageState());

        public static void SetAnimationEnabled(Image img, bool enabled)
        {
            StateOf(img).Animate = enabled;
        }

        public static bool IsLoaded(Image img)
        {
            return _images.TryGetValue(img, out var st) && st.State == CoverState.Loaded;
        }

        /// <summary>
        /// A null brush restores the saved background. Only Border and Panel parents are painted,
        /// but any other parent is still marked as styled, with null saved.
        /// </summary>
        private static void SetHostBackground(Image img, ImageState st, Brush? brush)
        {
            if (img.Parent is not UIElement host) return;
            if (!st.HostStyled)
            {
                st.OriginalHostBackground = host switch
                {
                    Border m => m.Background,
                    Panel p => p.Background,
                    _ => null
                };
                st.HostStyled = true;
            }
            switch (host)
            {
                case Border m:
                    m.Background = brush ?? st.OriginalHostBackground;
                    break;
                case Panel p:
                    p.Background = brush ?? st.OriginalHostBackground;
                    break;
            }
        }

        private static void Hook(Image img, ImageState st)
        {
            if (st.Hooked) return;
            st.Hooked = true;

            img.ImageOpened += (s, e) => MarkLoaded(img);

            // When the image re-enters the tree, its host is repainted for the current state. If
            // it is still loading, it takes a timer count again, because Unloaded gave that count
            // back.
            img.Loaded += (s, e) =>
            {
                var b = StateOf(img);
                if (b.State == CoverState.Loading) SetHostBackground(img, b, Shimmer);
                else if (b.State == CoverState.Empty) SetHostBackground(img, b, Static);
                if (b.State == CoverState.Loading && !b.Tracked)
                {
                    b.Tracked = true;
                    Acquire();
                }
            };
            img.Unloaded += (s, e) =>
            {
                var b = StateOf(img);
                if (b.Tracked)
                {
                    b.Tracked = false;
                    Release();
                }
            };
        }

        /// <summary>
        /// The image is hidden so the shimmer on its parent shows through. If the image is not yet
        /// in the tree, the Loaded handler takes the timer count later.
        /// </summary>
        public static void BeginLoading(Image img)
        {
            var st = StateOf(img);
            Hook(img, st);
            st.State = CoverState.Loading;
            img.Opacity = 0;
            SetHostBackground(img, st, Shimmer);
            if (!st.Tracked && img.IsLoaded)
            {
                st.Tracked = true;
                Acquire();
            }

            // Если ImageOpened не дошёл, снимаем шиммер по фактической загрузке.
            var dq = img.DispatcherQueue;
            if (dq == null) return;
            var timer = dq.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(6);
            timer.IsRepeating = false;
            timer.Tick += (s, e) =>
            {
                if (StateOf(img).State != CoverState.Loading) return;
                // Marks the image loaded only if it is still loading and its source is a
                // BitmapImage with decoded pixels. Otherwise it stays in Loading.
                if (img.Source is BitmapImage b && b.PixelWidth > 0) MarkLoaded(img);
            };
            timer.Start();
        }

        public static void MarkLoaded(Image img, bool animate = true)
        {
            var st = StateOf(img);
            Hook(img, st);
            bool wasLoading = st.State == CoverState.Loading;
            st.State = CoverState.Loaded;
            if (st.Tracked)
            {
                st.Tracked = false;
                Release();
            }
            SetHostBackground(img, st, null);
            // The fade runs only when leaving Loading, and only if both the argument and the
            // image's own setting allow it. Coming from Empty or Loaded, or with animation off,
            // the opacity jumps straight to 1.
            if (!animate || !st.Animate || !wasLoading)
            {
                img.Opacity = 1;
                return;
            }

            var anim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(220)
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(anim, img);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(anim, "Opacity");
            var sb = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            sb.Children.Add(anim);
            // Sets the local value so that Opacity is 1 apart from the storyboard's end value.
            sb.Completed += (s, e) => img.Opacity = 1;
            sb.Begin();
        }

        /// <summary>
        /// Gives back any timer count held for loading, clears the source and sets the image to
        /// full opacity. With no source, the flat brush on the parent is what shows as the
        /// placeholder.
        /// </summary>
        public static void ShowEmpty(Image img)
        {
            var st = StateOf(img);
            Hook(img, st);
            st.State = CoverState.Empty;
            if (st.Tracked)
            {
                st.Tracked = false;
                Release();
            }
            img.Source = null;
            img.Opacity = 1;
            SetHostBackground(img, st, Static);
        }
    }
}
