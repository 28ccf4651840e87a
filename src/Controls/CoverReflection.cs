/*
 * Builds a non-interactive Image that shows a resized, processed copy of another Image's cover.
 * Create ties the copy to the cover's Source changes and ImageOpened event only while the copy is
 * loaded. Each update reads the cover's BitmapImage URI, decodes the file or app resource at
 * reduced size, and passes the pixels to ReflectionPixels.Create on a worker thread. It then
 * writes the result into a WriteableBitmap. Finished bitmaps are shared by every reflection
 * through a static cache keyed by URI and dimensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace SoundyNative.Controls;

internal static class CoverReflection
{
    /// <summary>
    /// Eviction follows insertion order, not last use: at 64 entries, adding another key first
    /// removes the oldest inserted one.
    /// </summary>
    private const int CacheLimit = 64;
    private static readonly Dictionary<string, WriteableBitmap> Cache = new();
    /// <summary>
    /// Holds the same keys as Cache in insertion order, so the two are always changed together.
    /// </summary>
    private static readonly Queue<string> CacheOrder = new();

    internal static Image Create(Image cover, double size, double height, double cornerRadius)
    {
        var reflection = new Image
        {
            Width = size,
            Height = height,
            Stretch = Stretch.Fill,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        // Raw view keeps this decorative copy out of the content and control views used by screen
        // readers.
        AutomationProperties.SetAccessibilityView(reflection, AccessibilityView.Raw);

        // Each new request and each unload bumps generation, so a late decode that finds request
        // != generation drops its result; requestedKey lets repeated notifications for one key do
        // nothing.
        var generation = 0;
        long sourceToken = 0;
        var attached = false;
        string? requestedKey = null;

        // Only a cover whose Source is a BitmapImage with a UriSource gets a reflection; any other
        // Source clears it.
        async void Update()
        {
            if (!attached)
                return;

            var uri = (cover.Source as BitmapImage)?.UriSource;
            var key = uri is null ? null : $"{uri.AbsoluteUri}|{size}|{height}|{cornerRadius}";
            // A failed attempt resets requestedKey to null, so the same key is retried on the next
            // notification.
            if (reflection.Source is not null && key == requestedKey)
                return;

            requestedKey = key;
            var request = ++generation;
            if (uri is null || key is null)
            {
                reflection.Source = null;
                return;
            }

            if (Cache.TryGetValue(key, out var cached))
            {
                reflection.Source = cached;
                return;
            }

            try
            {
                // Decode already scaled down to the reflection size, then apply
                // the gradient mask off the UI thread.
                IRandomAccessStream stream;
                // A '#' in a file name is parsed as a fragment, so the fragment is rejoined to
                // LocalPath. Three candidates are tried in turn: unescaped, raw, then LocalPath
                // alone.
                if (uri.IsFile)
                {
                    var path = string.IsNullOrEmpty(uri.Fragment)
                        ? Uri.UnescapeDataString(uri.LocalPath)
                        : (uri.LocalPath + Uri.UnescapeDataString(uri.Fragment)).Replace('/', '\\');
                    if (!File.Exists(path))
                        path = (string.IsNullOrEmpty(uri.Fragment)
                            ? uri.LocalPath
                            : uri.LocalPath + uri.Fragment).Replace('/', '\\');
                    if (!File.Exists(path))
                        path = uri.LocalPath;
                    if (!File.Exists(path))
                    {
                        // The key is cleared only if this is still the newest request, so a newer
                        // request's key is not undone.
                        if (request == generation)
                            requestedKey = null;
                        return;
                    }
                    // Share read/write so other writers are not blocked during the decode.
                    stream = new FileStream(path, FileMode.Open,
                        FileAccess.Read, FileShare.ReadWrite).AsRandomAccessStream();
                }
                else if (uri.Scheme is "ms-appx" or "ms-appdata")
                {
                    var file = await StorageFile.GetFileFromApplicationUriAsync(uri);
                    stream = await file.OpenReadAsync();
                }
                else
                {
                    // Other schemes are not decoded, and the reflection's current Source stays as
                    // it is.
                    return;
                }

                using (stream)
                {
                    var decoder = await BitmapDecoder.CreateAsync(stream);
                    var pixelSize = (int)Math.Ceiling(size);
                    var pixelHeight = (int)Math.Ceiling(height);
                    // The shorter side is scaled to pixelSize: a 600x400 cover at size 96 gives
                    // factor 0.24 and a 144x96 decode.
                    var factor = (double)pixelSize / Math.Min(decoder.PixelWidth, decoder.PixelHeight);
                    var transform = new BitmapTransform
                    {
                        ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * factor)),
                        ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * factor)),
                        InterpolationMode = BitmapInterpolationMode.Fant
                    };
                    using var decoded = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,
                        BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.RespectExifOrientation,
                        ColorManagementMode.ColorManageToSRgb);
                    var width = decoded.PixelWidth;
                    var bitmapHeight = decoded.PixelHeight;
                    // Four bytes per BGRA pixel; checked turns an oversized product into an
                    // OverflowException, which the catch below handles.
                    var pixels = new byte[checked(width * bitmapHeight * 4)];
                    decoded.CopyToBuffer(pixels.AsBuffer());

                    var result = await Task.Run(() => SoundyNative.Services.ReflectionPixels.Create(
                        pixels, width, bitmapHeight, pixelSize, pixelHeight, cornerRadius));
                    // The await can resume after unload or after a newer request, and then the
                    // result is neither shown nor cached.
                    if (!attached || request != generation)
                        return;

                    // result is copied as-is into this pixelSize by pixelHeight buffer, so its
                    // length is expected to be pixelSize*pixelHeight*4.
                    var masked = new WriteableBitmap(pixelSize, pixelHeight);
                    using (var target = masked.PixelBuffer.AsStream())
                        target.Write(result, 0, result.Length);
                    masked.Invalidate();
                    // Another reflection of the same cover may have cached this key first, and Add
                    // would throw on the duplicate.
                    if (!Cache.ContainsKey(key))
                    {
                        while (Cache.Count >= CacheLimit)
                            Cache.Remove(CacheOrder.Dequeue());
                        Cache.Add(key, masked);
                        CacheOrder.Enqueue(key);
                    }
                    reflection.Source = masked;
                }
            }
            catch
            {
                if (request == generation)
                    requestedKey = null;
            }
        }

        // Kept in a variable so the same delegate instance can be removed on unload.
        RoutedEventHandler watch = (_, _) => Update();
        RoutedEventHandler loaded = (_, _) =>
        {
            // attached stops a repeated Loaded from registering twice and pairs each registration
            // with one removal.
            if (attached)
                return;
            attached = true;
            sourceToken = cover.RegisterPropertyChangedCallback(
                Image.SourceProperty, (_, _) => Update());
            cover.ImageOpened += watch;
            Update();
        };
        RoutedEventHandler unloaded = (_, _) =>
        {
            if (!attached)
                return;
            attached = false;
            // Invalidates any decode still in flight and forces a fresh lookup on the next load.
            generation++;
            requestedKey = null;
            cover.UnregisterPropertyChangedCallback(Image.SourceProperty, sourceToken);
            cover.ImageOpened -= watch;
        };
        reflection.Loaded += loaded;
        reflection.Unloaded += unloaded;
        return reflection;
    }
}
