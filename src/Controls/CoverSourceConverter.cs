/*
 * Converts a bound path to an image from CoverCacheService.GetOrCreate at a chosen width, one way
 * only.
 */
using System;
using Microsoft.UI.Xaml.Data;
using SoundyNative.Services;

namespace SoundyNative.Controls;

// Binds a cover art path to a cached, downsized image. A numeric converter
// parameter overrides TargetWidth.
public sealed class CoverSourceConverter : IValueConverter
{
    public bool EmptyReturnsNull { get; set; }
    public int TargetWidth { get; set; } = 96;
    public object? Convert(object value, Type targetType, object parameter, string language)
    {
        var path = value as string;
        // Without EmptyReturnsNull, blank paths still go to GetOrCreate.
        if (EmptyReturnsNull && string.IsNullOrWhiteSpace(path))
            return null;
        var width = TargetWidth;
        // A parameter "200" gives width 200; a non-numeric one falls back to TargetWidth.
        if (parameter is string text && int.TryParse(text, out var parsed))
            width = parsed;
        return CoverCacheService.GetOrCreate(path, width);
    }
    /// <summary>
    /// Throwing here restricts the converter to OneWay or OneTime bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
