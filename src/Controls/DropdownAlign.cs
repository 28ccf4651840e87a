using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace SoundyNative.Controls;

// Repositions a ComboBox's open drop-down so it is anchored to the control:
// below it when the list fits there, otherwise above it when there is room
// above. The list is never narrower than the control.
public static class DropdownAlign
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(DropdownAlign),
            new PropertyMetadata(false, OnEnabledChanged));
    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool v) => o.SetValue(EnabledProperty, v);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox cb)
            return;
        // Always unsubscribe first, so setting true twice never adds the handler twice.
        cb.DropDownOpened -= OnOpened;
        if (e.NewValue is bool on && on)
            cb.DropDownOpened += OnOpened;
    }

    private static void OnOpened(object? sender, object e)
    {
        if (sender is not ComboBox cb)
            return;
        // One dispatch later so the popup's ItemsPresenter has been measured.
        cb.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => Align(cb));
    }

    private static void Align(ComboBox cb)
    {
        try
        {
            var popup = FindPopup(cb);
            if (popup?.Child is not FrameworkElement host || cb.XamlRoot is null)
                return;
            // Never narrower than the control itself.
            if (host.ActualWidth < cb.ActualWidth)
                host.MinWidth = cb.ActualWidth;
            // Re-measure so ActualHeight reflects any new MinWidth.
            host.UpdateLayout();

            var origin = cb.TransformToVisual(null).TransformPoint(new Point(0, 0));
            var windowH = cb.XamlRoot.Size.Height;
            var popupH = host.ActualHeight;
            const double gap = 6;

            // Below fits if it leaves 8 px at the window bottom. For example, with Y 400, control
            // height 32 and list 200 in a 500 px window, 638 exceeds 492, so the list opens above
            // because 400-6-200=194 ≥ 8.
            var below = origin.Y + cb.ActualHeight + gap + popupH <= windowH - 8;
            // If neither side fits, it still opens below.
            var openBelow = below || origin.Y - gap - popupH < 8;

            // Position relative to wherever the popup host currently is.
            var hostOrigin = popup.TransformToVisual(null).TransformPoint(new Point(0, 0));
            // Offsets are relative to where the popup host currently sits.
            var dx = origin.X - hostOrigin.X;
            var dy = origin.Y - hostOrigin.Y;

            popup.HorizontalOffset = dx;
            popup.VerticalOffset = openBelow
                ? dy + cb.ActualHeight + gap
                : dy - popupH - gap;

            // Clear any margin so it does not shift the computed placement.
            host.Margin = new Thickness(0);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Depth-first search that returns the first popup found.
    /// </summary>
    private static Popup? FindPopup(DependencyObject root)
    {
        var n = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Popup p)
                return p;
            var found = FindPopup(child);
            if (found is not null)
                return found;
        }
        return null;
    }
}
