using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace LookAtThis.Services;

/// <summary>
/// Video dimensions and natural rotation via the Windows.Storage file-properties store,
/// without opening a player just to read the header. The rotation is reported as the
/// matching EXIF orientation code (6, 3, 8, or 1 when upright).
/// </summary>
public static class VideoProbe
{
    /// <summary>Deterministic stand-in for headless tests.</summary>
    internal static Func<string, ImageInfo>? Override { get; set; }

    public static ImageInfo Read(string path)
    {
        // When set, the file system is never touched.
        if (Override is { } test)
        {
            return test(path);
        }
        try
        {
            // Runs on the thread pool so the blocking wait below cannot deadlock on a UI
            // synchronization context.
            Task<ImageInfo> probe = Task.Run(async () =>
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(path);
                VideoProperties properties = await file.Properties.GetVideoPropertiesAsync();
                int orientation = properties.Orientation switch
                {
                    VideoOrientation.Rotate90 => 6,
                    VideoOrientation.Rotate180 => 3,
                    VideoOrientation.Rotate270 => 8,
                    _ => 1
                };
                return new ImageInfo((int)properties.Width, (int)properties.Height, orientation);
            });
            // A probe that takes longer than 3 seconds, or fails, yields a default ImageInfo, and
            // callers must treat that as unknown; a timed-out task is left to finish on its own.
            return probe.Wait(TimeSpan.FromSeconds(3)) ? probe.Result : default;
        }
        catch
        {
            return default;
        }
    }
}
