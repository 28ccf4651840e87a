using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace SoundyNative.Controls;

/// <summary>Desktop scroll attachment that owns only the content's vertical travel.</summary>
public static class LiquidScroll
{
    /// <summary>
    /// A standard 120-unit wheel notch moves the target 120 × .72 = 86.4 content pixels.
    /// </summary>
    private const double WheelTravelFactor = .72;
    /// <summary>
    /// Spring rate per second; at 60 fps each frame scales the remaining motion by exp(-18/60) ≈
    /// 0.74.
    /// </summary>
    private const double ResponseRate = 18;

    // One weak side-table record per ScrollViewer. Rebinds never install a second animation.
    private static readonly ConditionalWeakTable<ScrollViewer, State>
        _states = new();

    private sealed class State
    {
        // Current offset and velocity in content pixels, independent from mouse input.
        // Mutable target reached by a damped-spring render animation.
        public double? Target;
        public bool AnimationRunning;
        public double Position;
        public double Velocity;
        public long LastFrameTimestamp;
        public EventHandler<object ?>? RenderHandler;
        public UIElement? WheelContent;
        public bool AwaitingFinalOffset;
        public double LastRequestedOffset = double.NaN;
    }

    /// <summary>
    /// Attaches a smooth, custom-animated wheel. The ScrollViewer remains the
    /// page's scroll container; this only replaces the handoff between the
    /// physical wheel's discrete notches and the content's visual offset.
    /// </summary>
    public static void Attach(ScrollViewer sv)
    {
        // Attaching twice is a no-op, so callers such as ScrollBy may call this freely.
        if (sv is null || _states.TryGetValue(sv, out _))
            return;

        var st = new State();
        _states.Add(sv, st);

        void OnWheel(object sender, PointerRoutedEventArgs e)
        {
            var point = e.GetCurrentPoint(sv);
            // Horizontal wheels and Ctrl or Shift wheels stay unhandled so other handlers still
            // receive them.
            if (e.Handled || point.Properties.IsHorizontalMouseWheel ||
                (e.KeyModifiers &
                 (Windows.System.VirtualKeyModifiers.Control |
                  Windows.System.VirtualKeyModifiers.Shift)) != 0 ||
                sv.ScrollableHeight <= 0)
                return;
            var delta = point.Properties.MouseWheelDelta;
            if (delta == 0) return;
            // Marking the event handled keeps it from bubbling further, so only the render loop
            // moves the offset.
            e.Handled = true;
            ScrollBy(sv, delta);
        }

        void HookContent()
        {
            // Rebinding to the same content would subscribe OnWheel twice; new content first
            // detaches the old one.
            if (sv.Content is not UIElement content || ReferenceEquals(st.WheelContent, content))
                return;
            if (st.WheelContent is not null)
                st.WheelContent.PointerWheelChanged -= OnWheel;

            st.WheelContent = content;

            /* An explicit Transparent background keeps the content panel
             * a wheel hit target across its full area without changing
             * its look. */
            if (content is Panel panel && panel.Background is null)
                panel.Background = new SolidColorBrush(Colors.Transparent);

            content.PointerWheelChanged += OnWheel;
        }

        HookContent();

        // Content can be replaced before load, so hooking runs again once the viewer is in the
        // tree.
        sv.Loaded += (_, _) => HookContent();
        // Registered with handledEventsToo, so a press handled by a child still stops the wheel
        // animation.
        sv.AddHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler((_, _) =>
            // A wheel and a dragged thumb own the same offset convergence loop.
            StopScrollAnimation(st)), true);
        sv.AddHandler(UIElement.KeyDownEvent,
            new KeyEventHandler((_, _) => StopScrollAnimation(st)), true);
        // Ignores the echo of the loop's own last request: a settled result clears state only once
        // the offset lands within a pixel of it.
        sv.ViewChanged += (_, e) =>
        {
            // Accept a final view change outside the animation as the user's final view.
            if (!e.IsIntermediate && !st.AnimationRunning &&
                (!st.AwaitingFinalOffset ||
                    Math.Abs(sv.VerticalOffset - st.LastRequestedOffset) <= PixelSize(sv)))
            {
                st.AwaitingFinalOffset = false;
                st.Target = null;
                st.Velocity = 0;
            }
        };
        // Leaving the tree unsubscribes from Rendering so no frame callback keeps running for a
        // hidden viewer.
        sv.Unloaded += (_, _) => StopScrollAnimation(st);
    }

    public static void AttachTree(DependencyObject? root)
    {
        if (root is null)
            return;

        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            // Viewers with vertical scrolling disabled get no wheel handling.
            if (node is ScrollViewer sv &&
                sv.VerticalScrollMode != ScrollMode.Disabled)
                Attach(sv);

            int n;
            // A node that cannot report its children is skipped; the rest of the tree is still
            // walked.
            try { n = VisualTreeHelper.GetChildrenCount(node); }
            catch { continue; }

            // Children are pushed in reverse so they pop in visual order.
            for (int i = n - 1; i >= 0; i--)
            {
                try { stack.Push(VisualTreeHelper.GetChild(node, i)); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Lets a wheel on another surface (sidebar album cards, the settings
    /// panel) scroll the page even when that surface has no scroll viewer of
    /// its own. A Panel must keep a non-null background: without one WinUI
    /// does not treat its transparent area as a wheel target. `Transparent`
    /// leaves the page visually untouched.
    /// </summary>
    public static void ForwardWheel(ScrollViewer row, ScrollViewer page)
    {
        if (row.Content is Panel inner && inner.Background is null)
            inner.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        if (row.Content is not UIElement content) return;
        void OnForwardWheel(object s, PointerRoutedEventArgs e)
        {
            var p = e.GetCurrentPoint(row);
            if (p.Properties.IsHorizontalMouseWheel) return;
            if ((e.KeyModifiers &
                 (Windows.System.VirtualKeyModifiers.Control |
                  Windows.System.VirtualKeyModifiers.Shift)) != 0)
                return;
            var d = p.Properties.MouseWheelDelta;
            if (d == 0) return;
            e.Handled = true;
            // ScrollBy itself ignores a page with nothing to scroll.
            ScrollBy(page, d);
        }

        /* Wheel is symmetric: upward and downward wheels are both
         * forwarded to the page. */
        content.PointerWheelChanged += OnForwardWheel;
    }

    /// <summary>Mouse drag-to-pan with a release fling for horizontal rows.</summary>
    public static void AttachHorizontalPan(ScrollViewer row)
    {
        if (row is null || _horizontalPan.TryGetValue(row, out _))
            return;
        var state = new HorizontalPanState();
        _horizontalPan.Add(row, state);

        row.AddHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler((_, e) =>
            {
                var point = e.GetCurrentPoint(row);
                if (point.PointerDeviceType != PointerDeviceType.Mouse ||
                    !point.Properties.IsLeftButtonPressed)
                    return;
                // A press only records the start; panning begins after 5 pixels of travel so
                // clicks still reach children.
                state.StartX = state.LastX = point.Position.X;
                state.StartOffset = row.HorizontalOffset;
                state.LastTime = DateTime.Now;
                state.Velocity = 0;
                state.Dragging = false;
            }), true);

        row.AddHandler(UIElement.PointerMovedEvent,
            new PointerEventHandler((_, e) =>
            {
                var point = e.GetCurrentPoint(row);
                if (!point.Properties.IsLeftButtonPressed)
                {
                    // A move with the button up means the release was missed, so the pan ends
                    // here.
                    FinishHorizontalPan(row, state, e);
                    return;
                }
                var dx = point.Position.X - state.StartX;
                if (!state.Dragging && Math.Abs(dx) < 5)
                    return;
                if (!state.Dragging)
                {
                    state.Dragging = true;
                    // Capture keeps moves arriving after the pointer leaves the row.
                    try { row.CapturePointer(e.Pointer); } catch { }
                }
                var now = DateTime.Now;
                var dt = (now - state.LastTime).TotalMilliseconds;
                if (dt > 0)
                {
                    var instant = (point.Position.X - state.LastX) / dt;
                    // Velocity in pixels per millisecond, smoothed so one jittery sample cannot
                    // dominate the fling.
                    state.Velocity = state.Velocity * 0.6 + instant * 0.4;
                    state.LastX = point.Position.X;
                    state.LastTime = now;
                }
                var max = Math.Max(0, row.ExtentWidth - row.ViewportWidth);
                // Dragging right (dx > 0) lowers the offset, so content follows the pointer.
                var offset = Math.Clamp(state.StartOffset - dx, 0, max);
                row.ChangeView(offset, null, null, true);
                e.Handled = true;
            }), true);

        row.AddHandler(UIElement.PointerReleasedEvent,
            new PointerEventHandler((_, e) =>
            FinishHorizontalPan(row, state, e)), true);
        row.AddHandler(UIElement.PointerCanceledEvent,
            new PointerEventHandler((_, e) =>
            FinishHorizontalPan(row, state, e)), true);
        row.AddHandler(UIElement.PointerCaptureLostEvent,
            new PointerEventHandler((_, e) =>
            FinishHorizontalPan(row, state, e)), true);
    }

    private static void FinishHorizontalPan(ScrollViewer row, HorizontalPanState state, PointerRoutedEventArgs e)
    {
        if (!state.Dragging)
            return;

        var velocity = state.Velocity;
        state.Dragging = false;
        state.Velocity = 0;
        try { row.ReleasePointerCapture(e.Pointer); } catch { }

        var max = Math.Max(0, row.ExtentWidth - row.ViewportWidth);
        if (Math.Abs(velocity) > 0.05)
        {
            // The fling projects 180 ms of motion; 1.5 px/ms release travels 270 pixels, animated
            // by ChangeView.
            var offset = Math.Clamp(row.HorizontalOffset - velocity * 180, 0, max);
            row.ChangeView(offset, null, null, false);
        }
        e.Handled = true;
    }

    private sealed class HorizontalPanState
    {
        public double StartX;
        public double StartOffset;
        public double LastX;
        public double Velocity;
        public DateTime LastTime;
        public bool Dragging;
    }

    private static readonly ConditionalWeakTable<ScrollViewer, HorizontalPanState>
    _horizontalPan = new();

    /// <summary>
    /// Wheel input first synchronizes with WinUI's discrete wheel delta, then
    /// converges independently of that notch. Negative delta means "down".
    /// </summary>
    public static void ScrollBy(ScrollViewer sv, int wheelDelta)
    {
        if (sv is null || sv.ScrollableHeight <= 0)
            return;

        // Ensures state exists even for a viewer that was never attached explicitly.
        Attach(sv);
        _states.TryGetValue(sv, out var state);
        if (state is null) return;

        if (wheelDelta == 0 || !sv.IsLoaded)
            return;

        // While animating or awaiting the final offset, VerticalOffset can lag the animation, so
        // the tracked position is used.
        var current = state.AnimationRunning || state.AwaitingFinalOffset
            ? state.Position
            : sv.VerticalOffset;
        var delta = wheelDelta * WheelTravelFactor;
        // Notches accumulate onto the pending target; a negative delta raises the offset. From
        // 100, delta -120 targets 186.4.
        var next = Math.Clamp(
            (state.Target ?? current) - delta, 0, sv.ScrollableHeight);
        // A target already clamped at an edge needs no restart.
        if (state.AnimationRunning && next == state.Target)
            return;
        // Moves of a pixel or less at rest are dropped.
        if (!state.AnimationRunning && Math.Abs(next - current) <= PixelSize(sv))
            return;

        state.Target = next;
        StartScrollAnimation(sv, state);
    }

    private static double PixelSize(ScrollViewer sv)
    {
        // One physical pixel in view units; at scale 1.5 that is about 0.667.
        return 1.0 / (sv.XamlRoot?.RasterizationScale ?? 1.0);
    }

    private static void StartScrollAnimation(ScrollViewer sv, State state)
    {
        if (state.AnimationRunning)
            return;

        state.AnimationRunning = true;
        // After a settle the tracked position is kept, since VerticalOffset may not yet reflect
        // the last request.
        if (!state.AwaitingFinalOffset)
            state.Position = sv.VerticalOffset;
        state.AwaitingFinalOffset = false; // A new gesture starts from the last animated position.
        state.LastFrameTimestamp = Stopwatch.GetTimestamp();
        // The delegate is created once so the same instance can later be removed from Rendering.
        state.RenderHandler ??= (_, _) => AdvanceScrollAnimation(sv, state);
        CompositionTarget.Rendering += state.RenderHandler;
    }

    private static void AdvanceScrollAnimation(ScrollViewer sv, State state)
    {
        if (state.Target is not double target || sv.ScrollableHeight <= 0)
        {
            StopScrollAnimation(state);
            return;
        }

        // ScrollableHeight can shrink mid-animation, so the target is re-clamped every frame.
        target = Math.Clamp(target, 0, sv.ScrollableHeight);
        state.Target = target;
        var now = Stopwatch.GetTimestamp();
        var elapsed = (double)(now - state.LastFrameTimestamp) / Stopwatch.Frequency;
        state.LastFrameTimestamp = now;
        if (elapsed <= 0)
            return;

        var displacement = state.Position - target;
        // Exact critically damped spring step, stable for any frame length. Displacement -100,
        // velocity 0, dt 1/60 gives next ≈ target - 96.3 and velocity ≈ +400.
        var acceleration = state.Velocity + ResponseRate * displacement;
        var decay = Math.Exp(-ResponseRate * elapsed);
        var next = Math.Clamp(
            target + (displacement + acceleration * elapsed) * decay,
            0, sv.ScrollableHeight);
        state.Velocity = (state.Velocity - ResponseRate * acceleration * elapsed) * decay;
        state.Position = next;
        // At an edge, residual velocity would keep pressing against the bound, so it is dropped.
        if (next <= 0 || next >= sv.ScrollableHeight)
            state.Velocity = 0;

        var pixel = PixelSize(sv);
        // A released drag can already be at the requested edge. Treat that
        // degenerate zero-distance "animation" as complete immediately; no
        // unrelated velocity path may scroll a settled page again.
        var settled = ((target == 0 || target == sv.ScrollableHeight) &&
                       Math.Abs(target - next) <= pixel) ||
            (Math.Abs(target - next) <= pixel * 0.5 &&
             Math.Abs(state.Velocity) < 4.0);
        if (settled)
        {
            StopScrollAnimation(state);
            next = target;
            state.Position = target;
            state.Target = target;
            // The final offset is still awaited so ViewChanged can match it against
            // LastRequestedOffset.
            state.AwaitingFinalOffset = true;
        }

        // Hundreds of Stopwatch ticks can map to the same pixel; coalesce those
        // duplicate requests, but keep each actually distinct offset deterministic.
        if (!settled && Math.Abs(next - state.LastRequestedOffset) < pixel * 0.5)
            return;

        try
        {
            state.LastRequestedOffset = next;
            /* Built-in animation disabled: this render loop supplies the
             * motion itself. */
            sv.ChangeView(null, next, null, true);
            // When the viewer applied the offset synchronously, no final view change needs to be
            // awaited.
            if (settled && Math.Abs(sv.VerticalOffset - next) <= pixel)
            {
                state.AwaitingFinalOffset = false;
                state.Target = null;
            }
        }
        catch { StopScrollAnimation(state); }
    }

    private static void StopScrollAnimation(State state)
    {
        // Rendering is only subscribed while running, so only then is there a handler to remove.
        if (state.AnimationRunning && state.RenderHandler is not null)
            CompositionTarget.Rendering -= state.RenderHandler;

        state.AnimationRunning = false;
        state.Velocity = 0;
        state.Target = null;
        state.AwaitingFinalOffset = false;
        state.LastRequestedOffset = double.NaN;
    }
}
