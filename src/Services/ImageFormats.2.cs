using System.IO;

namespace LookAtThis.Services;

/// <summary>
/// The file formats LookAtThis works with, in one place so every caller agrees
/// about which files are listed and which can be opened.
/// </summary>
public static class ImageFormats
{
    private static readonly HashSet<string> Videos = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".wmv", ".mpg", ".mpeg",
        ".ts", ".m2ts", ".mts", ".ogv", ".3gp"
    };

    // What the folder is filtered to: everything LookAtThis can show.
    private static readonly HashSet<string> Scanned = new(new[]
    {
        ".jpg", ".jpeg", ".png", ".webp", ".avif", ".heic", ".heif", ".tif", ".tiff", ".bmp", ".gif"
    }.Concat(Videos), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// .ico can be opened when asked for directly but is not listed when a folder is scanned.
    /// </summary>
    private static readonly HashSet<string> Openable = new(Scanned.Concat([".ico"]), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The extension is compared without regard to case, so ".JPG" counts as ".jpg".
    /// </summary>
    public static bool IsScanned(string path) => Scanned.Contains(Path.GetExtension(path));
    public static bool IsOpenable(string path) => Openable.Contains(Path.GetExtension(path));

    /// <summary>
    /// Unlike IsScanned and IsOpenable, this one accepts null and answers false.
    /// </summary>
    public static bool IsVideo(string? path) => path is not null && Videos.Contains(Path.GetExtension(path));
}
