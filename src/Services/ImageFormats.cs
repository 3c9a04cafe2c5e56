using System.IO;

namespace LookAtThis.Services;

/// <summary>
/// The file formats the app recognises, kept in one place.
/// </summary>
public static partial class ImageFormats
{
    // The video formats.
    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".wmv",
        ".mpg", ".mpeg", ".ts", ".m2ts", ".mts", ".ogv", ".3gp",
    };

    // The image formats that are scanned, plus the videos.
    private static readonly HashSet<string> Scanned = new(
        new[]
        {
            ".jpg", ".jpeg", ".png", ".webp", ".avif",
            ".heic", ".heif", ".tif", ".tiff", ".bmp", ".gif",
        }.Concat(Videos),
        StringComparer.OrdinalIgnoreCase);

    // The fields stay in this one file: static initializers of a partial class run in file order, and
    // Openable needs Scanned.
    /// <summary>
    /// .ico can be opened when asked for directly but is not listed when a folder is scanned.
    /// </summary>
    private static readonly HashSet<string> Openable = new(Scanned.Concat([".ico"]), StringComparer.OrdinalIgnoreCase);
}
