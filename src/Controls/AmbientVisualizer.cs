/*
 * Draws a decorative bar wave whose heights come from sine and cosine of the system tick clock on
 * an 80 ms timer, not from audio data. Three stacked canvases are used: a faint capture layer, a
 * blur layer holding a composition sprite that Gaussian-blurs a visual surface of the capture
 * layer, and a sharp layer on top. Loaded builds the blur layer, lays out the bars and applies
 * IsActive. Unloaded stops the timer and disposes the composition objects. SizeChanged re-runs
 * layout, which also resizes the surface and retries a blur layer that could not be built earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics.Effects;
using Windows.UI;

namespace SoundyNative.Controls;

/// <summary>
/// Декоративная звуковая волна из 40 полос. Реальных отсчётов нет: высоты считаются по таймеру
/// из синусоид. Полупрозрачный слой полос захватывается через <see cref="CompositionVisualSurface"/>
/// (<see cref="ElementCompositionPreview.GetElementVisual"/>) и размывается гауссовым размытием,
/// поверх рисуются чёткие полосы.
/// </summary>
public sealed class AmbientVisualizer : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Both bar lists and every layout loop use this count, and the horizontal pitch is the width
    /// divided by it.
    /// </summary>
    private const int BarCount = 40;

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(AmbientVisualizer),
            new PropertyMetadata(false, OnIsActiveChanged));

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    /// <summary>
    /// Added to the grid first, so it sits beneath the other layers; its element visual is the
    /// source that the blur surface captures.
    /// </summary>
    private readonly Canvas _captureCanvas = new() { Opacity = 0.18 };
    private readonly Canvas _blurCanvas = new();
    private readonly Canvas _sharpCanvas = new();
    private readonly List<Rectangle> _captureBars = new(BarCount);
    private readonly List<Rectangle> _sharpBars = new(BarCount);
    /// <summary>
    /// 80 ms gives about 12.5 height updates per second while active.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    /// <summary>
    /// These three composition objects exist only between a successful CreateBlurLayer and the next
    /// ReleaseBlurLayer; null means no blur layer.
    /// </summary>
    private CompositionVisualSurface? _surface;
    private CompositionEffectBrush? _blurBrush;
    private SpriteVisual? _blurVisual;
    /// <summary>
    /// Gates SetRunning and the lazy blur creation in LayoutBars, so nothing starts before Loaded
    /// or after Unloaded.
    /// </summary>
    private bool _isLoaded;

    public AmbientVisualizer()
    {
        IsHitTestVisible = false;
        Grid root = new() { IsHitTestVisible = false };
        root.Children.Add(_captureCanvas);
        root.Children.Add(_blurCanvas);
        root.Children.Add(_sharpCanvas);
        Content = root;

        // The capture bars are nearly opaque white (alpha 232) to feed a strong glow, while the
        // crisp top bars use alpha 132.
        SolidColorBrush captureFill = new(Windows.UI.Color.FromArgb(232, 255, 255, 255));
        SolidColorBrush sharpFill = new(Windows.UI.Color.FromArgb(132, 255, 255, 255));
        for (int index = 0; index < BarCount; index++)
        {
            _captureBars.Add(CreateBar(captureFill));
            _sharpBars.Add(CreateBar(sharpFill));
            _captureCanvas.Children.Add(_captureBars[index]);
            _sharpCanvas.Children.Add(_sharpBars[index]);
        }
        _timer.Tick += (_, _) => UpdateBars();
        SizeChanged += (_, _) => LayoutBars();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private static Rectangle CreateBar(Microsoft.UI.Xaml.Media.Brush fill) => new()
    {
        Width = 3.5,
        Height = 3,
        Fill = fill,
        RadiusX = 1.75,
        RadiusY = 1.75
    };

    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Before Loaded, SetRunning returns at once; OnLoaded later reads IsActive and applies it.
        if (d is AmbientVisualizer visualizer)
            visualizer.SetRunning((bool)e.NewValue);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = true;
        CreateBlurLayer();
        LayoutBars();
        SetRunning(IsActive);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = false;
        _timer.Stop();
        ReleaseBlurLayer();
    }

    /// <summary>
    /// On stop, one last UpdateBars redraws the bars at the low idle heights, since IsActive is
    /// already false by then.
    /// </summary>
    private void SetRunning(bool active)
    {
        if (!_isLoaded)
            return;
        if (active)
            _timer.Start();
        else
        {
            _timer.Stop();
            UpdateBars();
        }
    }

    private void CreateBlurLayer()
    {
        // At Loaded the size can still be zero; the method then returns and LayoutBars calls it
        // again once a real size arrives.
        if (_blurVisual != null || ActualWidth <= 0 || ActualHeight <= 0)
            return;
        try
        {
            Visual captureVisual = ElementCompositionPreview.GetElementVisual(_captureCanvas);
            Compositor compositor = captureVisual.Compositor;
            _surface = compositor.CreateVisualSurface();
            _surface.SourceVisual = captureVisual;
            // The captured area matches the control size, and LayoutBars keeps it matched.
            _surface.SourceSize = new System.Numerics.Vector2((float)ActualWidth, (float)ActualHeight);
            GaussianBlurEffect effect = new()
            {
                Name = "AmbientWaveBlur",
                BlurAmount = 30f,
                BorderMode = EffectBorderMode.Soft,
                Optimization = EffectOptimization.Speed,
                Source = new CompositionEffectSourceParameter("source")
            };
            CompositionEffectFactory factory = compositor.CreateEffectFactory(effect);
            _blurBrush = factory.CreateBrush();
            // The name "source" must equal the CompositionEffectSourceParameter name in the
            // effect, or the brush has no input.
            _blurBrush.SetSourceParameter("source", compositor.CreateSurfaceBrush(_surface));
            _blurVisual = compositor.CreateSpriteVisual();
            _blurVisual.Brush = _blurBrush;
            _blurVisual.Size = new System.Numerics.Vector2((float)ActualWidth, (float)ActualHeight);
            // Hosting the sprite as the child visual of the middle canvas places the blur between
            // the capture and sharp layers.
            ElementCompositionPreview.SetElementChildVisual(_blurCanvas, _blurVisual);
        }
        catch
        {
            // Any failure disposes whatever was built and nulls the fields, so the control goes on
            // without blur and LayoutBars can try again.
            ReleaseBlurLayer();
        }
    }

    private void ReleaseBlurLayer()
    {
        try { ElementCompositionPreview.SetElementChildVisual(_blurCanvas, null); } catch { }
        _blurVisual?.Dispose();
        _blurVisual = null;
        _blurBrush?.Dispose();
        _blurBrush = null;
        _surface?.Dispose();
        _surface = null;
    }

    private void LayoutBars()
    {
        double width = ActualWidth;
        double height = ActualHeight;
        if (width <= 0 || height <= 0)
            return;
        // Example: width 400 gives pitch 10, barWidth Clamp(2, 2.5, 6) = 2.5, and bar i starts at
        // i*10 + 3.75, centred in its slot.
        double pitch = width / BarCount;
        double barWidth = Math.Clamp(pitch * 0.20, 2.5, 6.0);
        for (int index = 0; index < BarCount; index++)
        {
            double left = index * pitch + (pitch - barWidth) / 2;
            _captureBars[index].Width = barWidth;
            _sharpBars[index].Width = barWidth;
            Canvas.SetLeft(_captureBars[index], left);
            Canvas.SetLeft(_sharpBars[index], left);
        }
        if (_surface != null && _blurVisual != null)
        {
            System.Numerics.Vector2 size = new((float)width, (float)height);
            _surface.SourceSize = size;
            _blurVisual.Size = size;
        }
        // Lazy retry for a blur layer skipped at Loaded because of zero size, or dropped after an
        // error.
        if (_isLoaded && _blurVisual == null)
            CreateBlurLayer();
        UpdateBars();
    }

    private void UpdateBars()
    {
        double height = ActualHeight;
        if (height <= 0)
            return;
        // Phase comes from the clock, not a frame counter, so the wave keeps moving smoothly
        // across timer gaps and restarts.
        double time = Environment.TickCount64 / 1000.0;
        for (int index = 0; index < BarCount; index++)
        {
            // The product of a sine and a cosine in absolute value, so wave is in 0..1; the index
            // terms shift the phase along the row.
            double wave = Math.Abs(Math.Sin(time * 2.25 + index * 0.31) * Math.Cos(time * 0.83 - index * 0.12));
            // Example for height 100 and wave 0.5: active gives Max(10, 100*0.54) = 54, idle gives
            // 2.5 + 0.5*Min(7, 12) = 6.
            double barHeight = IsActive
                ? Math.Max(10, height * (0.12 + wave * 0.84))
                : 2.5 + wave * Math.Min(7, height * 0.12);
            _captureBars[index].Height = barHeight;
            // Sharp bars are 72% of the glow bar, at least 2; both are bottom-aligned by setting
            // Top to height minus bar height.
            _sharpBars[index].Height = Math.Max(2, barHeight * 0.72);
            Canvas.SetTop(_captureBars[index], height - barHeight);
            Canvas.SetTop(_sharpBars[index], height - _sharpBars[index].Height);
        }
    }
}
