using System.IO;

namespace LookAtThis.Services;

/// <summary>
/// The file formats the app recognises, kept in one place.
/// </summary>
public static class ImageFormats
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

    // Everything that can be opened: the scanned formats plus icons.
    private static readonly HashSet<string> Openable = new(
        Scanned.Concat([".ico"]),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a path's extension is one of the scanned formats.</summary>
    public static bool IsScanned(string path) => Scanned.Contains(Path.GetExtension(path));

    /// <summary>Whether a file of this format can be opened.</summary>
    public static bool IsOpenable(string path) => Openable.Contains(Path.GetExtension(path));

    /// <summary>Whether the path's format is a video.</summary>
    public static bool IsVideo(string? path) => path is not null && Videos.Contains(Path.GetExtension(path));
}
