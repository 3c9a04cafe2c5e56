using System.IO;
using System.Windows.Media.Imaging;

namespace LookAtThis.Services;

/// <summary>
/// Stored size and orientation tag of an image, and the size as displayed.
/// </summary>
public readonly record struct ImageInfo(int StoredWidth, int StoredHeight, int Orientation)
{
    /// <summary>
    /// With orientations that swap axes the displayed width is the stored height.
    /// </summary>
    public int DisplayWidth => ExifOrientation.SwapsAxes(Orientation) ? StoredHeight : StoredWidth;

    public int DisplayHeight => ExifOrientation.SwapsAxes(Orientation) ? StoredWidth : StoredHeight;

    public bool IsValid => StoredWidth > 0 && StoredHeight > 0;
}

/// <summary>
/// One-off reading of the metadata of an image file: its size and its orientation
/// tag (the value 1..8, 1 = standard).
/// </summary>
public static class ImageProbe
{
    /// <summary>Where the tag lives depends on the container and the writer.</summary>
    private static readonly string[] OrientationQueries =
    [
        "/app1/ifd/{ushort=274}",
        "/ifd/{ushort=274}",
        "/xmp/tiff:Orientation"
    ];

    public static ImageInfo Read(string path)
    {
        try
        {
            // DelayCreation with no cache lets the size and metadata be read without decoding any
            // pixels.
            // The stream is closed on return, so the file is not held after.
            using var stream = File.OpenRead(path);
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);
            // Returning default gives a 0×0 info, which IsValid reports as invalid.
            if (decoder.Frames.Count == 0)
                return default;

            var frame = decoder.Frames[0];
            return new ImageInfo(frame.PixelWidth, frame.PixelHeight, ReadOrientation(frame));
        }
        catch
        {
            return default;
        }
    }

    private static int ReadOrientation(BitmapFrame frame)
    {
        if (frame.Metadata is not BitmapMetadata metadata)
            return 1;

        // The first query that yields an integer in 1..8 wins; values out of range are skipped and
        // the next location is tried.
        foreach (var query in OrientationQueries)
        {
            try
            {
                var raw = metadata.GetQuery(query);
                if (raw is not null && int.TryParse(raw.ToString(), out var value) && value is >= 1 and <= 8)
                    return value;
            }
            catch
            {
                // Malformed metadata is ignored.
            }
        }

        // No usable tag means standard orientation.
        return 1;
    }
}
