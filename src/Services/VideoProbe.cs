/*
 * Reads a video's width, height and EXIF-style orientation, reusing a cached result while the
 * file's size and last-write time are unchanged. A fresh read parses the header unless the file is
 * a cloud placeholder, then falls back to the Windows property system. Any exception yields a
 * default ImageInfo.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace LookAtThis.Services;

public static partial class VideoProbe
{
    /// <summary>
    /// Case-insensitive cache keyed by path, holding the size and time each entry was read at.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Size, DateTime Time, ImageInfo Info)> Known
        = new(StringComparer.OrdinalIgnoreCase);

    // Cloud placeholder attributes:
    // RECALL_ON_DATA_ACCESS | RECALL_ON_OPEN | OFFLINE (reading the header would download the file)
    private const System.IO.FileAttributes Placeholder = (System.IO.FileAttributes)0x441000;

    public static ImageInfo Read(string path)
    {
        if (Override != null) return Override(path);
        try
        {
            var fi = new System.IO.FileInfo(path);
            var size = fi.Length;
            var t = fi.LastWriteTimeUtc;
            if (Known.TryGetValue(path, out var k) && k.Size == size && k.Time == t)
                return k.Info;

            var info = ReadFresh(path);
            if (info.IsValid)
            {
                // Drops the whole cache once it passes 50000 entries; only valid results are
                // stored, so failed reads are retried next time.
                if (Known.Count > 50000) Known.Clear();
                Known[path] = (size, t, info);
            }
            return info;
        }
        catch { return default; }
    }

    private static ImageInfo ReadFresh(string path)
    {
        if ((System.IO.File.GetAttributes(path) & Placeholder) == 0)
        {
            if (VideoHeader.TryRead(path, out var h))
                return h;
        }
        return ReadProperties(path);
    }

    // fallback: the Windows property system
    internal static ImageInfo ReadProperties(string path)
    {
        try
        {
            var task = Task.Run(async () =>
            {
                var file = await StorageFile.GetFileFromPathAsync(path);
                var vp = await file.Properties.GetVideoPropertiesAsync();
                // Maps rotation to EXIF orientation codes: 90 to 6, 180 to 3, 270 to 8, anything
                // else to 1.
                int exif = vp.Orientation switch
                {
                    VideoOrientation.Rotate90 => 6,
                    VideoOrientation.Rotate180 => 3,
                    VideoOrientation.Rotate270 => 8,
                    _ => 1
                };
                return new ImageInfo((int)vp.Width, (int)vp.Height, exif);
            });
            // Blocks at most three seconds; a timeout returns default.
            return task.Wait(TimeSpan.FromSeconds(3)) ? task.Result : default;
        }
        catch { return default; }
    }
}
