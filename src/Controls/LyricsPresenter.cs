using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SoundyNative.Services;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace SoundyNative.Controls;

/// <summary>
/// Renders lyrics as animated lines. Per‑line start/end times are
/// precomputed when the lyrics are shown, so the per‑frame loop only has to
/// compare the current playback position against them.
/// </summary>
public sealed class LyricsPresenter
{
    // ----- shared style ---------------------------------------------------
    public static readonly (LyricsAnimStyle Style, string Name)[] Styles =
    {
        (LyricsAnimStyle.Fade, "Плавное появление"),
        (LyricsAnimStyle.WordByWord, "Слово за словом"),
        (LyricsAnimStyle.LetterByLetter, "Буква за буквой"),
        (LyricsAnimStyle.SlideUp, "Slide-up"),
        (LyricsAnimStyle.FadeScale, "Fade + scale"),
        (LyricsAnimStyle.BlurSharp, "Blur → sharp"),
        (LyricsAnimStyle.Karaoke, "Karaoke fill"),
        (LyricsAnimStyle.Wave, "Wave"),
        (LyricsAnimStyle.Bounce, "Bouncing baseline"),
    };

    public static LyricsAnimStyle CurrentStyle
    {
        get
        {
            // A missing or unrecognised setting falls back to FadeScale.
            return Enum.TryParse<LyricsAnimStyle>(
                Services.SettingsService.Settings.LyricsAnimation,
                out var style)
                ? style
                : LyricsAnimStyle.FadeScale;
        }
    }

    // Apply a style to the single place this is persisted & changed.
    public static void SetStyle(LyricsAnimStyle style)
    {
        Services.SettingsService.Settings.LyricsAnimation = style.ToString();
        Services.SettingsService.Save();
        // The event fires after saving, so presenters that rebuild read the new value through
        // CurrentStyle.
        StyleChanged?.Invoke();
    }

    // Raised when the user picks another style; presenters rebuild their lines.
    public static event Action? StyleChanged;

    // User adjustment for lyric sync, in seconds.
    public static double UserOffsetSec { get; set; } = 0;

    private static readonly Windows.UI.Color Dim = Windows.UI.Color.FromArgb(90, 255, 255, 255);

    private sealed class Word
    {
        public TextBlock Tb = null!;
        public TranslateTransform T = null!;
        public double Start;       // seconds, into the song
        public double End;
        // Letter/karaoke fill: gradient stops along the word's width.
        public GradientStop? A, B;
        public int Letters;        // fill resolution (count characters)
        public double Shown = -1;  // last rendered fill, to skip no‑op updates
    }

    private LyricsAnimStyle _style;

    public bool IsEstimated { get; private set; }

    private sealed class Line
    {
        public double Start, End; // seconds — precomputed, read per frame
        public double LayoutY, VisualOpacity, TargetOpacity;
        public double VisualScale = 1, TargetScale = 1;
        public List<Word> Words = new();
        public Button Btn = null!;
        public Grid TextHolder = null!;
        public Canvas BlurHost = null!;
        public WrapPanel Panel = null!;
        public TranslateTransform Shift = null!;
        public ScaleTransform Scale = null!;
        public LineBlur? Blur;
    }

    private readonly ScrollViewer _scroll;
    private readonly StackPanel _stack;
    private readonly LyricsLayout _layout;
    private readonly Func<TimeSpan> _position;
    private readonly Func<bool> _isPlaying;
    private readonly Func<TimeSpan> _duration;
    private readonly Action<TimeSpan> _seek;

    private LyricsResult? _lyrics;
    private readonly List<Line> _lines = new();
    /// <summary>
    /// -2 is distinct from every value UpdateFrame can produce, including -1 for the intro, so the
    /// first frame after Show or Clear always counts as a change.
    /// </summary>
    private int _active = -2;

    // Render timer. `_running` means the composition pass is subscribed; the
    // subscription is dropped when the host page isn't actually visible.
    private bool _running;
    private bool _linePositionsPending = true;
    private double _estimatedFor;
    private readonly Stopwatch _sinceReport = new();
    /// <summary>
    /// MinValue never equals a real position, so the first Now() call always restarts the
    /// stopwatch.
    /// </summary>
    private TimeSpan _lastReported = TimeSpan.MinValue;

    private double _scrollTarget, _scrollVelocity; // line-centring spring state
    private bool _scrollTargetPending;
    private long _lastFrameTimestamp;

    public bool HasLines => _lines.Count > 0;

    public LyricsPresenter(
        ScrollViewer scroll, StackPanel stack, LyricsLayout layout,
        Func<TimeSpan> position, Func<bool> isPlaying, Func<TimeSpan> duration,
        Action<TimeSpan> seek)
    {
        _scroll = scroll;
        _stack = stack;
        _layout = layout;
        _position = position;
        _isPlaying = isPlaying;
        _duration = duration;
        _seek = seek;

        // The scroll target can only be computed once the panel has a size,
        // so retry it whenever the viewport or the content is resized.
        _scroll.SizeChanged += (_, _) =>
        {
            // _lastFrameTimestamp is zeroed only by a non-animated ScrollTo, so a retry after that
            // snaps instantly instead of easing in.
            if (_scrollTargetPending && _active >= 0) TrySetScrollTarget(_active, _lastFrameTimestamp == 0);
        };
        _stack.SizeChanged += (_, _) =>
        {
            _linePositionsPending = true;
            if (_scrollTargetPending && _active >= 0) TrySetScrollTarget(_active, _lastFrameTimestamp == 0);
        };

        // Style changes rebuild the visible lines from the same lyrics.
        StyleChanged += () => _stack.DispatcherQueue?.TryEnqueue(() =>
        {
            if (_lyrics != null) Show(_lyrics);
        });
    }

    // ----- public ---------------------------------------------------------
    public void Show(LyricsResult lyrics)
    {
        Clear();
        _linePositionsPending = true;
        _lyrics = lyrics;
        _style = CurrentStyle;

        // One sequence of (Start seconds, Text) per rendered line, whichever
        // kind of lyrics we were given.
        List<(double Start, string Text)> seq;
        if (lyrics.IsSynced)
        {
            IsEstimated = false;
            seq = lyrics.Lines
                .Where(l => !string.IsNullOrWhiteSpace(l.Text))
                .Select(l => (l.Time.TotalSeconds, l.Text))
                .ToList();
        }
        else
        {
            // No timestamps => time the lines over the song's duration.
            IsEstimated = true;
            seq = LyricsService.CleanPlainLyrics(lyrics.PlainLyrics)
                .Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Select(t => (0d, t))
                .ToList();
        }

        foreach (var (start, text) in seq)
            _lines.Add(BuildLine(start, text));

        // Line ends depend on the next line's start, so do this after every
        // line exists (and, for plain text, after its times are assigned).
        if (IsEstimated) EstimatePlainTimes();
        else AssignLineEnds();

        _active = -2;
        UpdateFrame(force: true);
    }

    public void Clear()
    {
        // Disposing the blurs first restores the hidden text's opacity and releases the
        // composition objects before the lines go.
        foreach (var l in _lines) l.Blur?.Dispose();
        _lines.Clear();
        _stack.Children.Clear();
        _active = -2;
        _lyrics = null;
    }

    // ----- build ----------------------------------------------------------
    private Line BuildLine(double start, string text)
    {
        var line = new Line { Start = start };

        // A blank line is shown as a note symbol.
        var display = string.IsNullOrWhiteSpace(text) ? "♪" : text;

        var font = new FontFamily(
            "ms-appx:///Assets/Fonts/Unbounded.ttf#Unbounded, Unbounded, Segoe UI Variable, Segoe UI, sans-serif");

        line.Panel = new WrapPanel
        {
            HorizontalSpacing = _layout.FontSize * 0.27,
            VerticalSpacing = _layout.LineGap,
            MaxWidth = _layout.MaxWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        foreach (var token in display.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Letters is at least 1, so fill maths never divides by zero.
            var w = new Word { T = new TranslateTransform(), Letters = Math.Max(1, token.Length) };
            w.Tb = new TextBlock
            {
                Text = token,
                FontSize = _layout.FontSize,
                FontFamily = font,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(Colors.White),
                RenderTransform = w.T,
                IsHitTestVisible = false,
            };

            // Letter/karaoke fill is just brush stops on a fixed gradient.
            if (_style == LyricsAnimStyle.LetterByLetter || _style == LyricsAnimStyle.Karaoke)
            {
                w.A = new GradientStop { Color = Colors.White, Offset = 0 };
                w.B = new GradientStop { Color = Dim, Offset = 0 };
                var fill = new LinearGradientBrush
                {
                    StartPoint = new Windows.Foundation.Point(0, 0.5),
                    EndPoint = new Windows.Foundation.Point(1, 0.5),
                };
                fill.GradientStops.Add(w.A);
                fill.GradientStops.Add(w.B);
                fill.GradientStops.Add(new GradientStop { Color = Dim, Offset = 1 });
                w.Tb.Foreground = fill;
            }

            line.Words.Add(w);
            line.Panel.Children.Add(w.Tb);
        }

        line.TextHolder = new Grid { Children = { line.Panel } };
        line.BlurHost = new Canvas { IsHitTestVisible = false };
        var content = new Grid { Children = { line.TextHolder, line.BlurHost } };

        line.Shift = new TranslateTransform();
        line.Scale = new ScaleTransform();
        var captured = line; // for the closure below

        line.Btn = new Button
        {
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 6, 12, 6),
            Content = content,
            Opacity = _layout.InactiveOpacity,
            RenderTransformOrigin = new Windows.Foundation.Point(0, 0.5),
            RenderTransform = new TransformGroup
            {
                Children = { line.Scale, line.Shift }
            },
        };
        // Transparent overrides hide the default hover and press chrome, so the line reads as text
        // rather than as a button.
        foreach (var key in new[] { "ButtonBackgroundPointerOver", "ButtonBackgroundPressed", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed" })
            line.Btn.Resources[key] = new SolidColorBrush(Colors.Transparent);
        // A click seeks to the line's start only when that start is non-negative.
        line.Btn.Click += (_, _) => { if (captured.Start >= 0) _seek(TimeSpan.FromSeconds(captured.Start)); };
        line.Btn.SizeChanged += (_, _) => _linePositionsPending = true;
        line.TargetOpacity = line.VisualOpacity = _layout.InactiveOpacity;

        _stack.Children.Add(line.Btn);
        return line;
    }

    private bool IsActive(Line l)
    {
        return _active >= 0 && _active < _lines.Count && ReferenceEquals(_lines[_active], l);
    }

    // ----- timing ---------------------------------------------------------
    // A synced line lasts long enough to be read, but never past the next
    // line's start.
    private void AssignLineEnds()
    {
        for (int i = 0; i < _lines.Count; i++)
        {
            // Worked example: a 5-word line gives display = max(1.5, 5*0.4+0.8) = 2.8 s. If the
            // next line starts 2 s later, the line ends there; otherwise it ends 2.8 s after its
            // start. The last line has no successor, so it is bounded by start + 6.
            var end = i + 1 < _lines.Count ? _lines[i + 1].Start : _lines[i].Start + 6;
            var display = Math.Max(1.5, _lines[i].Words.Count * 0.4 + 0.8);
            _lines[i].End = Math.Min(
                end,
                Math.Max(_lines[i].Start + 0.4, _lines[i].Start + display));
            SpreadWords(_lines[i]);
        }
    }

    // Unsynced lyrics: spread the lines over the song, weighted by length.
    private void EstimatePlainTimes()
    {
        double total = _duration().TotalSeconds;
        // Missing or implausible durations (under 20 s or over 3 h) fall back to 180 s, so
        // estimated lyrics still spread out.
        if (total < 20 || total > 3 * 3600) total = 180;
        _estimatedFor = total;

        // Example with 200 s: intro = min(12, 14) = 12 s and the lines end by 190 s, so they share
        // 178 s in proportion to weight.
        double intro = Math.Min(12, total * 0.07);
        double outro = total * 0.95;
        // Every line weighs at least 6, so short lines still get time and sum is positive whenever
        // there are lines.
        var weights = _lines.Select(l => 6d + l.Words.Sum(w => w.Letters)).ToList();
        double sum = weights.Sum();
        double t = intro;
        for (int i = 0; i < _lines.Count; i++)
        {
            double len = (outro - intro) * (sum > 0 ? weights[i] / sum : 1d / Math.Max(1, _lines.Count));
            _lines[i].Start = t;
            _lines[i].End = t + len;
            t += len;
            SpreadWords(_lines[i]);
        }
    }

    private static void SpreadWords(Line l)
    {
        double len = l.End - l.Start;
        double lettersTotal = l.Words.Sum(w => w.Letters + 1d);
        // Words get about 0.07 s per character, counting one extra per word. The sweep takes at
        // least 0.6 s but never more than 92% of the line. Example: "hello world" gives 12 units,
        // so span = 0.84 s and each word gets 0.42 s.
        double span = Math.Min(len * 0.92, Math.Max(0.6, lettersTotal * 0.07));
        double t = l.Start;
        foreach (var w in l.Words)
        {
            double d = span * (w.Letters + 1d) / lettersTotal;
            w.Start = t;
            w.End = t + d;
            t += d;
        }
    }

    // ----- per-frame ------------------------------------------------------
    public void SetRunning(bool on)
    {
        if (on == _running) return;
        _running = on;
        if (on) CompositionTarget.Rendering += OnRendering;
        else CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, object e)
    {
        // Rendering unsubscribes itself once the scroller leaves the tree or any ancestor is
        // collapsed, so the host has to call SetRunning(true) again when it reappears.
        if (!VisibleInTree()) { SetRunning(false); return; }
        long now = Stopwatch.GetTimestamp();
        // The first frame assumes 60 Hz. Later steps are capped at 50 ms so a stalled frame cannot
        // fling the scroll spring or the opacity easing.
        double dt = _lastFrameTimestamp == 0 ? 1d / 60d
            : Math.Clamp((now - _lastFrameTimestamp) / (double)Stopwatch.Frequency, 0, 0.05);
        _lastFrameTimestamp = now;
        UpdateFrame(false);
        UpdateScroll(dt);
        UpdateLineVisuals(dt);
    }

    private bool VisibleInTree()
    {
        // An element with no XamlRoot is not in a live tree, so nothing is drawn.
        if (_scroll.XamlRoot == null) return false;
        DependencyObject? o = _scroll;
        while (o is UIElement e)
        {
            if (e.Visibility != Visibility.Visible) return false;
            o = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(o);
        }
        return true;
    }

    // Continuous playback time. The element's PositionChanged only fires a
    // few times a second, so watching for its value to change and
    // interpolating with a stopwatch is what keeps karaoke sweeps smooth.
    private double Now()
    {
        var pos = _position();
        if (pos != _lastReported)
        {
            _lastReported = pos;
            _sinceReport.Restart();
        }
        double t = pos.TotalSeconds;
        // Extrapolation is capped at 0.5 s so a position source that stops updating while playing
        // cannot run the lyrics ahead indefinitely.
        if (_isPlaying()) t += Math.Min(0.5, _sinceReport.Elapsed.TotalSeconds);
        return t;
    }

    public void UpdateFrame(bool force)
    {
        if (_lines.Count == 0) return;

        // Estimated timings follow the duration once the player reports it.
        if (IsEstimated && _duration().TotalSeconds is var d && d > 20 && Math.Abs(d - _estimatedFor) > 5)
            EstimatePlainTimes();

        double t = Now() + UserOffsetSec;

        // Active = last line that has started; -1 during the intro.
        int active = -1;
        // The binary search assumes _lines is ordered by Start. Synced lines keep the source
        // order, and estimated starts only increase.
        int lo = 0, hi = _lines.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (_lines[mid].Start <= t) { active = mid; lo = mid + 1; }
            else hi = mid - 1;
        }

        bool changed = active != _active || force;
        if (changed)
        {
            int oldActive = _active;
            // _active must be updated before OnActiveChanged runs, because SetLineHierarchy and
            // SetLineState read _active to measure distances and to decide whether a left line was
            // sung.
            _active = active;
            OnActiveChanged(oldActive, active, force);
        }

        // Word animation only runs on synced lines, and stops shortly after
        // the line's end.
        if (active >= 0 && !IsEstimated)
        {
            // A 0.6 s grace period lets the last word's animation finish before the line is reset.
            if (t <= _lines[active].End + 0.6)
            {
                UpdateWords(_lines[active], t);
                return;
            }
            // After the grace period this runs every frame. It stays cheap because SetFill skips
            // unchanged offsets.
            ResetWords(_lines[active], true);
        }
    }

    // ----- animation styles ----------------------------------------------
    private void OnActiveChanged(int prev, int now, bool force)
    {
        // Every line is re-laddered on each change because all distances from the active line
        // shift together.
        for (int i = 0; i < _lines.Count; i++) SetLineHierarchy(i, force);

        if (force)
        {
            if (now >= 0 && now < _lines.Count) SetLineState(now, true, true);
        }
        else
        {
            if (prev >= 0 && prev < _lines.Count) SetLineState(prev, false, false);
            if (now >= 0 && now < _lines.Count) SetLineState(now, true, false);
        }

        if (_style == LyricsAnimStyle.BlurSharp) RefreshBlurWindow(now, force);

        ScrollTo(now, !force);
    }

    // Opacity / scale ladder by distance from the active line.
    private void SetLineHierarchy(int i, bool instant)
    {
        var l = _lines[i];
        // During the intro (_active = -1) the first line counts as one step away, so nothing is
        // shown at full size.
        int steps = _active < 0 ? i + 1 : Math.Abs(i - _active);
        // No special target here: UpdateLineVisuals fades each row with its own
        // distance from the viewport.
        l.TargetScale = steps switch
        {
            0 => Math.Max(1.12, _layout.ActiveScale),
            1 => 0.90,
            2 => 0.78,
            3 => 0.69,
            _ => Math.Max(0.58, 0.69 - (steps - 3) * 0.035),
        };
        l.TargetOpacity = steps switch
        {
            0 => 1.0,
            1 => 0.66,
            2 => 0.42,
            3 => 0.27,
            _ => Math.Max(0.10, 0.27 - (steps - 3) * 0.035),
        };
        if (instant)
        {
            l.VisualScale = l.TargetScale;
            l.VisualOpacity = l.TargetOpacity;
            l.Scale.ScaleX = l.Scale.ScaleY = l.VisualScale;
            l.Btn.Opacity = l.VisualOpacity;
        }
    }

    private void SetLineState(int i, bool active, bool instant)
    {
        var l = _lines[i];
        switch (_style)
        {
            case LyricsAnimStyle.SlideUp:
                if (active && !instant)
                {
                    l.Shift.Y = _layout.FontSize * 0.6;
                    Animate(l.Shift, "Y", 0, 420);
                }
                break;
        }

        // A line that is left behind stays fully filled, and one after the active line goes back
        // to unfilled.
        if (!active) ResetWords(l, i < _active);
    }

    // Per-word animation on the active line, driven by each word's own times.
    private void UpdateWords(Line l, double t)
    {
        for (int i = 0; i < l.Words.Count; i++)
        {
            var w = l.Words[i];
            // The 0.05 s floor keeps a zero-length word from dividing by zero.
            double p = Math.Clamp((t - w.Start) / Math.Max(0.05, w.End - w.Start), 0, 1);
            switch (_style)
            {
                case LyricsAnimStyle.WordByWord:
                    w.Tb.Opacity = 0.28 + 0.72 * Math.Clamp((t - w.Start) / 0.18, 0, 1);
                    break;
                case LyricsAnimStyle.LetterByLetter:
                    // This rounds up to whole letters. With 5 letters and p = 0.3, ceil(1.5)/5 =
                    // 0.4, so two letters are lit.
                    SetFill(w, Math.Ceiling(p * w.Letters) / w.Letters);
                    break;
                case LyricsAnimStyle.Karaoke:
                    SetFill(w, p, 0.06);
                    break;
                case LyricsAnimStyle.Wave:
                    double amp = _layout.FontSize * 0.09;
                    w.T.Y = -amp * Math.Sin(t * 5.2 - i * 0.7);
                    w.Tb.Opacity = t >= w.Start ? 1 : 0.55;
                    break;
                case LyricsAnimStyle.Bounce:
                    double f = (t - w.Start) / 0.38;
                    w.T.Y = f > 0 && f < 1
                        ? -_layout.FontSize * 0.22 * Math.Sin(Math.PI * f) * (1 - f * 0.35)
                        : 0;
                    w.Tb.Opacity = t >= w.Start ? 1 : 0.5;
                    break;
            }
        }
    }

    // Lines near the active one get a blur that grows with their distance;
    // the active line animates back to sharp, lines far away drop theirs.
    private void RefreshBlurWindow(int active, bool force)
    {
        for (int i = 0; i < _lines.Count; i++)
        {
            var l = _lines[i];
            // A blur can dispose itself after its fade to zero completes, so stale references are
            // dropped before use and again after To.
            if (l.Blur is { Disposed: true }) l.Blur = null;
            bool inWindow = Math.Abs(i - active) <= 5;
            if (i == active)
            {
                // With force the duration is 1 ms, which is the minimum To accepts, so the change
                // is effectively immediate.
                l.Blur?.To(0, force ? 1 : 520, disposeAtZero: true);
            }
            else if (inWindow)
            {
                // TryCreate returns null until the panel has a size, so a line can stay sharp
                // until a later active change.
                l.Blur ??= LineBlur.TryCreate(l.Panel, l.TextHolder, l.BlurHost, _layout.FontSize);
                // Blur grows 1.2 per line of distance from a base of 3 and is capped at 9.
                // Distance 1 gives 4.2 and distance 5 gives 9.
                l.Blur?.To(Math.Min(9, 3 + Math.Abs(i - active) * 1.2), force ? 1 : 420);
            }
            else if (l.Blur != null)
            {
                l.Blur.Dispose();
                l.Blur = null;
            }
            if (l.Blur is { Disposed: true }) l.Blur = null;
        }
    }

    // Centre the scrolling list on the active line's *naturally laid out*
    // position. Every line is rendered at full height (no clamping, so no
    // truncation and no ellipsis). The scroll spring is critically damped
    // and cannot overshoot.
    private void ScrollTo(int i, bool animate)
    {
        if (!animate) _scrollVelocity = 0;
        _scrollTargetPending = true;
        // Zeroing the timestamp makes the next frame use the 1/60 s default step and makes the
        // resize retries snap rather than animate.
        if (!animate) _lastFrameTimestamp = 0;
        if (i < 0 || i >= _lines.Count)
        {
            _scrollTarget = 0;
            _scrollTargetPending = false;
            if (!animate) _scroll.ChangeView(null, 0, null, true); // intro: snap to top
            return;
        }
        TrySetScrollTarget(i, instant: !animate);
    }

    private void TrySetScrollTarget(int i, bool instant = false)
    {
        if (i < 0 || i >= _lines.Count) return;
        try
        {
            double viewport = _scroll.ViewportHeight;
            // Until layout gives the viewer a size, the target stays pending and the size handlers
            // or UpdateScroll retry.
            if (viewport <= 1 || _scroll.ExtentHeight <= 1) return;
            var pt = _lines[i].Btn.TransformToVisual(_stack).TransformPoint(new Windows.Foundation.Point(0, 0));
            double maxOffset = Math.Max(0, _scroll.ExtentHeight - viewport);
            // AnchorFraction sets where in the viewport the active line sits. The clamp stops the
            // target going past either end of the content.
            _scrollTarget = Math.Clamp(pt.Y - viewport * _layout.AnchorFraction, 0, maxOffset);
            _scrollTargetPending = false;
            if (instant)
            {
                _scrollVelocity = 0;
                _scroll.ChangeView(null, _scrollTarget, null, true);
            }
        }
        catch
        {
            // Keep _scrollTargetPending=true. The next layout/size event retries.
        }
    }

    private void UpdateScroll(double dt)
    {
        if (_active < 0)
        {
            if (Math.Abs(_scroll.VerticalOffset) > 0.5) _scroll.ChangeView(null, 0, null, true);
            return;
        }
        if (_scrollTargetPending) TrySetScrollTarget(_active);
        if (_scrollTargetPending) return;
        double current = _scroll.VerticalOffset;
        double next = SmoothDamp(current, _scrollTarget, ref _scrollVelocity,
            0.24, dt);
        // Moves under 0.18 px are skipped so a settled spring doesn't keep calling ChangeView.
        if (Math.Abs(next - current) > 0.18) _scroll.ChangeView(null, next, null, true);
    }

    // Ease each line towards its target opacity and scale, fading lines out
    // as they approach the bottom of the viewport.
    private void UpdateLineVisuals(double dt)
    {
        double viewport = _scroll.ViewportHeight;
        // Line offsets are measured only after a size change, because TransformToVisual per line
        // per frame would be costly.
        if (_linePositionsPending && _stack.ActualHeight > 1)
        {
            foreach (var l in _lines)
            {
                try { l.LayoutY = l.Btn.TransformToVisual(_stack).TransformPoint(new Windows.Foundation.Point(0, 0)).Y; }
                catch { }
            }
            _linePositionsPending = false;
        }

        // At 60 Hz, dt = 1/60 gives rate ≈ 1 - e^-0.139 ≈ 0.13, so each frame closes about 13% of
        // the remaining gap.
        double rate = 1 - Math.Exp(-dt / 0.12); // frame-rate independent, no per-frame overshoot
        for (int i = 0; i < _lines.Count; i++)
        {
            var l = _lines[i];
            double visibility = 1;
            if (viewport > 1)
            {
                double y = l.LayoutY - _scroll.VerticalOffset;
                // The fade zone is the bottom max(130 px, 22% of the viewport). A line at the
                // bottom edge gets 0, and one a full zone above it gets 1.
                double x = Math.Clamp((viewport - y) / Math.Max(130, viewport * 0.22), 0, 1);
                visibility = x * x * (3 - 2 * x); // smoothstep toward the bottom edge
            }
            double target = l.TargetOpacity * visibility;
            l.VisualOpacity += (target - l.VisualOpacity) * rate;
            l.VisualScale += (l.TargetScale - l.VisualScale) * rate;
            l.Btn.Opacity = l.VisualOpacity;
            l.Scale.ScaleX = l.Scale.ScaleY = l.VisualScale;
        }
    }


    // ----- helpers --------------------------------------------------------
    private static double SmoothDamp(double current, double target, ref double velocity,
        double smoothTime, double dt)
    {
        smoothTime = Math.Max(0.0001, smoothTime);
        double omega = 2 / smoothTime;
        double x = omega * dt;
        // This cubic is a cheap approximation of exp(-x), which keeps the critically damped step
        // stable for small steps.
        double e = 1 / (1 + x + 0.48 * x * x + 0.235 * x * x * x);
        double change = current - target;
        double tmp = (velocity + omega * change) * dt;
        velocity = (velocity - omega * tmp) * e;
        return target + (change + tmp) * e;
    }

    private static void Animate(DependencyObject target, string prop, double to,
        int durationMs)
    {
        try
        {
            var a = new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true,
            };
            Storyboard.SetTarget(a, target);
            Storyboard.SetTargetProperty(a, prop);
            var sb = new Storyboard { Children = { a } };
            sb.Begin();
        }
        catch { }
    }

    // Moves the boundary between filled and dim ink to `p` (0..1 of the
    // word's width), softened by `soft` on either side.
    private static void SetFill(Word w, double p, double soft = 0)
    {
        // Shown starts at -1, so the first call always applies. After that, changes under 0.002
        // are ignored.
        if (w.A == null || w.B == null || Math.Abs(p - w.Shown) < 0.002) return;
        w.Shown = p;
        w.A.Offset = Math.Clamp(p - soft, 0.0, 1.0);
        w.B.Offset = Math.Clamp(p + soft, 0.0, 1.0);
        // At full fill the second stop turns white, so the softened edge leaves no dim sliver at
        // the end of the word.
        if (p >= 1) w.B.Color = Colors.White;
        else w.B.Color = Dim;
    }

    private void ResetWords(Line l, bool sung)
    {
        foreach (var w in l.Words)
        {
            w.T.Y = 0;
            w.Tb.Opacity = 1;
            if (w.A != null) SetFill(w, sung ? 1 : 0);
        }
        l.Shift.Y = 0;
    }

    // ----- the blur effect ------------------------------------------------
    // Win2D visual-surface capture + Gaussian blur, hosted as a child Visual
    // of the line's Canvas.
    private sealed class LineBlur : IDisposable
    {
        private readonly FrameworkElement _hidden;
        private readonly Canvas _host;
        private readonly CompositionEffectBrush _brush;
        private readonly SpriteVisual _sprite;
        private readonly CompositionVisualSurface _surface;
        private float _amount;
        public bool Disposed { get; private set; }

        // The captured area is the text's own box plus a margin that leaves
        // headroom for the blurred edge fading toward zero.
        private LineBlur(FrameworkElement source, FrameworkElement hidden, Canvas host,
            float pad)
        {
            _hidden = hidden;
            _host = host;

            var visual = ElementCompositionPreview.GetElementVisual(source);
            var compositor = visual.Compositor;
            var size = new System.Numerics.Vector2(
                (float)source.ActualWidth + pad * 2, (float)source.ActualHeight + pad * 2);

            _surface = compositor.CreateVisualSurface();
            _surface.SourceVisual = visual;
            _surface.SourceOffset = new System.Numerics.Vector2(-pad, -pad);
            _surface.SourceSize = size;

            var blur = new GaussianBlurEffect
            {
                Name = "Blur",
                BlurAmount = 0,
                BorderMode = EffectBorderMode.Soft,
                Optimization = EffectOptimization.Speed,
                Source = new CompositionEffectSourceParameter("src"),
            };
            var factory = compositor.CreateEffectFactory(blur, new[] { "Blur.BlurAmount" });
            _brush = factory.CreateBrush();
            _brush.SetSourceParameter("src", compositor.CreateSurfaceBrush(_surface));

            _sprite = compositor.CreateSpriteVisual();
            _sprite.Brush = _brush;
            _sprite.Size = size;
            _sprite.Offset = new System.Numerics.Vector3(-pad, -pad, 0);
            ElementCompositionPreview.SetElementChildVisual(host, _sprite);

            // The real text is hidden behind the blur the moment it's on, so
            // there is never a frame with both the original text and its
            // blurred copy. Dispose shows it again.
            hidden.Opacity = 0;
        }

        // Null when the source hasn't been laid out yet or composition fails.
        public static LineBlur? TryCreate(FrameworkElement source, FrameworkElement hidden,
            Canvas host, double fontSize)
        {
            try
            {
                // The capture size comes from ActualWidth/Height, so an unlaid-out element would
                // give an empty surface.
                if (source.ActualWidth < 1 || source.ActualHeight < 1) return null;
                return new LineBlur(source, hidden, host,
                    (float)(fontSize * 0.5));
            }
            catch { return null; }
        }

        // Animate towards `amount`; with `disposeAtZero` it disposes itself
        // at 0 and hands the line back to plain XAML rendering.
        public void To(double amount, int ms, bool disposeAtZero = false)
        {
            if (Disposed) return;
            var compositor = _sprite.Compositor;
            var anim = compositor.CreateScalarKeyFrameAnimation();
            anim.InsertKeyFrame(0f, _amount);
            anim.InsertKeyFrame(1f, (float)amount,
                compositor.CreateCubicBezierEasingFunction(
                    new System.Numerics.Vector2(0.2f, 0.8f),
                    new System.Numerics.Vector2(0.3f, 1f)));
            anim.Duration = TimeSpan.FromMilliseconds(Math.Max(1, ms));
            // _amount records the target rather than the value reached, so a retarget
            // mid-animation starts from the previous target.
            _amount = (float)amount;

            var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
            _brush.StartAnimation("Blur.BlurAmount", anim);
            batch.End();
            // Self-disposal is marshalled to the host's dispatcher, since Dispose touches XAML
            // properties.
            if (disposeAtZero && amount <= 0.01)
                batch.Completed += (_, _) => _host.DispatcherQueue?.TryEnqueue(Dispose);
        }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            try { ElementCompositionPreview.SetElementChildVisual(_host, null); } catch { }
            _hidden.Opacity = 1;
            _sprite.Dispose();
            _brush.Dispose();
            _surface.Dispose();
        }
    }
}
