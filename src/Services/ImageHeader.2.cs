using System.IO;

namespace LookAtThis.Services;

/// <summary>
/// Reads an image's pixel size and orientation straight out of its file, without
/// decoding a single pixel.
/// </summary>
/// <remarks>
/// Only the first 64 KB of the file are read, in a single call. A cloud file that
/// isn't downloaded yields nothing rather than being fetched, and a header this
/// cannot make sense of falls back to the metadata probe.
/// </remarks>
public static class ImageHeader
{
    private const int Window = 64 * 1024;

    // Offline, recall-on-open and recall-on-data-access: a cloud file whose
    // contents are not on disk, so reading it would trigger a download.
    private const FileAttributes Placeholder = (FileAttributes)0x441000;

    /// <summary>
    /// One buffer per thread, so concurrent reads on different threads never share bytes; it is
    /// reused, so only the first read bytes of it are valid.
    /// </summary>
    [ThreadStatic] private static byte[]? _buffer;

    public static ImageInfo Read(string path)
    {
        try
        {
            // A placeholder's bytes come from the provider, so reading one would
            // silently download it.
            if ((File.GetAttributes(path) & Placeholder) != 0) return default;
            var buffer = _buffer ??= new byte[Window];
            var read = 0;
            // A buffer size of 1 turns off FileStream's own buffering, so the single Read goes
            // straight into the 64 KB buffer; the share flags let the file be written or deleted
            // by others while open.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1))
                read = file.Read(buffer, 0, buffer.Length);
            var b = buffer.AsSpan(0, read);
            // A header that parses but gives an invalid size falls through to ImageProbe, as does
            // any format not listed here; any exception yields default.
            return (Png(b) ?? Jpeg(b) ?? Gif(b) ?? Bmp(b) ?? WebP(b)) is { IsValid: true } known ? known : ImageProbe.Read(path);
        }
        catch { return default; }
    }

    // PNG's IHDR is always the first chunk; width and height are big-endian 32-bit at 16 and 20.
    private static ImageInfo? Png(ReadOnlySpan<byte> b)
        { return b.Length >= 24 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71 ? new(Be32(b, 16), Be32(b, 20)) : null; }

    private static ImageInfo? Gif(ReadOnlySpan<byte> b)
        { return b.Length >= 10 && b[0] == 71 && b[1] == 73 && b[2] == 70 ? new(b[6] | b[7] << 8, b[8] | b[9] << 8) : null; }

    // The absolute value around Height matters: a top-down BMP stores it negated.
    private static ImageInfo? Bmp(ReadOnlySpan<byte> b)
        { return b.Length >= 26 && b[0] == 66 && b[1] == 77 ? new(Math.Abs(Le32(b, 18)), Math.Abs(Le32(b, 22))) : null; }

    // A WebP declares its format in a 4CC: VP8X is extended and always carries the
    // canvas, VP8 a key frame's width, VP8L a lossless stream's.
    private static ImageInfo? WebP(ReadOnlySpan<byte> b)
    {
        // Checks "RIFF" and the "WE" start of "WEBP"; 30 bytes cover the farthest field read
        // below.
        if (b.Length < 30 || b[0] != 82 || b[1] != 73 || b[2] != 70 || b[3] != 70 || b[8] != 87 || b[9] != 69) return null;
        return System.Text.Encoding.ASCII.GetString(b.Slice(12, 4)) switch
        {
            "VP8X" => new(1 + (b[24] | b[25] << 8 | b[26] << 16), 1 + (b[27] | b[28] << 8 | b[29] << 16)),
            "VP8 " => new((b[26] | b[27] << 8) & 0x3FFF, (b[28] | b[29] << 8) & 0x3FFF),
            "VP8L" => new(1 + ((b[21] | b[22] << 8) & 0x3FFF), 1 + ((b[22] >> 6 | b[23] << 2 | b[24] << 10) & 0x3FFF)),
            _ => null
        };
    }

    // The frame size is in the first start-of-frame marker; the orientation travels
    // in an EXIF APP1 segment that camera JPEGs put right after the SOI.
    private static ImageInfo? Jpeg(ReadOnlySpan<byte> b)
    {
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        var orientation = 1;
        for (int at = 2; at + 9 < b.Length;)
        {
            if (b[at] != 0xFF) { at++; continue; }
            var marker = b[at + 1];
            // Restarts, SOI and TEM stand alone, with no length to skip.
            if (marker is >= 0xD0 and (<= 0xD7 or 0xD8) or 1) { at += 2; continue; }
            var length = b[at + 2] << 8 | b[at + 3];
            // The EXIF is read only when the whole segment lies inside the buffer; the slice skips
            // the two length bytes.
            if (marker == 0xE1 && at + 4 + length <= b.Length)
                orientation = ExifOrientation(b.Slice(at + 4, length - 2)) ?? orientation;
            // 0C4 (Huffman tables), 0C8 (reserved) and 0CC (arithmetic conditioning)
            // are not frames.
            if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                return new(b[at + 7] << 8 | b[at + 8], b[at + 5] << 8 | b[at + 6], orientation);
            // The length counts its own two bytes but not the marker.
            at += 2 + length;
        }
        return null;
    }

    // Only the Orientation tag, 0x0112, of the first IFD.
    private static int? ExifOrientation(ReadOnlySpan<byte> app1)
    {
        if (app1.Length < 14 || app1[0] != 'E' || app1[1] != 'x' || app1[2] != 'i' || app1[3] != 'f') return null;
        // The TIFF header follows the six bytes "Exif\0\0".
        var tiff = app1[6..];
        var little = tiff[0] == 'I';
        var ifd = U32(tiff, 4, little);
        // An offset under 8 would point back into the TIFF header itself.
        if (ifd < 8 || ifd + 2 > tiff.Length) return null;
        var entries = U16(tiff, ifd, little);
        for (int i = 0; i < entries; i++)
        {
            var at = ifd + 2 + i * 12;
            if (at + 12 > tiff.Length) break;
            if (U16(tiff, at, little) != 0x0112) continue;
            var value = U16(tiff, at + 8, little);
            return value is >= 1 and <= 8 ? value : null;
        }
        return null;
    }

    private static int U16(ReadOnlySpan<byte> b, int at, bool little) => little ? b[at] | b[at + 1] << 8 : b[at] << 8 | b[at + 1];
    private static int U32(ReadOnlySpan<byte> b, int at, bool little) => little ? b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24 : b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

    private static int Be32(ReadOnlySpan<byte> b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
    private static int Le32(ReadOnlySpan<byte> b, int at) => b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24;
}
