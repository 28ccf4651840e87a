/*
 * Places children left to right in rows, starting a new row when the next child would pass the
 * available width, capped by MaxWidth, with HorizontalSpacing between items and VerticalSpacing
 * between rows. Measure and arrange run the same row-breaking walk, so arranged positions match
 * the measured size.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using Windows.Foundation;

namespace SoundyNative.Controls
{
    /// <summary>A simple non-virtualizing wrap layout: fixed vertical/horizontal spacing
    /// between items, wrapping when a row would exceed the available width.</summary>
    public sealed class WrapPanel : Panel
    {
        /// <summary>
        /// Plain CLR properties: setting either one does not trigger a new layout pass by itself.
        /// </summary>
        public double HorizontalSpacing { get; set; }
        public double VerticalSpacing { get; set; }

        protected override Size MeasureOverride(Size available)
        {
            var width = double.IsInfinity(available.Width) ? MaxWidth : Math.Min(available.Width, MaxWidth);
            // An unbounded width with no MaxWidth limit would never wrap, so 10000 becomes the row
            // limit.
            if (double.IsInfinity(width) || double.IsNaN(width)) width = 10000;
            double rowX = 0, rowY = 0, rowH = 0, maxW = 0;
            foreach (UIElement child in Children)
            {
                child.Measure(new Size(width, double.PositiveInfinity));
                var d = child.DesiredSize;
                // rowX > 0 keeps a child wider than the row on a row of its own instead of
                // breaking before it. With width 100, spacing 10 and children 40 wide, the second
                // child ends at rowX 100 and the third, 100 + 40 > 100, wraps.
                if (rowX > 0 && rowX + d.Width > width) { rowY += rowH + VerticalSpacing; rowX = 0; rowH = 0; }
                rowX += d.Width + HorizontalSpacing;
                rowH = Math.Max(rowH, d.Height);
                // Subtracting the trailing spacing gives the row's real width.
                maxW = Math.Max(maxW, rowX - HorizontalSpacing);
            }
            return new Size(maxW, rowY + rowH);
        }

        protected override Size ArrangeOverride(Size final)
        {
            var width = Math.Min(final.Width, MaxWidth);
            double rowX = 0, rowY = 0, rowH = 0;
            foreach (UIElement child in Children)
            {
                var d = child.DesiredSize;
                // Half a pixel of slack keeps a row that just fitted during measure from splitting
                // when the final width comes out slightly smaller.
                if (rowX > 0 && rowX + d.Width > width + 0.5) { rowY += rowH + VerticalSpacing; rowX = 0; rowH = 0; }
                child.Arrange(new Rect(rowX, rowY, d.Width, d.Height));
                rowX += d.Width + HorizontalSpacing;
                rowH = Math.Max(rowH, d.Height);
            }
            // Returns the whole final size handed in, not the extent of the rows.
            return final;
        }
    }
}
