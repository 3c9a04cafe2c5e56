using System.IO;
using System.Windows.Media.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace LookAtThis.Services;

/// <summary>
/// Asks the Windows shell for a file's thumbnail: for a video, that is a frame the installed codecs
/// can decode, which WPF alone cannot give.
/// </summary>
public static class Thumbnails
{
    /// <summary>
    /// The thumbnail, its longer edge about <paramref name="size"/> pixels, as a frozen bitmap; null
    /// when the shell has no picture for the file (it would only offer the type's icon) or anything
    /// fails. The work runs on the thread pool, so a caller that blocks on the task cannot
    /// deadlock it.
    /// </summary>
    public static Task<BitmapSource?> GetAsync(string path, int size, CancellationToken token) =>
        Task.Run<BitmapSource?>(async () =>
        {
            try
            {
                var file = await StorageFile.GetFileFromPathAsync(path).AsTask(token);
                // SingleItem keeps the picture's own proportions, which the caller takes as the
                // video's size when the video itself cannot be probed.
                using var thumbnail = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, (uint)size).AsTask(token);
                if (thumbnail is null || thumbnail.Type != ThumbnailType.Image)
                    return null;

                using var stream = thumbnail.AsStreamForRead();
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                // OnLoad decodes during EndInit, so the stream can be closed right after.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        });
}
