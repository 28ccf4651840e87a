/*
 * Restyles the main window's chrome and animates its elements by driving transform properties
 * frame by frame. ApplyThemeUi paints slider fills and thumbs white, recolors the thin progress
 * bar and the fullscreen volume accent, then refreshes the top-nav and side-nav highlight for
 * _currentPage. ResetNavButtons returns every side-nav button to a transparent, gray,
 * medium-weight look, and UpdateTopNavSelection swaps filled or outline icons and white or gray
 * text, pulsing a button only when the page changes. The animation helpers all go through
 * EnsureTransforms for a scale, rotate and translate set, and each run is driven by a 16 ms
 * DispatcherTimer whose progress comes from elapsed wall-clock time rather than from counting
 * ticks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using SoundyNative.Services;
using SoundyNative.Models;
using Windows.Graphics;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;
using SoundyNative.Controls;

namespace SoundyNative;

public sealed partial class MainWindow : Window
{
    // ========================================================================
    // THEMING LOGIC
    // ========================================================================
    private void ApplyThemeUi()
    {
        // This one brush is shared by the normal fill and thumb keys, while each pointer-over key
        // gets its own new brush of the same white.
        var whiteBrush = new SolidColorBrush(Microsoft.UI.Colors.White);

        // Each control is null-checked and skipped if null, so the method still runs when some of
        // these named elements are null.
        if (PlayerProgressSlider != null)
        {
            // These keys are set in the slider's own Resources, so the override applies only to
            // this slider and not to other sliders.
            PlayerProgressSlider.Resources["SliderTrackValueFill"] = whiteBrush;
            PlayerProgressSlider.Resources["SliderTrackValueFillPointerOver"] = new SolidColorBrush(Microsoft.UI.Colors.White);
            PlayerProgressSlider.Resources["SliderThumbBackground"] = whiteBrush;
            PlayerProgressSlider.Resources["SliderThumbBackgroundPointerOver"] = new SolidColorBrush(Microsoft.UI.Colors.White);
        }
        
        if (PlayerThinProgress != null) PlayerThinProgress.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 224, 224, 224));
        
        if (VolumeSlider != null)
        {
            VolumeSlider.Resources["SliderTrackValueFill"] = whiteBrush;
            VolumeSlider.Resources["SliderTrackValueFillPointerOver"] = new SolidColorBrush(Microsoft.UI.Colors.White);
            VolumeSlider.Resources["SliderThumbBackground"] = whiteBrush;
            VolumeSlider.Resources["SliderThumbBackgroundPointerOver"] = new SolidColorBrush(Microsoft.UI.Colors.White);
        }

        // The fullscreen slider overrides only the normal fill and thumb, so its pointer-over
        // brushes keep whatever the template supplies.
        if (FsProgressSlider != null)
        {
            FsProgressSlider.Resources["SliderTrackValueFill"] = whiteBrush;
            FsProgressSlider.Resources["SliderThumbBackground"] = whiteBrush;
        }
        // When _vm is null, a null track is passed on rather than skipping the call.
        ApplyFullscreenVolumeAccent(GetVibrantColorForTrack(_vm?.CurrentTrack));

        // The top nav is refreshed first, then the side nav through the switch; "Search" and any
        // unlisted page have no case, so the side nav is left as it was for them.
        UpdateTopNavSelection(_currentPage);
        switch (_currentPage)
        {
            case "Home": HighlightSideNav(SideHome); break;
            case "Discover": HighlightSideNav(SideDiscover); break;
            case "Library": HighlightSideNav(SideLibrary); break;
            case "LostMedia": HighlightSideNav(SideLostMedia); break;
            case "Settings": HighlightSideNav(SideSettingsBtn); break;
        }
    }
    // ========================================================================
    // NAVIGATION LOGIC
    // ========================================================================
    private void ResetNavButtons()
    {
        // Clearing _activeSideBtn drops the record of which side button is highlighted, so the
        // next highlight starts from a clean state.
        _activeSideBtn = null;
        var transparent = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        var grayText = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 154, 155, 163));
        var normalWeight = Microsoft.UI.Text.FontWeights.Medium;
        var normalThickness = new Thickness(1);
        
        // Home, Discover, Search, Library and LostMedia and their icons are used without null
        // checks and must exist; the settings, liked and history controls are optional.
        SideHome.Background = transparent; SideHome.BorderBrush = transparent; SideHome.BorderThickness = normalThickness; SideHome.Foreground = grayText; SideHome.FontWeight = normalWeight;
        SideDiscover.Background = transparent; SideDiscover.BorderBrush = transparent; SideDiscover.BorderThickness = normalThickness; SideDiscover.Foreground = grayText; SideDiscover.FontWeight = normalWeight;
        SideSearch.Background = transparent; SideSearch.BorderBrush = transparent; SideSearch.BorderThickness = normalThickness; SideSearch.Foreground = grayText; SideSearch.FontWeight = normalWeight;
        SideLibrary.Background = transparent; SideLibrary.BorderBrush = transparent; SideLibrary.BorderThickness = normalThickness; SideLibrary.Foreground = grayText; SideLibrary.FontWeight = normalWeight;
        SideLostMedia.Background = transparent; SideLostMedia.BorderBrush = transparent; SideLostMedia.BorderThickness = normalThickness; SideLostMedia.Foreground = grayText; SideLostMedia.FontWeight = normalWeight;
        if (SideSettingsBtn != null) { SideSettingsBtn.Background = transparent; SideSettingsBtn.BorderBrush = transparent; SideSettingsBtn.BorderThickness = normalThickness; SideSettingsBtn.Foreground = grayText; SideSettingsBtn.FontWeight = normalWeight; }
        // The liked and history buttons keep their own Foreground; only their text (and the
        // history icon) are grayed.
        if (SideLikedBtn != null) { SideLikedBtn.Background = transparent; SideLikedBtn.BorderBrush = transparent; SideLikedBtn.BorderThickness = normalThickness; SideLikedBtn.FontWeight = normalWeight; if (SideLikedText != null) SideLikedText.Foreground = grayText; }
        if (SideHistoryBtn != null) { SideHistoryBtn.Background = transparent; SideHistoryBtn.BorderBrush = transparent; SideHistoryBtn.BorderThickness = normalThickness; SideHistoryBtn.FontWeight = normalWeight; if (SideHistoryText != null) SideHistoryText.Foreground = grayText; if (SideHistoryIcon != null) SideHistoryIcon.Foreground = grayText; }
        SideHomeIcon.Foreground = grayText; SideDiscoverIcon.Foreground = grayText; SideSearchIcon.Foreground = grayText;
        SideLibraryIcon.Foreground = grayText; SideLostMediaIcon.Foreground = grayText;
        if (SideSettingsIcon != null) SideSettingsIcon.Foreground = grayText;
    }

    /// <summary>
    /// Matching is by exact page string: only Home, Discover and Library swap to a filled symbol,
    /// and LostMedia has no text label to recolor.
    /// </summary>
    private void UpdateTopNavSelection(string page)
    {
        var whiteBrush = new SolidColorBrush(Microsoft.UI.Colors.White);
        var grayBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 148, 148, 154));

        if (TopNavHomeIcon != null) TopNavHomeIcon.Symbol = page == "Home" ? SfSymbol.HomeFill : SfSymbol.Home;
        if (TopNavDiscoverIcon != null) TopNavDiscoverIcon.Symbol = page == "Discover" ? SfSymbol.DiscoverFill : SfSymbol.Discover;
        if (TopNavLibraryIcon != null) TopNavLibraryIcon.Symbol = page == "Library" ? SfSymbol.LibraryFill : SfSymbol.Library;

        if (TopNavHomeIcon != null) TopNavHomeIcon.Foreground = page == "Home" ? whiteBrush : grayBrush;
        if (TopNavDiscoverIcon != null) TopNavDiscoverIcon.Foreground = page == "Discover" ? whiteBrush : grayBrush;
        if (TopNavSearchIcon != null) TopNavSearchIcon.Foreground = page == "Search" ? whiteBrush : grayBrush;
        if (TopNavLibraryIcon != null) TopNavLibraryIcon.Foreground = page == "Library" ? whiteBrush : grayBrush;
        if (TopNavLostMediaIcon != null) TopNavLostMediaIcon.Foreground = page == "LostMedia" ? whiteBrush : grayBrush;
        if (TopNavSettingsIcon != null) TopNavSettingsIcon.Foreground = page == "Settings" ? whiteBrush : grayBrush;

        if (TopNavHomeText != null) TopNavHomeText.Foreground = page == "Home" ? whiteBrush : grayBrush;
        if (TopNavDiscoverText != null) TopNavDiscoverText.Foreground = page == "Discover" ? whiteBrush : grayBrush;
        if (TopNavSearchText != null) TopNavSearchText.Foreground = page == "Search" ? whiteBrush : grayBrush;
        if (TopNavLibraryText != null) TopNavLibraryText.Foreground = page == "Library" ? whiteBrush : grayBrush;
        if (TopNavSettingsText != null) TopNavSettingsText.Foreground = page == "Settings" ? whiteBrush : grayBrush;

        // Recoloring runs on every call, but the pulse fires only when the page differs from the
        // last one pulsed, so calling again for the same page, as ApplyThemeUi does, does not
        // replay it.
        if (_lastTopNavSelection != page)
        {
            // "Profile" shares the settings button, and any unlisted page yields null.
            Button? navBtn = page switch
            {
                "Home" => TopNavHome,
                "Discover" => TopNavDiscover,
                "Search" => TopNavSearch,
                "Library" => TopNavLibrary,
                "LostMedia" => TopNavLostMedia,
                "Settings" or "Profile" => TopNavSettings,
                _ => null
            };
            
            NavigationIconMotion.Pulse(navBtn);
            _lastTopNavSelection = page;
        }
    }

    // ========================================================================
    // SPRING ANIMATION ENGINE
    // ========================================================================

    private static (ScaleTransform scale, RotateTransform rotate, TranslateTransform translate)
        EnsureTransforms(FrameworkElement elem)
    {
        // An existing group is reused: the first child of each transform type is kept and any
        // missing type is appended at the end, so child order (and thus the order transforms
        // apply) can differ from the fresh scale, rotate, translate order. The origin is left
        // unchanged in this case.
        if (elem.RenderTransform is TransformGroup grp)
        {
            var sc = grp.Children.OfType<ScaleTransform>().FirstOrDefault();
            if (sc == null) { sc = new ScaleTransform(); grp.Children.Add(sc); }
            var ro = grp.Children.OfType<RotateTransform>().FirstOrDefault();
            if (ro == null) { ro = new RotateTransform(); grp.Children.Add(ro); }
            var tr = grp.Children.OfType<TranslateTransform>().FirstOrDefault();
            if (tr == null) { tr = new TranslateTransform(); grp.Children.Add(tr); }
            return (sc, ro, tr);
        }
        // Wrapping the existing instance keeps its current values and any other references to it
        // still drive the element.
        if (elem.RenderTransform is ScaleTransform existingScale)
        {
            // Already a ScaleTransform — upgrade to group that also has Rotate+Translate
            var grp2 = new TransformGroup();
            grp2.Children.Add(existingScale);
            var ro2 = new RotateTransform(); grp2.Children.Add(ro2);
            var tr2 = new TranslateTransform(); grp2.Children.Add(tr2);
            elem.RenderTransform = grp2;
            // A centered origin makes scaling and rotation happen around the element's middle
            // instead of its top-left corner.
            elem.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            return (existingScale, ro2, tr2);
        }
        if (elem.RenderTransform is RotateTransform existingRot)
        {
            var grp3 = new TransformGroup();
            var sc3 = new ScaleTransform();
            grp3.Children.Add(sc3);
            grp3.Children.Add(existingRot);
            var tr3 = new TranslateTransform();
            grp3.Children.Add(tr3);
            elem.RenderTransform = grp3;
            elem.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            return (sc3, existingRot, tr3);
        }
        if (elem.RenderTransform is TranslateTransform existingTr)
        {
            var grp4 = new TransformGroup();
            var sc4 = new ScaleTransform();
            grp4.Children.Add(sc4);
            var ro4 = new RotateTransform();
            grp4.Children.Add(ro4);
            grp4.Children.Add(existingTr);
            elem.RenderTransform = grp4;
            elem.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            return (sc4, ro4, existingTr);
        }
        // No transform — create full TransformGroup
        var group = new TransformGroup();
        var sc2 = new ScaleTransform();
        var ro3 = new RotateTransform();
        var tr4 = new TranslateTransform();
        group.Children.Add(sc2);
        group.Children.Add(ro3);
        group.Children.Add(tr4);
        elem.RenderTransform = group;
        elem.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        return (sc2, ro3, tr4);
    }

    /// <summary>Underdamped spring — overshoots target then settles.</summary>
    private void AnimateSpringScale(FrameworkElement elem, double targetScale,
        double durationMs = 180)
    {
        if (elem == null) return;
        // Cancel any in-flight scale animation
        if (_springAnimTimers.TryGetValue(elem, out var prev))
        {
            // Stopping the old timer before reading ScaleX means the new run starts from wherever
            // the interrupted one left off, so the motion stays continuous.
            prev.Stop();
            _springAnimTimers.Remove(elem);
        }

        var (st, _, _) = EnsureTransforms(elem);
        // Only ScaleX is read as the start value; ScaleY is overwritten with the same value on
        // every frame.
        double startScale = st.ScaleX;
        double dScale = targetScale - startScale;
        // The previous timer has already been stopped, so a near-zero change leaves the scale
        // frozen at its current value with no new timer.
        if (Math.Abs(dScale) < 0.001) return;

        var startTicks = DateTime.UtcNow.Ticks;
        double durationSec = durationMs / 1000.0;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _springAnimTimers[elem] = timer;
        timer.Tick += (_, _) =>
        {
            // Ticks are 100 ns units, so dividing by 1e7 gives seconds and then by the duration
            // gives progress in 0..1; 90 ms into a 180 ms run gives t = 0.5.
            double t = Math.Clamp((DateTime.UtcNow.Ticks - startTicks) / 1e7 / durationSec, 0.0, 1.0);
            // Overshoots slightly over 1.0 then settles
            double u = t - 1.0;
            // This back-out curve is 0 at t = 0 and 1 at t = 1; at t = 0.5 it gives about 0.963,
            // and it peaks near 1.018 around t ≈ 0.72, so scaling from 1.0 to 1.2 briefly reaches
            // about 1.204.
            double outVal = t >= 1.0 ? 1.0 : 1.0 + 1.70158 * u * u * u + 0.70158 * u * u;
            double scale = startScale + dScale * outVal;
            st.ScaleX = scale;
            st.ScaleY = scale;
            if (t >= 1.0)
            {
                // On completion the timer is stopped and unregistered, and the scale is snapped to
                // the exact target to remove any rounding left by the curve.
                timer.Stop();
                _springAnimTimers.Remove(elem);
                st.ScaleX = targetScale;
                st.ScaleY = targetScale;
            }
        };
        timer.Start();
    }

    /// <summary>Spring rotation — smooth spring settle.</summary>
    private void AnimateRotateSpring(FrameworkElement elem, double targetAngle,
        double durationMs = 220)
    {
        if (elem == null) return;
        // Rotation timers aren't recorded in _springAnimTimers, so a second call starts another
        // timer while an earlier one keeps ticking, and both write rt.Angle until each finishes.
        var (_, rt, _) = EnsureTransforms(elem);
        double startAngle = rt.Angle;
        double dAngle = targetAngle - startAngle;
        // The skip threshold is 0.01 degrees, coarser than the 0.001 used for scale and
        // translation.
        if (Math.Abs(dAngle) < 0.01) return;

        long startTicks = DateTime.UtcNow.Ticks;
        double durationSec = durationMs / 1000.0;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            double t = Math.Clamp((DateTime.UtcNow.Ticks - startTicks) / 1e7 / durationSec, 0.0, 1.0);
            // Same back-out curve as the scale spring, so the angle overshoots the target by about
            // 1.8% of the turn before settling.
            double u = t - 1.0, outVal = t >= 1.0 ? 1.0 : 1.0 + 1.70158 * u * u * u + 0.70158 * u * u;
            rt.Angle = startAngle + dAngle * outVal;
            if (t >= 1.0) { timer.Stop(); rt.Angle = targetAngle; }
        };
        timer.Start();
    }

    /// <summary>Spring translation — slides element from current offset to target.</summary>
    private void AnimateTranslateSpring(FrameworkElement elem, double targetX, double targetY,
        double durationMs = 180)
    {
        if (elem == null) return;
        var (_, _, tt) = EnsureTransforms(elem);
        double startX = tt.X, startY = tt.Y;
        double dx = targetX - startX, dy = targetY - startY;
        // The animation is skipped only if both axes are already within 0.001 of their targets; a
        // move along one axis still runs.
        if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001) return;

        long startTicks = DateTime.UtcNow.Ticks;
        double durationSec = durationMs / 1000.0;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            double t = Math.Clamp((DateTime.UtcNow.Ticks - startTicks) / 1e7 / durationSec, 0.0, 1.0);
            double u = t - 1.0, outVal = t >= 1.0 ? 1.0 : 1.0 + 1.70158 * u * u * u + 0.70158 * u * u;
            tt.X = startX + dx * outVal;
            tt.Y = startY + dy * outVal;
            if (t >= 1.0) { timer.Stop(); tt.X = targetX; tt.Y = targetY; }
        };
        timer.Start();
    }

    /// <summary>Bell-swing rotation: oscillates ±20° decaying back to 0.</summary>
    private void AnimateBellSwing(FrameworkElement elem)
    {
        if (elem == null) return;
        var (_, rt, _) = EnsureTransforms(elem);
        long startTicks = DateTime.UtcNow.Ticks;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            // Progress is normalized over a fixed 0.55 s and not clamped, because the check below
            // ends the run once it reaches 1.
            double t = (DateTime.UtcNow.Ticks - startTicks) / 1e7 / 0.55;
            if (t >= 1.0) { timer.Stop(); rt.Angle = 0; return; }
            // sin(t·5π) gives two and a half swings, and (1 − t) shrinks them linearly; at t = 0.1
            // the angle is 20·1·0.9 = 18°. The swing always centers on 0 and ends there, whatever
            // rotation the element had before.
            rt.Angle = 20.0 * Math.Sin(t * 5 * Math.PI) * (1 - t);
        };
        timer.Start();
    }

}
