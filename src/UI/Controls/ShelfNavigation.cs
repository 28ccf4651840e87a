/*
 * Wraps horizontally scrolling shelves in a grid that lays back and forward arrow buttons over the
 * scroller's edges. AttachTree walks a visual tree and collects each ScrollViewer whose horizontal
 * bar is hidden and whose vertical bar is disabled, then passes each one to Attach. Attach puts
 * the wrapper in the viewer's place in its parent panel and records a per-viewer State in a weak
 * table, so a viewer is wrapped only once. Arrow clicks call Scroll, and size, view and
 * scrollable-width changes call Update, which shows an arrow only when there is more content in
 * its direction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SoundyNative.Controls;

public static class ShelfNavigation
{
    public static void AttachTree(DependencyObject? root)
    {
        if (root == null) return;

        Stack<DependencyObject> stack = new();
        // Matches are wrapped only after the walk ends, because Attach reparents viewers and would
        // otherwise change the tree while it is being traversed.
        List<ScrollViewer> matches = new();
        stack.Push(root);
        while (stack.Count > 0)
        {
            DependencyObject current = stack.Pop();
            if (current is ScrollViewer viewer
                && viewer.HorizontalScrollBarVisibility == ScrollBarVisibility.Hidden
                && viewer.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
            {
                matches.Add(viewer);
            }

            int count;
            // If the child count can't be read, this node is skipped and the walk goes on with the
            // rest of the stack.
            try { count = VisualTreeHelper.GetChildrenCount(current); } catch { continue; }
            // Children are pushed last to first so they pop in their natural order, which gives a
            // pre-order walk.
            for (int i = count - 1; i >= 0; i--)
            {
                try { stack.Push(VisualTreeHelper.GetChild(current, i)); } catch { }
            }
        }

        foreach (ScrollViewer viewer in matches) Attach(viewer);
    }

    /// <summary>
    /// minimal selects the smaller arrow style. Nothing happens unless the viewer is a direct child
    /// of a Panel.
    /// </summary>
    public static void Attach(ScrollViewer? viewer, bool minimal = false)
    {
        // A viewer already in the table is left alone, so repeated calls do not nest wrappers.
        if (viewer == null || Attached.TryGetValue(viewer, out _)) return;
        if (VisualTreeHelper.GetParent(viewer) is not Panel parent) return;
        int index = parent.Children.IndexOf(viewer);
        if (index < 0) return;

        State state = new();
        // The wrapper takes over the viewer's alignment, margin and explicit size so that it fills
        // the same slot in the layout.
        Grid wrapper = new()
        {
            HorizontalAlignment = viewer.HorizontalAlignment,
            VerticalAlignment = viewer.VerticalAlignment,
            Margin = viewer.Margin,
            Width = viewer.Width,
            Height = viewer.Height
        };
        if (parent is Grid)
        {
            Grid.SetRow(wrapper, Grid.GetRow(viewer));
            Grid.SetColumn(wrapper, Grid.GetColumn(viewer));
            Grid.SetRowSpan(wrapper, Grid.GetRowSpan(viewer));
            Grid.SetColumnSpan(wrapper, Grid.GetColumnSpan(viewer));
        }
        if (parent is Canvas)
        {
            Canvas.SetLeft(wrapper, Canvas.GetLeft(viewer));
            Canvas.SetTop(wrapper, Canvas.GetTop(viewer));
        }

        // The viewer now stretches to fill the wrapper, and the wrapper already carries the
        // margin, so the margin is not applied twice.
        viewer.Margin = new Thickness(0);
        viewer.HorizontalAlignment = HorizontalAlignment.Stretch;
        viewer.VerticalAlignment = VerticalAlignment.Stretch;
        // The viewer is removed before it is added to the wrapper, because an element can have
        // only one parent at a time.
        parent.Children.RemoveAt(index);
        wrapper.Children.Add(viewer);

        state.Previous = CreateArrow(SfSymbol.ChevronLeft, "Прокрутить ленту назад", minimal);
        state.Next = CreateArrow(SfSymbol.ChevronRight, "Прокрутить ленту вперёд", minimal);
        state.Previous.HorizontalAlignment = HorizontalAlignment.Left;
        state.Next.HorizontalAlignment = HorizontalAlignment.Right;
        // The arrows are added after the viewer, so they are drawn above the scrolled content in
        // the shared grid cell.
        wrapper.Children.Add(state.Previous);
        wrapper.Children.Add(state.Next);
        // Inserting at the old index keeps the sibling order in the parent unchanged.
        parent.Children.Insert(index, wrapper);
        Attached.Add(viewer, state);

        state.Previous.Click += (_, _) => Scroll(viewer, -1);
        state.Next.Click += (_, _) => Scroll(viewer, 1);
        viewer.SizeChanged += (_, _) => Update(viewer, state);
        viewer.ViewChanged += (_, _) => Update(viewer, state);
        viewer.RegisterPropertyChangedCallback(ScrollViewer.ScrollableWidthProperty, (_, _) => Update(viewer, state));
        // On Loaded the update is queued for a later dispatcher turn, after the viewport and
        // scrollable width have had a chance to be measured.
        viewer.Loaded += (_, _) => viewer.DispatcherQueue.TryEnqueue(() => Update(viewer, state));
        Update(viewer, state);
    }

    /// <summary>
    /// The button holds only an icon, so its label goes into the automation name for screen
    /// readers. The corner radius is half the side, which makes it round. It starts collapsed and
    /// out of the tab order until Update shows it.
    /// </summary>
    private static Button CreateArrow(SfSymbol symbol, string label, bool minimal)
    {
        Button button = new()
        {
            Width = minimal ? 36 : 42,
            Height = minimal ? 36 : 42,
            Padding = new Thickness(0),
            Margin = minimal ? new Thickness(4, 0, 4, 0) : new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(minimal ? 18 : 21),
            Background = minimal
                ? new AcrylicBrush { TintColor = Windows.UI.Color.FromArgb(255, 10, 10, 12), TintOpacity = 0.42, TintLuminosityOpacity = 0.52, FallbackColor = Windows.UI.Color.FromArgb(218, 14, 14, 17) }
                : new AcrylicBrush { TintColor = Windows.UI.Color.FromArgb(255, 10, 10, 12), TintOpacity = 0.42, TintLuminosityOpacity = 0.52, FallbackColor = Windows.UI.Color.FromArgb(218, 14, 14, 17) },
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(34, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            IsTabStop = false,
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetName(button, label);
        button.Content = new SfIcon
        {
            Symbol = symbol,
            Size = minimal ? 13 : 15,
            Foreground = new SolidColorBrush(minimal ? Windows.UI.Color.FromArgb(255, 180, 180, 185) : Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return button;
    }

    /// <summary>
    /// Moves by 72% of the viewport, with a minimum of 180, clamps to the scrollable range and
    /// animates. Example: with viewport 1000, offset 100 and scrollable width 1500, forward goes to
    /// 820 and back gives -620, which clamps to 0.
    /// </summary>
    private static void Scroll(ScrollViewer viewer, int direction)
    {
        double max = Math.Max(0, viewer.ScrollableWidth);
        double distance = Math.Max(180, viewer.ViewportWidth * 0.72);
        double target = Math.Clamp(viewer.HorizontalOffset + direction * distance, 0, max);
        viewer.ChangeView(target, null, null, disableAnimation: false);
    }

    private static void Update(ScrollViewer viewer, State state)
    {
        double max = Math.Max(0, viewer.ScrollableWidth);
        double offset = viewer.HorizontalOffset;
        // A 2-pixel tolerance hides the arrows at the ends despite fractional offsets. With max
        // 500 and offset 499, the test 499 < 498 fails, so the forward arrow hides. A zero
        // viewport width, as before the first layout, hides both arrows.
        bool hasOverflow = viewer.ViewportWidth > 0 && max > 2;
        Visibility previous = hasOverflow && offset > 2 ? Visibility.Visible : Visibility.Collapsed;
        Visibility next = hasOverflow && offset < max - 2 ? Visibility.Visible : Visibility.Collapsed;
        // Visibility is written only when it changes, because Update runs on every view change
        // while scrolling.
        if (state.Previous.Visibility != previous) state.Previous.Visibility = previous;
        if (state.Next.Visibility != next) state.Next.Visibility = next;
    }

    /// <summary>
    /// Keys are held weakly, so a wrapped viewer's entry does not keep that viewer alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, State> Attached = new();
    private sealed class State
    {
        public Button Previous = null!;
        public Button Next = null!;
    }
}
