/*
 * Keeps a fixed table of profile badges, each pairing a key with an asset file name and a caption.
 * Title looks up the caption, Icon builds an Image from the file found beside the program or in
 * the app package, and Row lays out icons for a set of keys in the table's order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SoundyNative.Controls;

/// <summary>
/// Единая точка правды для значков профиля: код значка, файл в Assets/Badges и подпись.
/// </summary>
public static class Badges
{
    /// <summary>
    /// Keys are matched with ordinal, case-sensitive equality, and this order is the display order
    /// used by Row.
    /// </summary>
    public static readonly (string key, string file, string title)[] All =
    {
        ("CREATOR", "owner.svg", "Владелец Soundy"),
        ("DEVELOPER", "developer.svg", "Разработчик Soundy"),
        ("MODERATOR", "moderator.svg", "Модератор Soundy"),
        ("VERIFIED", "verified.svg", "Подтверждённый аккаунт"),
        ("S336", "s336.png", "336"),
        ("S336R", "s336r.png", "336 · алый"),
        ("UKLO", "uklo.png", "UKLo"),
        ("USDRAGON", "usdragon.png", "Дракон США")
    };

    public static string Title(string key)
    {
        foreach (var badge in All)
            if (badge.key == key)
                return badge.title;
        // An unknown key falls back to the key itself as its caption.
        return key;
    }

    /// <summary>Иконка значка: SVG через SvgImageSource, растры через BitmapImage. Файл берётся
    /// рядом с программой, а если его там нет — из пакета приложения.</summary>
    public static FrameworkElement? Icon(string key, double size = 22, bool tooltip = true)
    {
        string? file = null;
        // The loop does not stop at a match, so with duplicate keys the last entry's file would
        // win.
        foreach (var badge in All)
            if (badge.key == key)
                file = badge.file;
        if (file == null)
            return null;
        // A file next to the executable wins; otherwise the ms-appx URI loads the same relative
        // path from the app package.
        string deployed = Path.Combine(AppContext.BaseDirectory, "Assets", "Badges", file);
        Uri uri = File.Exists(deployed)
            ? new Uri(deployed)
            : new Uri("ms-appx:///Assets/Badges/" + file);
        ImageSource source;
        if (file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            // Rasterized at three times the display size for crisp scaling, for example 66 px for
            // the default 22.
            source = new SvgImageSource(uri) { RasterizePixelWidth = size * 3, RasterizePixelHeight = size * 3 };
        }
        else
        {
            // The decode width is cast to int, which truncates: size 22.5 gives 67 px.
            source = new BitmapImage(uri) { DecodePixelWidth = (int)(size * 3) };
        }
        var image = new Image
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            Source = source,
            VerticalAlignment = VerticalAlignment.Center
        };
        return image;
    }

    /// <summary>Ряд иконок значков в порядке All; всегда возвращает StackPanel, даже пустой.</summary>
    public static StackPanel Row(IEnumerable<string> keys, double size = 22, double spacing = 6)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
        // A null key list becomes an empty set; duplicate keys collapse, and keys not in the table
        // are ignored since iteration runs over All.
        var set = new HashSet<string>(keys ?? Array.Empty<string>());
        foreach (var badge in All)
        {
            if (!set.Contains(badge.key))
                continue;
            var icon = Icon(badge.key, size);
            if (icon != null)
                panel.Children.Add(icon);
        }
        return panel;
    }
}
