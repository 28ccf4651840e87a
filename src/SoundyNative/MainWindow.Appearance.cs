/*
 * Drives the window's visual presentation: short fade and transform animations on the cover art, a
 * looping pulse while audio buffers, interface zoom, passthrough title-bar regions, the sidebar or
 * top-bar navigation layout, and the background layers chosen in settings. Interface zoom pairs a
 * scale transform with resizing RootGrid to the host size divided by the scale. The zoom setter,
 * the host SizeChanged handler and the layout switch all end by recomputing the title-bar regions,
 * because size, zoom and button visibility move the clickable areas. _bufferingStoryboard is built
 * lazily once and reused on later buffering updates. Most members swallow exceptions so they can
 * run before the XAML elements exist.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Streams;
using Windows.System.Profile;
using WinRT;
using Windows.UI;
using Microsoft.UI.Xaml.Shapes;
using SoundyNative.ViewModels;
using SoundyNative.Services;
using SoundyNative.Models;

namespace SoundyNative;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Anima opacidade 0→1 num UIElement.
    /// </summary>
    private static void CrossfadeElement(UIElement element, double durationMs = 320)
    {
        // A null element returns at once, and any failure while building the storyboard is
        // swallowed, so the element keeps its current opacity.
        if (element == null) return;
        try
        {
            var sb = new Storyboard();
            // Parte de 0 antes de iniciar a rampa.
            var an = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = true };
            // The discrete keyframe at time zero forces opacity to 0 even if the element was
            // already visible, so every call replays a full fade-in that reaches 1 at durationMs
            // (320 ms by default) with an ease-out curve.
            an.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 0.0 });
            an.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                KeyTime = TimeSpan.FromMilliseconds(durationMs),
                Value = 1.0,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
            Storyboard.SetTarget(an, element);
            Storyboard.SetTargetProperty(an, "Opacity");
            sb.Children.Add(an);
            sb.Begin();
        }
        catch { /* silencioso */ }
    }

    private void AnimateFullscreenTrackChange()
    {
        // Both transforms are required; if either is missing nothing is reset or animated.
        if (FsCoverScale == null || FsCoverShift == null) return;
        // Reset: começa escalado pra tras + posição baixa
        FsCoverScale.ScaleX = FsCoverScale.ScaleY = 0.965;
        FsCoverShift.Y = 18;

        // Each property gets its own storyboard with the same 440 ms ease-out; all three are
        // started in the same loop, so they run together.
        var targets = new (DependencyObject obj, string prop, double to)[]
        {
            (FsCoverScale, "ScaleX", 1.0),
            (FsCoverScale, "ScaleY", 1.0),
            (FsCoverShift, "Y", 0.0),
        };
        foreach (var (obj, prop, to) in targets)
        {
            var a = new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(440),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true,
            };
            Storyboard.SetTarget(a, obj);
            Storyboard.SetTargetProperty(a, prop);
            var sb = new Storyboard();
            sb.Children.Add(a);
            sb.Begin();
        }
    }

    /// <summary>
    /// Pulse contínuo na capa do player enquanto o áudio bufferiza.
    /// Quando normaliza, para o pulse (deixa opacity 1.0).
    /// </summary>
    private void UpdateCoverBufferingAnimation()
    {
        if (_vm == null || PlayerCover == null) return;
        if (_vm.AudioService.IsBuffering)
        {
            // The storyboard is created on the first buffering update and kept in the field. It
            // only includes FsCover if that element existed at creation time.
            if (_bufferingStoryboard == null)
            {
                _bufferingStoryboard = new Storyboard();
                // Animates from 1.0 to 0.3 over 500 ms and back through AutoReverse, so one pulse
                // lasts 1 s and repeats until stopped.
                var anim = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.3,
                    Duration = TimeSpan.FromMilliseconds(500),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                Storyboard.SetTarget(anim, PlayerCover);
                Storyboard.SetTargetProperty(anim, "Opacity");
                _bufferingStoryboard.Children.Add(anim);
                if (FsCover != null)
                {
                    var animF = new DoubleAnimation
                    {
                        From = 1.0,
                        To = 0.3,
                        Duration = TimeSpan.FromMilliseconds(500),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever
                    };
                    Storyboard.SetTarget(animF, FsCover);
                    Storyboard.SetTargetProperty(animF, "Opacity");
                    _bufferingStoryboard.Children.Add(animF);
                }
            }
            // Begin runs on every update while buffering, which restarts the pulse from full
            // opacity.
            _bufferingStoryboard.Begin();
        }
        else
        {
            // After Stop, both covers are set back to opacity 1.0 so neither is left partly faded.
            _bufferingStoryboard?.Stop();
            PlayerCover.Opacity = 1.0;
            if (FsCover != null) FsCover.Opacity = 1.0;
        }
    }

    public void ApplyInterfaceScale(double scale)
    {
        // Out-of-range values are clamped, for example 1.5 becomes 1.3 and 0.5 becomes 0.85; the
        // stored value is also used by the SizeChanged handler.
        _interfaceScale = Math.Clamp(scale, 0.85, 1.3);
        if (InterfaceScaleTransform != null)
        {
            InterfaceScaleTransform.ScaleX = _interfaceScale;
            InterfaceScaleTransform.ScaleY = _interfaceScale;
        }
        
        if (InterfaceScaleHost != null && RootGrid != null && InterfaceScaleHost.ActualWidth > 0 && InterfaceScaleHost.ActualHeight > 0)
        {
            // RootGrid is sized to the host divided by the scale so that, once scaled, it exactly
            // fills the host: a 1200 px wide host at 1.2 gives a 1000 px grid rendered at 1200.
            // This step is skipped until the host has a measured size.
            RootGrid.Width = InterfaceScaleHost.ActualWidth / _interfaceScale;
            RootGrid.Height = InterfaceScaleHost.ActualHeight / _interfaceScale;
        }

        // Enqueued rather than called directly so the regions are measured after layout has
        // applied the new scale.
        DispatcherQueue?.TryEnqueue(UpdateTitleBarRegions);
    }

    private void InterfaceScaleHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (RootGrid == null) return;
        // Zero or negative sizes are ignored so RootGrid is never given a zero size.
        if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;

        RootGrid.Width = e.NewSize.Width / _interfaceScale;
        RootGrid.Height = e.NewSize.Height / _interfaceScale;
        DispatcherQueue.TryEnqueue(UpdateTitleBarRegions);
    }

    /// <summary>
    /// Returns the element's bounds relative to the window content in physical pixels, or an
    /// all-zero rect when it cannot be measured; callers drop rects with zero width or height.
    /// </summary>
    private RectInt32 GetElementRect(FrameworkElement element)
    {
        try
        {
            if (Content == null || element == null || element.XamlRoot == null || !element.IsLoaded || element.ActualWidth <= 0 || element.ActualHeight <= 0)
                return new RectInt32();

            // TransformBounds includes render transforms such as the interface scale, and
            // RasterizationScale converts DIPs to pixels: at 1.5, an element at x 40 and 32 wide
            // becomes x 60 and 48 wide.
            var scale = element.XamlRoot.RasterizationScale;
            var bounds = element.TransformToVisual(Content)
                .TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));

            // Width and height are at least 1, so a measurable element never yields a zero-size
            // rect that callers would discard.
            return new RectInt32(
                (int)Math.Round(bounds.X * scale),
                (int)Math.Round(bounds.Y * scale),
                (int)Math.Max(1, Math.Round(bounds.Width * scale)),
                (int)Math.Max(1, Math.Round(bounds.Height * scale)));
        }
        catch
        {
            return new RectInt32();
        }
    }

    /// <summary>
    /// Collects the rects of the buttons that sit in the title bar and registers them as
    /// passthrough regions, so clicks on them reach the buttons instead of being handled as
    /// title-bar input.
    /// </summary>
    private void UpdateTitleBarRegions()
    {
        try
        {
            if (_nonClientInputSrc == null || Content == null || AppTitleBarArea == null || AppTitleBarArea.XamlRoot == null)
                return;

            var rects = new System.Collections.Generic.List<RectInt32>();

            if (SidebarToggleBtn != null && SidebarToggleBtn.IsLoaded)
            {
                var r = GetElementRect(SidebarToggleBtn);
                if (r.Width > 0 && r.Height > 0) rects.Add(r);
            }

            // Navigation buttons are included only when visible; the top-bar buttons below only
            // need to be loaded.
            FrameworkElement?[] navButtons = { TopNavHome, TopNavDiscover, TopNavSearch, TopNavLibrary, TopNavSettings };
            foreach (var btn in navButtons)
            {
                if (btn?.IsLoaded == true && btn.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
                {
                    var r = GetElementRect(btn);
                    if (r.Width > 0 && r.Height > 0) rects.Add(r);
                }
            }

            FrameworkElement?[] topBarButtons = { TopBarChatBtn, TopBarBellBtn, TopBarProfileBtn };
            foreach (var btn in topBarButtons)
            {
                if (btn?.IsLoaded == true)
                {
                    var r = GetElementRect(btn);
                    if (r.Width > 0 && r.Height > 0) rects.Add(r);
                }
            }

            // When no rect was collected, the previously set regions are left as they were.
            if (rects.Count > 0)
            {
                _nonClientInputSrc.SetRegionRects(Microsoft.UI.Input.NonClientRegionKind.Passthrough, rects.ToArray());
            }
        }
        catch
        {
            // Fallback seguro
        }
    }

    public void ApplyNavigationLayout()
    {
        try
        {
            // The match is case-insensitive; any other value, including missing settings, gives
            // the sidebar layout.
            var mode = SettingsService.Settings?.NavigationLayout ?? "Sidebar";
            bool isTopbar = string.Equals(mode, "Topbar", StringComparison.OrdinalIgnoreCase);

            if (isTopbar)
            {
                if (SidebarToggleBtn != null) SidebarToggleBtn.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                if (SidebarRoot != null) SidebarRoot.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                if (SidebarCol != null) SidebarCol.Width = new GridLength(0);
                if (MainContentHost != null) MainContentHost.Margin = new Thickness(0);

                // The view model flag follows the layout: collapsed in top-bar mode, expanded in
                // sidebar mode.
                _vm.IsSidebarCollapsed = true;

                if (TopNavPillBorder != null)
                {
                    TopNavPillBorder.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    TopNavPillBorder.IsHitTestVisible = true;
                    TopNavPillBorder.Opacity = 1.0;
                    if (Trans_TopNav != null) Trans_TopNav.Y = 0;
                }
            }
            else
            {
                // The toggle button is collapsed in both layouts.
                if (SidebarToggleBtn != null) SidebarToggleBtn.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                if (SidebarRoot != null) SidebarRoot.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

                if (SidebarCol != null) SidebarCol.Width = new GridLength(250);
                if (MainContentHost != null) MainContentHost.Margin = new Thickness(0);

                _vm.IsSidebarCollapsed = false;

                // The sidebar translation is reset so the sidebar is shown in place at its 250 px
                // column.
                if (SidebarRootTrans != null) SidebarRootTrans.X = 0;

                if (TopNavPillBorder != null)
                {
                    TopNavPillBorder.IsHitTestVisible = false;
                    TopNavPillBorder.Opacity = 0.0;
                    TopNavPillBorder.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    if (Trans_TopNav != null) Trans_TopNav.Y = 0;
                }
            }

            // Recomputed because showing or hiding the navigation pill changes which buttons are
            // visible in the title bar.
            UpdateTitleBarRegions();
        }
        catch { /* elementos podem ainda não estar inicializados — silencioso */ }
    }

    public void ApplyBackgroundSettings()
    {
        try
        {
            var s = SettingsService.Settings;
            string type = s.BackgroundType ?? "Gradient";
            // Cover, CoverBlur and Custom fall back to the gradient; their image layers are
            // collapsed and their sources cleared below.
            if (type == "Cover" || type == "CoverBlur" || type == "Custom") type = "Gradient";
            int intensity = Math.Clamp(s.BackgroundIntensity, 0, 100);

            bool wantSolid = type == "Solid";
            bool wantNone = type == "None";
            // Any type other than Solid or None, including unknown names, is treated as a
            // gradient.
            bool wantGradient = !wantSolid && !wantNone;

            if (AppBgSolid != null) AppBgSolid.Visibility = wantSolid ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (AppBgGradient != null) AppBgGradient.Visibility = wantGradient ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (AppBgCover != null)
            {
                AppBgCover.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                AppBgCover.Source = null;
            }
            if (AppBgCoverBlur != null)
            {
                AppBgCoverBlur.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                AppBgCoverBlur.Source = null;
            }
            if (AppBgCustom != null)
            {
                AppBgCustom.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                AppBgCustom.Source = null;
            }

            if (AppBgIntensityOverlay != null)
            {
                // With None the overlay is fully opaque, covering the background layers.
                if (wantNone)
                {
                    AppBgIntensityOverlay.Opacity = 1.0;
                }
                else
                {
                    // Intensity maps to overlay opacity: 0 gives 1.0, 50 gives 0.89, 100 gives
                    // 0.78. Lower opacity lets more of the background show through.
                    double overlayAlpha = 1.0 - (intensity / 100.0 * 0.22);
                    AppBgIntensityOverlay.Opacity = Math.Clamp(overlayAlpha, 0.78, 1.0);
                }
            }

            if (wantSolid && AppBgSolid != null)
            {
                // The solid color follows the theme: pure black for OLED, near-white for light,
                // near-black otherwise.
                AppBgSolid.Background = ThemeService.IsOled
                    ? new SolidColorBrush(Microsoft.UI.Colors.Black)
                    : ThemeService.IsLight
                        ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 245, 250))
                        : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 8, 8, 10));
            }

            if (wantGradient && AppBgGradientBrush != null)
            {
                var accent = ThemeService.GetAccentColor();
                // The first gradient stop is the accent color at one eighth brightness, truncated
                // by the byte cast: accent (200, 100, 40) becomes (25, 12, 5).
                if (AppBgGrad1 != null)
                    AppBgGrad1.Color = Windows.UI.Color.FromArgb(255,
                        (byte)(accent.R / 8.0),
                        (byte)(accent.G / 8.0),
                        (byte)(accent.B / 8.0));
                // The second stop is pure black in OLED mode and the same near-black as the solid
                // background otherwise.
                if (AppBgGrad2 != null)
                    AppBgGrad2.Color = ThemeService.IsOled
                        ? Microsoft.UI.Colors.Black
                        : Windows.UI.Color.FromArgb(255, 8, 8, 10);
                if (AppBgGrad3 != null)
                    AppBgGrad3.Color = Microsoft.UI.Colors.Black;
            }
        }
        catch { /* XAML ainda não inicializado — silencioso */ }
    }
}
