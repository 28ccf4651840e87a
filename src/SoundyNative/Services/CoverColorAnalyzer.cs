using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

namespace SoundyNative.Services;

/// <summary>
/// Extracts a vibrant accent colour from a track's cover-art picture.
/// Supports local cached files, ms-appdata/ms-appx URIs, and HTTP(S) remote
/// URLs. Returns <c>null</c> when no suitable colour can be picked.
/// </summary>
public static class CoverColorAnalyzer
{
    /// <summary>
    /// Holds only successful extractions; sources that yielded null are not stored and are decoded
    /// again on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Color> _cache = new();
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>Full palette cache so we don't recompute on every track change.</summary>
    private static readonly ConcurrentDictionary<string, CoverPalette> _paletteCache = new();

    /// <summary>Accent used while no cover colour is known.</summary>
    public static Color Neutral { get; } = Color.FromArgb(255, 255, 255, 255);

    /// <summary>The colour already extracted for <paramref name="source"/>, without decoding anything.</summary>
    public static bool TryGet(string? source, out Color color)
    {
        color = Neutral;
        // The blank check must run first, since ConcurrentDictionary throws on a null key.
        return !string.IsNullOrWhiteSpace(source) && _cache.TryGetValue(source, out color);
    }

    /// <summary>
    /// Returns a vibrant saturation-boosted accent colour from the picture at
    /// <paramref name="source"/>, or <c>null</c>.
    /// </summary>
    public static async Task<Color?> ExtractAsync(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        if (_cache.TryGetValue(source, out var hit)) return hit;

        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return null;

        IRandomAccessStream? stream = null;
        // Any failure while opening, downloading or decoding, including the 6-second HTTP timeout,
        // ends in null; the stream is disposed either way.
        try
        {
            // 1. Open a random-access stream from the URI
            stream = await OpenStreamAsync(uri);
            if (stream is null) return null;

            // 2. Decode at a tiny 48px thumbnail for fast pixel analysis
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Width and height are forced to 48, so aspect ratio is not kept; 48×48 gives 2304
            // pixels, 9216 bytes.
            var transform = new BitmapTransform
            {
                ScaledWidth  = 48,
                ScaledHeight = 48,
                InterpolationMode = BitmapInterpolationMode.Fant
            };
            // Bgra8 matches the byte order read in PickVibrant, and Straight alpha keeps colour
            // channels unscaled by alpha so the alpha test there sees true values.
            var provider = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Straight,
                transform,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage);

            // 3. Pick a vibrant colour
            var pixelData = provider.DetachPixelData();
            var accent   = PickVibrant(pixelData);
            if (accent.HasValue) _cache[source] = accent.Value;
            return accent;
        }
        catch { return null; }
        finally { stream?.Dispose(); }
    }

    /// <summary>Opens a readable stream from any supported URI scheme.</summary>
    private static async Task<IRandomAccessStream?> OpenStreamAsync(Uri uri)
    {
        switch (uri.Scheme)
        {
            case "ms-appx":
            case "ms-appdata":
                var file = await StorageFile.GetFileFromApplicationUriAsync(uri);
                return await file.OpenAsync(FileAccessMode.Read);

            case "file":
                var local = await StorageFile.GetFileFromPathAsync(uri.LocalPath);
                return await local.OpenAsync(FileAccessMode.Read);

            case "http":
            case "https":
                var bytes = await _http.GetByteArrayAsync(uri);
                var ms = new InMemoryRandomAccessStream();
                using (var writer = new DataWriter(ms))
                {
                    writer.WriteBytes(bytes);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    // Detaching keeps disposal of the writer from closing the memory stream that
                    // is returned.
                    writer.DetachStream();
                }
                // Writing left the position at the end; the decoder reads from the current
                // position, so rewind first.
                ms.Seek(0);
                return ms;

            default:
                return null;
        }
    }

    /// <summary>
    /// Walks the BGRA pixel buffer, builds a 12-bin hue histogram of vibrant
    /// pixels, picks the dominant hue bin, then boosts saturation / lightness
    /// so the accent reads nicely on a dark glass panel.
    /// </summary>
    private static Color? PickVibrant(byte[] bgra)
    {
        const int bins = 12;
        int[]   count = new int[bins];
        long[]  sumR  = new long[bins];
        long[]  sumG  = new long[bins];
        long[]  sumB  = new long[bins];

        long totalR = 0, totalG = 0, totalB = 0;
        int  totalCount = 0;

        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            int b = bgra[i];
            int g = bgra[i + 1];
            int r = bgra[i + 2];
            int a = bgra[i + 3];

            if (a < 200) continue;                                   // skip transparent pixels

            int max = Math.Max(r, Math.Max(g, b));
            int min = Math.Min(r, Math.Min(g, b));
            int delta = max - min;

            // Skip near-greys, extreme darks (but allow moderately dark vibrant colours) and noisy highlights
            if (max < 40) continue;
            if (max > 240 && delta < 30) continue;
            if (delta < 25) continue;

            // Compute hue (0–360)
            double hue;
            // Example: r=200, g=50, b=100 gives delta 150 and (50−100)/150 ≈ −0.33, so −20° after
            // scaling, then 340° after wrapping, which is bin 11.
            if (max == r)       hue = ((g - b) / (double)delta) % 6;
            else if (max == g)  hue = ((b - r) / (double)delta) + 2;
            else                hue = ((r - g) / (double)delta) + 4;
            hue *= 60;
            if (hue < 0) hue += 360;

            // Each bin spans 30°; hue is already in [0, 360), so the modulo only guards the upper
            // edge.
            int bin = (int)(hue / (360.0 / bins)) % bins;
            count[bin]++;
            sumR[bin] += r;
            sumG[bin] += g;
            sumB[bin] += b;

            totalR += r;
            totalG += g;
            totalB += b;
            totalCount++;
        }

        // Pick the most populated hue bin and derive an accent from it
        int   best    = -1;
        int   bestCount = 0;
        for (int i = 0; i < bins; i++)
        {
            // Strict comparison means a tie goes to the lower hue bin.
            if (count[i] > bestCount) { bestCount = count[i]; best = i; }
        }

        // A winning bin needs at least 9 pixels; otherwise the average of all accepted pixels is
        // used below.
        if (best >= 0 && bestCount > 8)
        {
            // A bin mean of byte values always fits in a byte.
            byte aR = (byte)(sumR[best] / bestCount);
            byte aG = (byte)(sumG[best] / bestCount);
            byte aB = (byte)(sumB[best] / bestCount);
            return SaturateBoost(aR, aG, aB);
        }

        // Fallback: use the overall average if at least a few pixels were valid
        if (totalCount > 4)
        {
            // Only pixels that passed the alpha and vibrancy filters count here, so this needs at
            // least 5 of them.
            byte r = (byte)(totalR / totalCount);
            byte g = (byte)(totalG / totalCount);
            byte b = (byte)(totalB / totalCount);
            return SaturateBoost(r, g, b);
        }

        return null;
    }

    /// <summary>
    /// Boosts the raw pixel colour's saturation and clamps lightness so it
    /// reads as a vibrant accent against dark glass backgrounds.
    /// </summary>
    private static Color SaturateBoost(byte r, byte g, byte b)
    {
        double nr = r / 255.0, ng = g / 255.0, nb = b / 255.0;

        double maxC = Math.Max(nr, Math.Max(ng, nb));
        double minC = Math.Min(nr, Math.Min(ng, nb));
        double l  = (maxC + minC) / 2.0;
        double d  = maxC - minC;

        // Desaturated pixel → return original
        if (d < 0.001) return Color.FromArgb(255, r, g, b);

        double s = l > 0.5 ? d / (2.0 - maxC - minC) : d / (maxC + minC);

        // Compute hue
        double h;
        if (maxC == nr)       h = ((ng - nb) / d) % 6;
        else if (maxC == ng)  h = ((nb - nr) / d) + 2;
        else                  h = ((nr - ng) / d) + 4;
        h *= 60;
        if (h < 0) h += 360;

        // Boost saturation (×1.35 capped at 0.85)
        double satBoosted = Math.Min(0.85, s * 1.35);

        // Clamp lightness into the 0.42–0.6 range (vibrant on dark backgrounds)
        double lightClamped = Math.Max(0.42, Math.Min(0.60, l * 1.15));

        // Example: (200, 50, 100) has h=340, s=0.6, l=0.49; output uses s=min(0.85, 0.81)=0.81 and
        // l=clamp(0.5635)=0.5635.
        return HslToRgb(h, satBoosted, lightClamped);
    }

    /// <summary>Converts HSL (H: 0–360, S/L: 0–1) to a WinUI <see cref="Color"/>.</summary>
    private static Color HslToRgb(double h, double s, double l)
    {
        double c = (1.0 - Math.Abs(2.0 * l - 1.0)) * s;
        double hp = h / 60.0;
        double x = c * (1.0 - Math.Abs(hp % 2.0 - 1.0));
        double r1, g1, b1;
        // The caller passes h in [0, 360), so hp lies in [0, 6) and each branch covers one 60°
        // sector.
        if      (hp < 1) { r1 = c; g1 = x; b1 = 0; }
        else if (hp < 2) { r1 = x; g1 = c; b1 = 0; }
        else if (hp < 3) { r1 = 0; g1 = c; b1 = x; }
        else if (hp < 4) { r1 = 0; g1 = x; b1 = c; }
        else if (hp < 5) { r1 = x; g1 = 0; b1 = c; }
        else             { r1 = c; g1 = 0; b1 = x; }

        // m shifts the chroma components up to the requested lightness; the clamp absorbs
        // floating-point overshoot before rounding.
        double m = l - c / 2.0;
        return Color.FromArgb(
            255,
            (byte)Math.Round(Math.Clamp(r1 + m, 0, 1) * 255),
            (byte)Math.Round(Math.Clamp(g1 + m, 0, 1) * 255),
            (byte)Math.Round(Math.Clamp(b1 + m, 0, 1) * 255));
    }

    /// <summary>
    /// Extracts a palette (dominant + dark tints) from the given picture source.
    /// Results are cached for efficiency.
    /// </summary>
    public static async Task<CoverPalette> ExtractPaletteAsync(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return GetDefaultPalette();
        if (_paletteCache.TryGetValue(source, out var cached)) return cached;

        // A failed extraction falls back to white and that palette is still cached, so a source
        // that failed once is never retried through this method, unlike ExtractAsync.
        var dominant = await ExtractAsync(source) ?? Color.FromArgb(255, 255, 255, 255);
        var palette  = CreatePalette(dominant);
        _paletteCache[source] = palette;
        return palette;
    }

    /// <summary>Builds all palette colours from a single dominant colour.</summary>
    public static CoverPalette CreatePalette(Color dom)
    {
        // Background tint channels always land in 8–32, deep tint in 6–20; for white, 255×0.18+6 ≈
        // 52 clamps to 32 and 255×0.08+4 ≈ 24 clamps to 20.
        byte bgR = (byte)Math.Clamp(Math.Round(dom.R * 0.18 + 6), 8, 32);
        byte bgG = (byte)Math.Clamp(Math.Round(dom.G * 0.18 + 6), 8, 32);
        byte bgB = (byte)Math.Clamp(Math.Round(dom.B * 0.18 + 6), 8, 32);
        byte deepR = (byte)Math.Clamp(Math.Round(dom.R * 0.08 + 4), 6, 20);
        byte deepG = (byte)Math.Clamp(Math.Round(dom.G * 0.08 + 4), 6, 20);
        byte deepB = (byte)Math.Clamp(Math.Round(dom.B * 0.08 + 4), 6, 20);
        return new CoverPalette
        {
            Dominant     = dom,
            DarkTint     = Color.FromArgb(255, bgR, bgG, bgB),
            DarkerTint   = Color.FromArgb(255, deepR, deepG, deepB),
            Glow         = Color.FromArgb(30, 255, 255, 255),
            SubtleAccent = Color.FromArgb(220, 255, 255, 255)
        };
    }

    /// <summary>Returns a neutral default palette when no cover art is available.</summary>
    public static CoverPalette GetDefaultPalette()
    {
        // Built fresh and not cached; from white this gives tints (32,32,32) and (20,20,20).
        return CreatePalette(Color.FromArgb(255, 255, 255, 255));
    }
}
