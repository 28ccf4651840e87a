/*
 * Gives sidebar buttons hover, press and release feedback by animating the Scale of the
 * composition visual behind each SfIcon inside a button, so layout and the control tree stay
 * untouched. Attach takes buttons directly, or walks a root element's visual tree to collect them,
 * and subscribes four pointer handlers per button, recorded in a static set. Each handler picks a
 * target scale and calls Animate, which finds the button's icons, centers their scale origin
 * through Prepare and starts a one-keyframe animation. Pulse follows the same path with a
 * three-keyframe bump. Attach on a root sees only the buttons in its visual tree at the time of
 * the call.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace SoundyNative.Controls
{
    /// <summary>Subtle, compositor-driven sidebar interactions: icon scale animations run on the
    /// visual layer instead of mutating the control tree.</summary>
    public static class NavigationIconMotion
    {
        /// <summary>
        /// Shared by every Attach call; a button's presence here is what stops its handlers from
        /// being subscribed a second time.
        /// </summary>
        private static readonly HashSet<Button> AttachedButtons = new();

        public static void Attach(params Button?[] buttons)
        {
            foreach (var b in buttons)
            {
                // Null entries are skipped, and Add returning false for a button already in the
                // set skips it too, so repeated Attach calls are harmless.
                if (b is null || !AttachedButtons.Add(b)) continue;
                b.PointerEntered += OnPointerEntered;
                b.PointerExited += OnPointerExited;
                b.PointerPressed += OnPointerPressed;
                b.PointerReleased += OnPointerReleased;
            }
        }

        /// <summary>
        /// Collects buttons depth-first, including root itself when it is a Button, then passes
        /// them to the array overload, which drops any already attached.
        /// </summary>
        public static void Attach(FrameworkElement root)
        {
            var buttons = new List<Button>();
            CollectButtons(root, buttons);
            Attach(buttons.ToArray());
        }

        /// <summary>Pause-button gesture: a small crisp pulse without visual-tree mutation.</summary>
        public static void Pulse(Button? button)
        {
            if (button is null) return;
            foreach (var icon in FindIcons(button))
            {
                var visual = Prepare(icon);
                var compositor = visual.Compositor;
                var animation = compositor.CreateVector3KeyFrameAnimation();
                var easing = compositor.CreateCubicBezierEasingFunction(new Vector2(0.25f, 0.10f), new Vector2(0.25f, 1.00f));
                // The keyframe at 0 forces the scale to 1 first, even mid-hover, then it rises to
                // 1.045 at 45% of the 175 ms (about 79 ms) and ends back at 1.
                animation.InsertKeyFrame(0f, Vector3.One);
                animation.InsertKeyFrame(0.45f, new Vector3(1.045f), easing);
                animation.InsertKeyFrame(1f, Vector3.One, easing);
                animation.Duration = TimeSpan.FromMilliseconds(175);
                // Starting an animation on Scale replaces one already running on that property,
                // such as a hover animation from Animate.
                visual.StartAnimation(nameof(Visual.Scale), animation);
            }
        }

        private static void OnPointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // IsPointerOver is passed as the hovered flag, which chooses the 150 ms duration when
            // true and 120 ms when false.
            if (sender is Button b) Animate(b, 1.035f, b.IsPointerOver);
        }

        private static void OnPointerExited(object sender, PointerRoutedEventArgs e)
        {
            // Exit always returns the icon to scale 1 with the 120 ms duration.
            if (sender is Button b) Animate(b, 1f, false);
        }

        private static void OnPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Press shrinks to 0.97 whether or not the pointer is over the button.
            if (sender is Button b) Animate(b, .97f, false);
        }

        private static void OnPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            // If the pointer is still over the button the icon goes back to 1.035 over 150 ms; if
            // it has left, it settles at 1 over 120 ms.
            if (sender is Button b) Animate(b, b.IsPointerOver ? 1.035f : 1f, b.IsPointerOver);
        }

        private static void Animate(Button button, float scale, bool hovered)
        {
            foreach (var icon in FindIcons(button))
            {
                var visual = Prepare(icon);
                var compositor = visual.Compositor;
                var animation = compositor.CreateVector3KeyFrameAnimation();
                var easing = compositor.CreateCubicBezierEasingFunction(new Vector2(.2f, 0f), new Vector2(0f, 1f));
                // With only a final keyframe the animation starts from the visual's current scale,
                // so a press that interrupts a hover moves smoothly from wherever the icon is
                // instead of jumping.
                animation.InsertKeyFrame(1f, new Vector3(scale), easing);
                animation.Duration = TimeSpan.FromMilliseconds(hovered ? 150 : 120);
                visual.StartAnimation(nameof(Visual.Scale), animation);
            }
        }

        private static Visual Prepare(SfIcon icon)
        {
            var visual = ElementCompositionPreview.GetElementVisual(icon);
            // Scaling pivots on the icon's middle, taken from its current ActualWidth and
            // ActualHeight on every call; a 16×16 icon gets (8, 8, 0). Before the icon's first
            // layout both sizes are 0, so the pivot is its top-left corner.
            visual.CenterPoint = new Vector3((float)(icon.ActualWidth / 2), (float)(icon.ActualHeight / 2), 0f);
            return visual;
        }

        private static IEnumerable<SfIcon> FindIcons(DependencyObject root)
        {
            // Lazy and depth-first: the root is yielded before its descendants, and the search
            // still continues into an SfIcon's own children.
            if (root is SfIcon icon) yield return icon;
            var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
                foreach (var child in FindIcons(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i)))
                    yield return child;
        }

        private static void CollectButtons(DependencyObject root, ICollection<Button> buttons)
        {
            // The walk continues below a matched Button, so buttons nested inside it are collected
            // as well.
            if (root is Button b) buttons.Add(b);
            var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
                CollectButtons(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i), buttons);
        }
    }
}
