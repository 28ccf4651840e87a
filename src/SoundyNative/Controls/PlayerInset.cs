/*
 * Adds bottom clearance to a page's first vertically scrollable ScrollViewer by raising the bottom
 * margin of its content and folding any bottom padding into that margin. Apply tries at once and,
 * if no such scroller with FrameworkElement content exists yet, tries again whenever the page
 * raises Loaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;

namespace SoundyNative.Controls
{
    /// <summary>Gives every library scroll enough bottom clearance for the floating player so its
    /// final rows and rounded controls come fully into view.</summary>
    public static class PlayerInset
    {
        /// <summary>
        /// Clearance, in device-independent pixels, set as the content's minimum bottom margin.
        /// </summary>
        public const double Bottom = 120;

        public static void Apply(FrameworkElement? page)
        {
            if (page is null) return;
            // The Loaded handler stays subscribed, but a repeat run after success changes nothing
            // because the padding is already 0 and the margin already high enough.
            if (!TryApply(page))
                page.Loaded += (_, _) => TryApply(page);
        }

        private static bool TryApply(DependencyObject root)
        {
            var scroller = FindMainScroller(root);
            if (scroller?.Content is not FrameworkElement content) return false;
            var padding = scroller.Padding;
            // Bottom padding moves into the margin: padding 20 with margin 0 becomes padding 0 and
            // margin 140.
            var duplicatedLegacyRail = padding.Bottom;
            if (duplicatedLegacyRail > 0)
                scroller.Padding = new Thickness(padding.Left, padding.Top, padding.Right, 0);
            var margin = content.Margin;
            // The margin is only raised, never lowered, so content that already has at least the
            // target margin is left alone.
            if (margin.Bottom < Bottom + duplicatedLegacyRail)
                content.Margin = new Thickness(margin.Left, margin.Top, margin.Right, Bottom + duplicatedLegacyRail);
            return true;
        }

        private static ScrollViewer? FindMainScroller(DependencyObject root)
        {
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            // Breadth-first, so the shallowest match wins over nested scrollers; the root itself
            // can match, and scrollers with vertical scrolling or the vertical bar disabled are
            // passed over.
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current is ScrollViewer sv && sv.VerticalScrollMode != ScrollMode.Disabled &&
                    sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
                    return sv;
                var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(current);
                for (var i = 0; i < count; i++)
                    queue.Enqueue(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(current, i));
            }
            return null;
        }
    }
}
