using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace SoundyNative.Controls;

/// <summary>
/// Attached behavior enabling liquid/eased mouse-wheel scrolling on any ScrollViewer
/// (or control hosting one — e.g. ComboBox dropdowns, which get the smooth attachment
/// when their popup opens). Touch input is left completely untouched.
/// </summary>
public static class SmoothWheel
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(SmoothWheel),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool v) => o.SetValue(EnabledProperty, v);

    // Each ScrollViewer gets hooked at most once (collected automatically with it).
    private static readonly ConditionalWeakTable<ScrollViewer, object> Hooked = new();

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a true value does anything. Setting false adds and removes nothing.
        if (e.NewValue is not bool b || !b)
            return;

        // ComboBox: the dropdown's ScrollViewer only exists while the popup is open.
        if (d is ComboBox cb)
        {
            // The handler runs on every open. Hook skips ScrollViewers that are already hooked, so
            // handlers do not pile up.
            cb.DropDownOpened += (s, _) =>
            {
                // Low priority postpones the lookup until the popup content has been put in the
                // visual tree.
                cb.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    // Render container is back in the visual tree by now -> Popup.Child.
                    if (FindPopup(cb)?.Child is { } child)
                        Hook(FindScrollViewer(child));
                });
            };
            return;
        }

        if (d is FrameworkElement fe)
        {
            // Loaded may fire again later. The Hooked table keeps it to one wheel handler per
            // ScrollViewer.
            fe.Loaded += (s, _) => Hook(fe as ScrollViewer ?? FindScrollViewer(fe));
        }
    }

    private static void Hook(ScrollViewer? sv)
    {
        if (sv is null || Hooked.TryGetValue(sv, out _))
            return;
        Hooked.Add(sv, new object());

        if (sv.Content is UIElement content)
        {
            Attach(sv, content);
        }
        else
        {
            // Content is not set yet, so attaching waits until the ScrollViewer loads.
            sv.Loaded += (s, _) =>
            {
                if (sv.Content is UIElement c)
                    Attach(sv, c);
            };
        }
    }

    private static void Attach(ScrollViewer sv, UIElement content)
    {
        // Vertical wheel notches are consumed here and the view is driven by LiquidScroll.
        content.PointerWheelChanged += (s, e) =>
        {
            PointerPoint pt = e.GetCurrentPoint(sv);
            // Horizontal wheels and views with nothing to scroll fall through to the default
            // handling.
            if (pt.Properties.IsHorizontalMouseWheel || sv.ScrollableHeight <= 0)
                return;

            int delta = pt.Properties.MouseWheelDelta;
            if (delta == 0) return;

            // Marking the event handled keeps the built-in scroll from also moving the view.
            e.Handled = true;
            LiquidScroll.ScrollBy(sv, delta);
        };
    }

    /// <summary>
    /// Depth-first. The root itself is never tested, unlike in FindScrollViewer.
    /// </summary>
    private static Popup? FindPopup(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is Popup p) return p;
            Popup? deep = FindPopup(child);
            if (deep != null) return deep;
        }
        return null;
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv) return sv;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            ScrollViewer? found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }
}
