using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SoundyNative.Models;
using System;
using System.IO;
using Windows.UI;

namespace SoundyNative.Controls;

public sealed class SourceBadge : Grid
{
    const string PlayGlyph = "M8,5.5 L19,12 L8,18.5 Z";
    const string NoteGlyph = "M9,18 A3,3 0 1 1 9,12 A3,3 0 0 1 10.5,12.4 V4 L19,6.5 V9.5 L12.5,7.6 V15 A3,3 0 0 1 9,18 Z";

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(string), typeof(SourceBadge),
            new PropertyMetadata("", (d, _) => ((SourceBadge)d).Rebuild()));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(SourceBadge),
            new PropertyMetadata(14.0, (d, _) => ((SourceBadge)d).Rebuild()));

    public string Source
    {
        get => (string)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public SourceBadge()
    {
        VerticalAlignment = VerticalAlignment.Center;
        Rebuild();
    }

    public static SourceBadge Create(string? source, double size = 14)
        => new() { Source = source ?? "", Size = size };

    public static IconElement? CreateMenuIcon(string? source)
    {
        var normalized = MusicSource.Normalize(source);
        string? file = normalized switch
        {
            "ytm" => "youtubemusic.svg",
            "sc" => "soundcloud.svg",
            "sp" => "spotify.svg",
            "ym" => "yandexmusic.svg",
            _ => null
        };
        return file is not null
            ? new ImageIcon { Source = CreateLogoSource(file, 54) }
            : null;
    }

    public static void AddCorner(Grid coverBox, string? source, double size = 16)
    {
        var normalized = MusicSource.Normalize(source);
        if (string.IsNullOrEmpty(normalized))
            return;
        var badge = Create(normalized, size);
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Bottom;
        badge.Margin = new Thickness(0, 0, 4, 4);
        coverBox.Children.Add(badge);
    }

    public static Grid WrapCover(FrameworkElement cover, string? source, double size = 18)
    {
        var wrapper = new Grid
        {
            Margin = cover.Margin,
            HorizontalAlignment = cover.HorizontalAlignment,
            VerticalAlignment = cover.VerticalAlignment
        };

        cover.Margin = new Thickness(0);
        wrapper.Children.Add(cover);

        var normalized = MusicSource.Normalize(source);
        if (!string.IsNullOrEmpty(normalized))
        {
            var badge = Create(normalized, size);
            badge.HorizontalAlignment = HorizontalAlignment.Right;
            badge.VerticalAlignment = VerticalAlignment.Bottom;
            badge.Margin = new Thickness(0, 0, 3, 3);
            wrapper.Children.Add(badge);
        }

        return wrapper;
    }

    void Rebuild()
    {
        Children.Clear();
        var normalized = MusicSource.Normalize(Source);
        if (string.IsNullOrEmpty(MusicSource.GetName(normalized)))
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;
        var size = Size > 0 ? Size : 18;
        Width = size;
        Height = size;

        Children.Add(new Border
        {
            Background = new AcrylicBrush
            {
                TintColor = Color.FromArgb(255, 11, 12, 15),
                TintOpacity = 0.84,
                FallbackColor = Color.FromArgb(255, 15, 16, 20)
            },
            BorderBrush = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(size / 2)
        });

        var color = ParseColor(MusicSource.GetColorHex(normalized));
        switch (normalized)
        {
            case "ytm":
                Children.Add(ServiceLogo("youtubemusic.svg", size * 0.76));
                break;
            case "yt":
                Children.Add(FilledGlyph(PlayGlyph, size * 0.26, color));
                break;
            case "sc":
                Children.Add(ServiceLogo("soundcloud.svg", size * 0.82));
                break;
            case "sp":
                Children.Add(ServiceLogo("spotify.svg", size * 0.74));
                break;
            case "ym":
                Children.Add(ServiceLogo("yandexmusic.svg", size * 0.74));
                break;
            default:
                if (normalized is "ia" or "vk" or "td" or "qb")
                    Children.Add(new TextBlock
                    {
                        Text = normalized switch { "td" => "T", "qb" => "Q", _ => normalized },
                        Foreground = new SolidColorBrush(color),
                        FontSize = Math.Max(7, size * (normalized == "ia" ? 0.42 : normalized == "vk" ? 0.44 : 0.5)),
                        FontWeight = normalized == "vk" ? FontWeights.Medium : FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = normalized == "vk" ? new Thickness(0, -0.5, 0, 0) : new Thickness(0)
                    });
                else
                    Children.Add(FilledGlyph(NoteGlyph, size * 0.22, color));
                break;
        }

    }

    static Microsoft.UI.Xaml.Controls.Image ServiceLogo(string fileName, double iconSize)
        => new()
        {
            Width = iconSize,
            Height = iconSize,
            Source = CreateLogoSource(fileName, iconSize * 3),
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.96
        };

    static SvgImageSource CreateLogoSource(string fileName, double rasterSize)
    {
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "ServiceLogos", fileName);
        return new SvgImageSource(File.Exists(logoPath)
            ? new Uri(logoPath)
            : new Uri($"ms-appx:///Assets/ServiceLogos/{fileName}"))
        {
            RasterizePixelWidth = rasterSize,
            RasterizePixelHeight = rasterSize
        };
    }

    static Microsoft.UI.Xaml.Shapes.Path FilledGlyph(string data, double margin, Color color)
        => new()
        {
            Data = ParseGeometry(data),
            Fill = new SolidColorBrush(color),
            Stretch = Stretch.Uniform,
            Margin = new Thickness(margin)
        };

    static Microsoft.UI.Xaml.Media.Geometry ParseGeometry(string data)
        => (Microsoft.UI.Xaml.Media.Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Microsoft.UI.Xaml.Media.Geometry), data);

    static Color ParseColor(string argbHex)
    {
        var value = Convert.ToUInt32(argbHex, 16);
        return Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }
}
