namespace LookAtThis.Services;

/// <summary>
/// Video dimensions and natural rotation via the Windows.Storage file-properties store,
/// without opening a player just to read the header. The rotation is reported as the
/// matching EXIF orientation code (6, 3, 8, or 1 when upright).
/// </summary>
public static partial class VideoProbe
{
    /// <summary>Deterministic stand-in for headless tests.</summary>
    internal static Func<string, ImageInfo>? Override { get; set; }
}
