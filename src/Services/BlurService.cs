/*
 * Produces blurred versions of cover images and hands them out as XAML image sources, keyed by the
 * cover URL string. GetBlurredCover checks an in-memory dictionary, then a pre-generated asset
 * file, then a per-URL file in the local cache folder. On a miss it starts
 * GenerateBlurredCoverAsync in the background and returns null. The generator loads the cover
 * bytes, scales them to 160x160, blurs them with repeated box passes and writes a JPEG to the
 * cache folder. Then, on the app dispatcher, it stores a BitmapImage in the dictionary and raises
 * BlurredCoverReady so listeners can query again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SoundyNative.Services;

public static class BlurService
{
    /// <summary>
    /// Read by GetBlurredCover and written from the generator's dispatcher callback, hence the
    /// concurrent dictionary; keys are the cover URLs exactly as passed in.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> _cache = new();
    /// <summary>
    /// Files here are named by GetHash of the cover URL, so each distinct URL string maps to one
    /// file; they persist across runs and Invalidate does not remove them.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soundy", "Cache", "Blurred");

    /// <summary>
    /// Raised on the dispatcher thread with the original cover URL and the new image, after the
    /// image has been stored in the cache.
    /// </summary>
    public static event Action<string, ImageSource>? BlurredCoverReady;

    /// <summary>
    /// Creates the cache folder once, before first use; failures are swallowed, and later file
    /// writes in the generator then throw inside its own catch, so nothing is cached on disk.
    /// </summary>
    static BlurService()
    {
        try
        {
            if (!Directory.Exists(CacheDir))
            {
                Directory.CreateDirectory(CacheDir);
            }
        }
        catch { }
    }

    /// <summary>
    /// A null URL clears every entry; otherwise only that key is dropped. Disk files stay, so the
    /// next GetBlurredCover for a dropped key reloads from the pre-generated or cached file instead
    /// of regenerating.
    /// </summary>
    public static void Invalidate(string? coverUrl = null)
    {
        if (coverUrl is not null)
        {
            _cache.TryRemove(coverUrl, out _);
        }
        else
        {
            _cache.Clear();
        }
    }

    // Build a file:// URI that is robust against '#' characters in the absolute path.
    // The raw Uri(uriString) constructor treats '#' as a fragment delimiter, which would
    // truncate the path, so it is percent-encoded before constructing the Uri.
    private static Uri SafeFileUri(string path)
    {
        string full = Path.GetFullPath(path).Replace('\\', '/');
        string escaped = full.Replace("#", "%23");
        return new Uri("file:///" + escaped);
    }

    public static ImageSource? GetBlurredCover(string coverUrl)
    {
        if (string.IsNullOrWhiteSpace(coverUrl)) return null;
        // A hit returns without touching disk, so an entry stored earlier is reused even if its
        // file has since changed.
        if (_cache.TryGetValue(coverUrl, out var cached)) return cached;

        try
        {
            // 1. Check if a pre-generated blurred image exists in Assets/Covers/blurred/
            string fileName = Path.GetFileNameWithoutExtension(coverUrl);
            // Only the file name without extension is used, so two URLs with the same name in
            // different folders map to the same pre-generated asset.
            string pregeneratedPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Covers", "blurred", $"{fileName}_blur.jpg");
            if (File.Exists(pregeneratedPath))
            {
                // IgnoreImageCache makes the bitmap load from the file rather than reuse an image
                // already cached for the same URI.
                BitmapImage bitmap = new BitmapImage(SafeFileUri(pregeneratedPath)) { CreateOptions = BitmapCreateOptions.IgnoreImageCache };
                _cache[coverUrl] = bitmap;
                return bitmap;
            }

            // 2. Check if it's cached in Local AppData
            var hash = GetHash(coverUrl);
            // Computed before the existence check because the same path becomes the generator's
            // output target on a miss.
            var cachedFilePath = Path.Combine(CacheDir, hash + ".jpg");
            if (File.Exists(cachedFilePath))
            {
                BitmapImage bitmap = new BitmapImage(SafeFileUri(cachedFilePath)) { CreateOptions = BitmapCreateOptions.IgnoreImageCache };
                _cache[coverUrl] = bitmap;
                return bitmap;
            }

            // 3. Generate fresh blurred cover dynamically by applying multi-pass blur straight on CPU bitmap bytes
            _ = Task.Run(() => GenerateBlurredCoverAsync(coverUrl, cachedFilePath));

            // Return null synchronously (callers use the returned null to mean
            // "not available yet" and fall back to their placeholder).
            // The asynchronous generator above fires BlurredCoverReady when the
            // blurred bitmap appears in the in-memory cache; listeners can then re-query.
            return null;
        }
        catch
        {
            // Any exception in the lookups, such as from path APIs given a malformed URL, is
            // reported as "not available", the same as a miss.
            return null;
        }
    }

    private static async Task GenerateBlurredCoverAsync(string coverUrl, string targetPath)
    {
        try
        {
            byte[]? imageBytes = null;

            // Sources are tried in order: web URLs through the cover disk cache, existing local
            // files, then ms-appx URIs mapped onto the app's base folder. Anything else leaves
            // imageBytes null and the method ends with no output.
            if (coverUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || coverUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Read a size-trimmed remote cover via the persistent disk cache
                string sizedUrl = CoverCacheService.Sized(coverUrl, 240);
                // The URL is first rewritten by CoverCacheService.Sized with 240 and then fetched
                // to disk; a null or missing path leaves imageBytes null.
                string? diskPath = await CoverCacheService.EnsureCachedAsync(sizedUrl);
                if (!string.IsNullOrEmpty(diskPath) && File.Exists(diskPath))
                {
                    imageBytes = await File.ReadAllBytesAsync(diskPath);
                }
            }
            else if (File.Exists(coverUrl))
            {
                // Read local absolute covers
                imageBytes = await File.ReadAllBytesAsync(coverUrl);
            }
            else if (coverUrl.StartsWith("ms-appx:///", StringComparison.OrdinalIgnoreCase))
            {
                string relative = coverUrl.Substring(11).Replace('/', '\\');
                string localPath = Path.Combine(AppContext.BaseDirectory, relative);
                if (File.Exists(localPath))
                {
                    imageBytes = await File.ReadAllBytesAsync(localPath);
                }
            }

            if (imageBytes is not null && imageBytes.Length > 0)
            {
                // Decode on a 160px scaled backdrop to minimize CPU overhead
                using var inputStream = new InMemoryRandomAccessStream();
                // The writer is disposed before decoding, once StoreAsync has committed the bytes
                // to the stream.
                using (var writer = new DataWriter(inputStream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(imageBytes);
                    await writer.StoreAsync();
                }

                var decoder = await BitmapDecoder.CreateAsync(inputStream);
                // Both dimensions are forced to 160, so non-square covers are stretched. All later
                // code assumes exactly 160x160 Bgra8, which is 160*160*4 = 102400 bytes.
                var transform = new BitmapTransform
                {
                    ScaledWidth = 160,
                    ScaledHeight = 160,
                    InterpolationMode = BitmapInterpolationMode.Linear
                };

                var pixelData = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    transform,
                    ExifOrientationMode.IgnoreExifOrientation,
                    ColorManagementMode.ColorManageToSRgb);

                var srcPixelData = pixelData.DetachPixelData();
                // Blurs the detached array in place, and that same array is encoded below; radius
                // 14 gives a 29-pixel window, and three rounds of horizontal plus vertical box
                // blur approximate a Gaussian.
                ApplyMultiPassGaussianBlur(srcPixelData, 160, 160, 14, 3);

                using var outputStream = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, outputStream);
                encoder.SetPixelData(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    160,
                    160,
                    96,
                    96,
                    srcPixelData);
                await encoder.FlushAsync();

                // Copies the encoded JPEG out of the WinRT stream into a managed array for
                // File.WriteAllBytesAsync.
                byte[] outputBuffer = new byte[outputStream.Size];
                using (var reader = new DataReader(outputStream.GetInputStreamAt(0)))
                {
                    await reader.LoadAsync((uint)outputStream.Size);
                    reader.ReadBytes(outputBuffer);
                }
                await File.WriteAllBytesAsync(targetPath, outputBuffer);

                // With no dispatcher the file is still written, but nothing is cached or announced
                // until a later GetBlurredCover finds the file on disk.
                DispatcherQueue? dq = App.DispatcherQueue;
                dq?.TryEnqueue(() =>
                {
                    try
                    {
                        // Built inside the callback, on the dispatcher's thread, from the file
                        // just written.
                        var bitmap = new BitmapImage(SafeFileUri(targetPath)) { CreateOptions = BitmapCreateOptions.IgnoreImageCache };
                        _cache[coverUrl] = bitmap;
                        BlurredCoverReady?.Invoke(coverUrl, bitmap);
                    }
                    catch { }
                });
            }
        }
        catch { }
    }

    // Multi-pass box blur (horizontal then vertical) approximating a Gaussian blur.
    // Uses alternating buffers between the two directions.
    private static void ApplyMultiPassGaussianBlur(byte[] pixels, int width, int height, int radius, int passes)
    {
        // Scratch buffer: the horizontal pass writes into tmp and the vertical pass writes back
        // into pixels, so each round ends with the result in the caller's array.
        byte[] tmp = new byte[pixels.Length];
        for (int pass = 0; pass < passes; pass++)
        {
            BoxBlurHorizontal(pixels, tmp, width, height, radius);
            BoxBlurVertical(tmp, pixels, width, height, radius);
        }
    }

    private static void BoxBlurHorizontal(byte[] src, byte[] dst, int w, int h, int r)
    {
        // Window width; for r = 14 it is 29, and every output is the window sum divided by it,
        // truncated.
        long norm = 2 * r + 1;
        for (int y = 0; y < h; y++)
        {
            int rowOffset = y * w * 4;
            long sumB = 0, sumG = 0, sumR = 0;

            byte b0 = src[rowOffset];
            byte g0 = src[rowOffset + 1];
            byte r0 = src[rowOffset + 2];

            // Seeds the window centred on x = 0. Pixels left of the edge clamp to pixel 0, which
            // counts r+1 times; the loop below adds pixels 1..r, clamped to the last column when
            // the row is shorter than r.
            sumB = b0 * (r + 1);
            sumG = g0 * (r + 1);
            sumR = r0 * (r + 1);

            for (int k = 1; k <= r; k++)
            {
                int idx = rowOffset + Math.Min(k, w - 1) * 4;
                sumB += src[idx];
                sumG += src[idx + 1];
                sumR += src[idx + 2];
            }

            for (int x = 0; x < w; x++)
            {
                int dstIdx = rowOffset + x * 4;
                dst[dstIdx] = (byte)(sumB / norm);
                dst[dstIdx + 1] = (byte)(sumG / norm);
                dst[dstIdx + 2] = (byte)(sumR / norm);
                // Alpha is set to opaque rather than averaged.
                dst[dstIdx + 3] = 255;

                // Slides the window one step by adding the pixel entering on the right and
                // removing the one leaving on the left, both clamped to the row's ends. With w =
                // 160 and r = 14, at x = 150 it adds min(165,159) = 159 and removes 136.
                int addIdx = Math.Min(x + r + 1, w - 1);
                int remIdx = Math.Max(x - r, 0);

                int addOffset = rowOffset + addIdx * 4;
                int remOffset = rowOffset + remIdx * 4;

                // Byte operands promote to int, so the difference may be negative. The running sum
                // stays non-negative because it always equals the current window's contents.
                sumB += src[addOffset] - src[remOffset];
                sumG += src[addOffset + 1] - src[remOffset + 1];
                sumR += src[addOffset + 2] - src[remOffset + 2];
            }
        }
    }

    /// <summary>
    /// Same sliding-window algorithm as BoxBlurHorizontal, but down each column, stepping stride =
    /// w*4 bytes per row.
    /// </summary>
    private static void BoxBlurVertical(byte[] src, byte[] dst, int w, int h, int r)
    {
        long norm = 2 * r + 1;
        int stride = w * 4;
        for (int x = 0; x < w; x++)
        {
            int colOffset = x * 4;
            long sumB = 0, sumG = 0, sumR = 0;

            byte b0 = src[colOffset];
            byte g0 = src[colOffset + 1];
            byte r0 = src[colOffset + 2];

            sumB = b0 * (r + 1);
            sumG = g0 * (r + 1);
            sumR = r0 * (r + 1);

            for (int k = 1; k <= r; k++)
            {
                // The row index is clamped to h-1, so a column shorter than r reuses its last
                // pixel.
                int idx = Math.Min(k, h - 1) * stride + colOffset;
                sumB += src[idx];
                sumG += src[idx + 1];
                sumR += src[idx + 2];
            }

            for (int y = 0; y < h; y++)
            {
                int dstIdx = y * stride + colOffset;
                dst[dstIdx] = (byte)(sumB / norm);
                dst[dstIdx + 1] = (byte)(sumG / norm);
                dst[dstIdx + 2] = (byte)(sumR / norm);
                dst[dstIdx + 3] = 255;

                int addIdx = Math.Min(y + r + 1, h - 1);
                int remIdx = Math.Max(y - r, 0);

                int addOffset = addIdx * stride + colOffset;
                int remOffset = remIdx * stride + colOffset;

                sumB += src[addOffset] - src[remOffset];
                sumG += src[addOffset + 1] - src[remOffset + 1];
                sumR += src[addOffset + 2] - src[remOffset + 2];
            }
        }
    }

    /// <summary>
    /// MD5 is used here only to turn a URL into a fixed-length file name: 16 bytes become 32
    /// lowercase hex characters.
    /// </summary>
    private static string GetHash(string input)
    {
        using var md5 = MD5.Create();
        var hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
