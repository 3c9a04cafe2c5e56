using System.IO;

namespace LookAtThis.Services;

/// <summary>
/// The file formats LookAtThis works with, in one place so every caller agrees
/// about which files are listed and which can be opened.
/// </summary>
public static partial class ImageFormats
{
    /// <summary>Every openable extension, with its dot: the shell integration registers each one.</summary>
    public static IReadOnlyCollection<string> OpenableExtensions => Openable;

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
