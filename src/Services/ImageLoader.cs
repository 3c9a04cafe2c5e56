/*
 * Decodes images and video posters into LoadedImage entries, each a display bitmap plus a
 * 32-pixel-wide halo, and keeps the five most recently used in a cache that ignores case. Load
 * serves a caller on demand, and Prefetch decodes a list on a worker thread. Both check the cache
 * under _gate, decode outside the lock, then store the result, mark it newest and evict under
 * _gate again. _cache and _order are only changed together, and only under that lock.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LookAtThis.Services;

/// <summary>
/// Decoding and a small memory cache.
/// </summary>
public sealed class ImageLoader
{
    private const int HaloWidth = 32;
    private const int CacheSize = 5;

    private readonly System.Threading.Lock _gate = new();
    private readonly Dictionary<string, LoadedImage> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds each cached path once, oldest first; Trim evicts from the front.
    /// </summary>
    private readonly List<string> _order = [];

    public LoadedImage? Load(string path, int capWidth)
    {
        // Do not keep the lock held for a full image decode.
        // Holding it would serialize the prefetch thread with the UI thread.
        lock (_gate)
        {
            // A hit counts only if it was decoded at least as wide as asked. An entry decoded at
            // 800 is reused for a cap of 600, but a cap of 1200 decodes again and the new entry
            // replaces it.
            if (_cache.TryGetValue(path, out var hit) && hit.DecodedAt >= capWidth)
            {
                Touch(path);
                return hit;
            }
        }

        // A null result is not cached, so a path that fails is tried again on the next call.
        var fresh = Decode(path, capWidth);
        if (fresh is null)
            return null;

        lock (_gate)
        {
            _cache[path] = fresh;
            Touch(path);
            Trim();
        }

        return fresh;
    }

    /// <summary>
    /// Pre-decode the neighbours in a background thread.
    /// </summary>
    public void Prefetch(IEnumerable<string> paths, int capWidth)
    {
        // The sequence is copied on the calling thread, so the worker enumerates its own list. Its
        // entries share the same five slots and can evict entries that Load stored.
        var list = paths.ToList();
        if (list.Count == 0)
            return;

        Task.Run(() =>
        {
            foreach (var p in list)
            {
                lock (_gate)
                {
                    if (_cache.TryGetValue(p, out var hit) && hit.DecodedAt >= capWidth)
                        continue;
                }

                var decoded = Decode(p, capWidth);
                if (decoded is null)
                    continue;

                lock (_gate)
                {
                    _cache[p] = decoded;
                    Touch(p);
                    Trim();
                }
            }
        });
    }

    private static LoadedImage? Decode(string path, int capWidth)
    {
        try
        {
            if (ImageFormats.IsVideo(path))
                return Poster(path, capWidth);

            var info = ImageProbe.Read(path);
            if (!info.IsValid)
                return null;

            if (Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase))
            {
                var first = GifFrames.First(path);
                if (first is not null)
                {
                    // Both scale factors use the width, so the halo keeps the frame's proportions
                    // at 32 pixels wide.
                    var halo = new TransformedBitmap(
                        first,
                        new ScaleTransform(
                            HaloWidth / (double)first.PixelWidth,
                            HaloWidth / (double)first.PixelWidth));
                    halo.Freeze();
                    // Passing int.MaxValue instead of capWidth makes this entry satisfy any later
                    // cap while it stays cached.
                    return new LoadedImage(path, info, first, halo, int.MaxValue);
                }

                // A GIF without a first frame falls back to the ordinary decode below.
            }

            // A width of 0 means full size. A 4000-pixel-wide image with a cap of 1920 decodes at
            // 1920, while a 1000-pixel-wide one decodes at its own 1000.
            var main = DecodeAt(path, info.StoredWidth > capWidth ? capWidth : 0);
            var thumb = DecodeAt(path, HaloWidth);
            if (main is null || thumb is null)
                return null;

            return new LoadedImage(
                path,
                info,
                ExifOrientation.Apply(main, info.Orientation),
                ExifOrientation.Apply(thumb, info.Orientation),
                capWidth);
        }
        catch
        {
            return null;
        }
    }

    private static LoadedImage? Poster(string path, int capWidth)
    {
        // The requested size is capWidth clamped to 256..1024. A cap of 2000 asks for 1024, and a
        // cap of 100 asks for 256.
        var frame = Thumbnails.GetAsync(
            path,
            Math.Min(1024, Math.Max(256, capWidth)),
            CancellationToken.None);

        // The wait is bounded so a slow thumbnail never stalls the caller.
        if (!frame.Wait(TimeSpan.FromSeconds(5)) || frame.Result is not { } poster)
            return null;

        var info = VideoProbe.Read(path);
        if (!info.IsValid)
            info = new ImageInfo(poster.PixelWidth, poster.PixelHeight, 1);
        var halo = new TransformedBitmap(
            poster,
            new ScaleTransform(
                HaloWidth / (double)poster.PixelWidth,
                HaloWidth / (double)poster.PixelWidth));
        halo.Freeze();
        return new LoadedImage(path, info, poster, halo, int.MaxValue);
    }

    private static BitmapSource? DecodeAt(string path, int decodeWidth)
    {
        try
        {
            var uri = new Uri(Path.GetFullPath(path));
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = uri;
            if (decodeWidth > 0)
                bi.DecodePixelWidth = decodeWidth;
            // OnLoad reads the whole file during EndInit, so the file isn't held open afterward.
            // Freeze lets a bitmap decoded on the prefetch thread be used on another thread.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            return null;
        }
    }

    private void Touch(string path)
    {
        // Compares ignoring case, like the dictionary, so "A.jpg" and "a.jpg" occupy one slot.
        _order.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _order.Add(path);
    }

    private void Trim()
    {
        while (_order.Count > CacheSize)
        {
            _cache.Remove(_order[0]);
            _order.RemoveAt(0);
        }
    }
}
