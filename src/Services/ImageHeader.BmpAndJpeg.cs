using System.IO;

namespace LookAtThis.Services;

/// <summary>
/// Reads an image's pixel size and orientation straight out of its file, without
/// decoding a single pixel.
/// </summary>
public static partial class ImageHeader
{
    // The absolute value around Height matters: a top-down BMP stores it negated.
    private static ImageInfo? Bmp(ReadOnlySpan<byte> b)
        { return b.Length >= 26 && b[0] == 66 && b[1] == 77 ? new(Math.Abs(Le32(b, 18)), Math.Abs(Le32(b, 22)), 1) : null; }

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
}
