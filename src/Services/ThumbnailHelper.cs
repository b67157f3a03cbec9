/*
 * Lists photo files in a folder in a stable order and decodes downscaled thumbnails. It caches
 * them in a process-wide, unbounded dictionary shared across threads.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media.Imaging;

namespace MelvoBex.Services;

public static class ThumbnailHelper
{
    private static readonly ConcurrentDictionary<string, Bitmap?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly string[] Ext =
        { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp" };

    public static string? FindFirstPhoto(string folder) =>
        FindPhotos(folder, 1).FirstOrDefault();

    public static IReadOnlyList<string> FindPhotos(string folder, int maxCount = 10)
    {
        try
        {
            // maxCount of zero or less returns an empty list. Extensions are lowered first because
            // the array lookup is case-sensitive.
            if (!Directory.Exists(folder) || maxCount <= 0) return Array.Empty<string>();
            return Directory.EnumerateFiles(folder)
                .Where(f => Ext.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Take(maxCount)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public static Bitmap? LoadThumb(string? path, int maxEdge = 96)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        // The cache key includes the size, so one image is held once per requested edge length,
        // and the file's write time, so a photo overwritten by a later upload is decoded anew.
        var key = path + "|" + maxEdge + "|" + File.GetLastWriteTimeUtc(path).Ticks;
        if (Cache.TryGetValue(key, out var cached)) return cached;

        try
        {
            using var full = new Bitmap(path);
            // The scale never exceeds 1, so small images are not enlarged: 4000×3000 at 96 gives
            // 96×72. Math.Max(1, …) keeps extreme aspect ratios from producing a zero-pixel side.
            var scale = Math.Min(1.0, maxEdge / (double)Math.Max(full.PixelSize.Width, full.PixelSize.Height));
            var w = Math.Max(1, (int)(full.PixelSize.Width * scale));
            var h = Math.Max(1, (int)(full.PixelSize.Height * scale));
            var scaled = full.CreateScaledBitmap(new PixelSize(w, h), BitmapInterpolationMode.HighQuality);
            Cache[key] = scaled;
            return scaled;
        }
        catch
        {
            // Failures are cached as null, so an undecodable file is not retried until its write
            // time changes.
            Cache[key] = null;
            return null;
        }
    }
}
