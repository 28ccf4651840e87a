/*
 * Caches cover images on disk and as decoded images in memory. EnsureCachedAsync maps a URL to a
 * file named from its SHA-256 hash, and keeps one download task per URL in _downloads so
 * concurrent callers share it. GetOrCreate builds a BitmapImage keyed by width and address, using
 * the disk copy when present and otherwise the network address while a background download fills
 * the disk. GetResolvingUrl normalizes addresses before either cache is consulted. ClearAsync
 * empties the memory cache and deletes the disk files.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SoundyNative.Services;

/// <summary>
/// Обложки: копии на диске в %LOCALAPPDATA%\Soundy\Cache\Covers (имя файла — хэш адреса)
/// и уменьшенные картинки в памяти, чтобы списки не декодировали одну обложку по многу раз.
/// </summary>
public static class CoverCacheService
{
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Soundy", "Cache", "Covers");

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Entries are removed when their download ends, so a failed download can be tried again on the
    /// next call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<string?>> _downloads = new();
    private static readonly ConcurrentDictionary<string, ImageSource> _images = new();
    /// <summary>
    /// Reaching this count clears the whole memory cache at once rather than evicting single
    /// entries.
    /// </summary>
    private const int MaxImages = 400;

    /// <summary>Адрес, по которому обложку можно загрузить: относительные пути сервера — от адреса бэкенда.</summary>
    public static string GetResolvingUrl(string url)
    {
        if (url.StartsWith("//", StringComparison.Ordinal)) return "https:" + url;
        // A leading "/" that is not an existing local file counts as a server path:
        // "/covers/1.jpg" becomes the backend base followed by "/covers/1.jpg".
        if (url.StartsWith("/", StringComparison.Ordinal) && !File.Exists(url)) return MusicApiService.BaseUrl.TrimEnd('/') + url;
        return url;
    }

    /// <summary>Тот же адрес с размером под <paramref name="px"/> там, где сервис отдаёт обложки разных размеров.</summary>
    public static string Sized(string url, int px)
    {
        if (string.IsNullOrEmpty(url)) return url;
        if (url.Contains("avatars.yandex.net", StringComparison.OrdinalIgnoreCase))
            return Regex.Replace(url, @"/(\d+x\d+|orig|%%)$", $"/{px}x{px}");
        if (url.Contains("sndcdn.com", StringComparison.OrdinalIgnoreCase))
        {
            // Size tiers: px 64 gives t67x67, 100 gives large, 250 gives t300x300 and 600 gives
            // t500x500. The suffix is swapped and the extension kept, so "-large.jpg" becomes
            // "-t300x300.jpg".
            var size = px <= 67 ? "t67x67" : px <= 100 ? "large" : px <= 300 ? "t300x300" : "t500x500";
            return Regex.Replace(url, @"-(large|t\d+x\d+|original)(\.\w+)$", $"-{size}$2");
        }
        return url;
    }

    private static string DiskPath(string url)
    {
        // The name is the first 32 lowercase hex characters of the hash of the URL. Png, webp and
        // gif keep their extension and every other image is stored as .jpg. new Uri needs an
        // absolute address.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32].ToLowerInvariant();
        var ext = Path.GetExtension(new Uri(url).AbsolutePath);
        return Path.Combine(CacheDir, hash + (ext is ".png" or ".webp" or ".gif" ? ext : ".jpg"));
    }

    /// <summary>Локальный файл обложки: скачивает удалённую один раз, локальную возвращает как есть; null — недоступна.</summary>
    public static Task<string?> EnsureCachedAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return Task.FromResult<string?>(null);
        url = GetResolvingUrl(url);
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(File.Exists(url) ? url : null);
        var path = DiskPath(url);
        // A file already on disk returns at once without starting a download.
        if (File.Exists(path)) return Task.FromResult<string?>(path);
        return _downloads.GetOrAdd(url, u => DownloadAsync(u, path));
    }

    private static async Task<string?> DownloadAsync(string url, string path)
    {
        try
        {
            var bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false);
            // An empty response writes nothing and gives null.
            if (bytes.Length == 0) return null;
            Directory.CreateDirectory(CacheDir);
            // Writing to a .part file and then moving it over the final name keeps a half-written
            // file from ever sitting where File.Exists checks.
            var tmp = path + ".part";
            await File.WriteAllBytesAsync(tmp, bytes).ConfigureAwait(false);
            File.Move(tmp, path, true);
            return path;
        }
        catch { return null; }
        finally { _downloads.TryRemove(url, out _); }
    }

    /// <summary>Картинка обложки, декодированная под ширину <paramref name="width"/>; уже скачанная берётся с диска.</summary>
    public static ImageSource? GetOrCreate(string? path, int width)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var source = GetResolvingUrl(path);
        // Width is part of the key, so one cover at two sizes is decoded and stored twice.
        var key = width + "|" + source;
        if (_images.TryGetValue(key, out var cached)) return cached;

        string target = source;
        // The "http" prefix also matches https addresses.
        if (source.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            var disk = DiskPath(source);
            if (File.Exists(disk)) target = disk;
            else _ = EnsureCachedAsync(source);
        }
        // Strings that cannot form an absolute URI give null; absolute local paths become file
        // URIs.
        if (!Uri.TryCreate(target, UriKind.Absolute, out var uri)) return null;

        // Width 0 or less is raised to 1; decoding is in logical pixels.
        var image = new BitmapImage { DecodePixelWidth = Math.Max(1, width), DecodePixelType = DecodePixelType.Logical, UriSource = uri };
        if (_images.Count >= MaxImages) _images.Clear();
        _images[key] = image;
        return image;
    }

    public static void SetCover(Image img, string? url, int decodeWidth)
    {
        if (img == null) return;
        img.Source = GetOrCreate(url, decodeWidth);
    }

    public static Image NewCover(string? url, int decodeWidth, Stretch stretch, bool fade = false)
    {
        var img = new Image { Stretch = stretch };
        if (fade)
        {
            // With fade on, the image stays transparent until it opens or fails, then
            // OpacityTransition animates it to full opacity over 240 ms.
            img.Opacity = 0;
            img.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(240) };
            img.ImageOpened += (_, _) => img.Opacity = 1;
            img.ImageFailed += (_, _) => img.Opacity = 1;
        }
        SetCover(img, url, decodeWidth);
        return img;
    }

    public static (long Bytes, int Files) GetDiskUsage()
    {
        try
        {
            if (!Directory.Exists(CacheDir)) return (0, 0);
            var files = new DirectoryInfo(CacheDir).GetFiles();
            // Counts every file in the folder, including any .part file; any error reports (0, 0).
            return (files.Sum(f => f.Length), files.Length);
        }
        catch { return (0, 0); }
    }

    /// <summary>Удаляет файлы обложек с диска; возвращает, сколько освобождено.</summary>
    public static (long Bytes, int Files) ClearDiskCache()
    {
        long bytes = 0; int count = 0;
        if (!Directory.Exists(CacheDir)) return (0, 0);
        foreach (var file in new DirectoryInfo(CacheDir).GetFiles())
        {
            try
            {
                var size = file.Length;
                file.Delete();
                // A file that cannot be deleted is skipped and left out of both totals.
                bytes += size; count++;
            }
            catch { }
        }
        return (bytes, count);
    }

    public static async Task ClearAsync()
    {
        // The memory cache is cleared on the calling thread before the disk cleanup runs on the
        // thread pool.
        _images.Clear();
        await Task.Run(ClearDiskCache);
    }
}
