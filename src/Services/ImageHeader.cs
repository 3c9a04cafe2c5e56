using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace LookAtThis.Services;

/// <summary>
/// An image's pixel dimensions and EXIF orientation, read from the file's first bytes without
/// decoding a pixel. Every common format opens with its own size header; EXIF lives in a JPEG's
/// APP1 segment. When the header yields nothing valid, the file is probed by decoding. Results
/// are cached by path and checked against the file's size and write time.
/// </summary>
public static partial class ImageHeader
{
    private const int Window = 4096;
    /// <summary>
    /// A JPEG segment length is 16-bit, so any segment's payload, at most 65533 bytes, fits in this
    /// buffer.
    /// </summary>
    private const int SegmentMax = 65536;

    // Offline, recall-on-open (0x40000) and recall-on-data-access (0x400000): a cloud file not on disk.
    private const FileAttributes Placeholder = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;

    /// <summary>
    /// A ThreadStatic field's initializer would run on one thread only, so these buffers are
    /// created on first use. Each thread gets its own, so concurrent reads never share one.
    /// </summary>
    [ThreadStatic]
    private static byte[]? _buffer;

    [ThreadStatic]
    private static byte[]? _segment;

    private const int KnownMax = 200000;

    private static readonly ConcurrentDictionary<string, (long Length, DateTime Stamp, ImageInfo Info)> Known =
        new(StringComparer.OrdinalIgnoreCase);

    public static ImageInfo Read(string path)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            if ((fileInfo.Attributes & Placeholder) != 0)
                return default; // reading a cloud placeholder would download it
            var length = fileInfo.Length;
            var stamp = fileInfo.LastWriteTimeUtc;
            // A cache hit needs the same length and write time, so a rewritten file is read
            // afresh.
            if (Known.TryGetValue(path, out var known) && known.Length == length && known.Stamp == stamp)
                return known.Info;
            var info = ReadFresh(path);
            // Invalid results are not cached, so the file is tried again on the next call.
            if (info.IsValid)
            {
                // Past 200000 entries the whole cache is dropped rather than trimmed, which bounds
                // its size.
                if (Known.Count > KnownMax)
                    Known.Clear();
                Known[path] = (length, stamp, info);
            }
            return info;
        }
        catch { return default; }
    }

    private static ImageInfo ReadFresh(string path)
    {
        ImageInfo? info;
        // A buffer size of 1 turns off FileStream's own buffering, because the JPEG walk seeks and
        // reads a few bytes at a time. Sharing read, write and delete leaves other programs free
        // to change or remove the file meanwhile.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, bufferSize: 1))
        {
            var buffer = _buffer ??= new byte[Window];
            // A single Read may return fewer bytes than asked for, so each parser checks the
            // length of head before indexing.
            var read = stream.Read(buffer, 0, buffer.Length);
            var head = buffer.AsSpan(0, read);

            // JPEG is tried last and reads from the stream, not from head, so it can walk past the
            // first 4096 bytes.
            info = Png(head) ?? Gif(head) ?? Bmp(head) ?? WebP(head)
                ?? (head is [0xFF, 0xD8, ..] ? JpegWalk(stream) : null);
        }

        // A header that gave nothing usable is left to the decoder.
        return info is { IsValid: true } found ? found : ImageProbe.Read(path);
    }

    // A JPEG's layout is SOI, then segments — 0xFF, a marker, a big-endian length covering the
    // length field itself. Orientation is in the APP1/EXIF tag 0x0112 (274); the dimensions in
    // the SOFn segment (0xC0–0xCF minus DHT/JPG/DAC). Walking only reads those segment headers,
    // not the scan after, so a whole-file buffer is never taken; a segment too large to read
    // whole simply is not scanned.
    private static ImageInfo? JpegWalk(FileStream stream)
    {
        var marker = new byte[4];
        int orientation = 1;
        long position = 2; // past the SOI
        while (position + 4 <= stream.Length)
        {
            stream.Position = position;
            if (stream.Read(marker) < 4 || marker[0] != 0xFF)
                return null;
            var code = marker[1];
            switch (code)
            {
                case 0xFF: position++; continue; // a fill byte
                case >= 0xD0 and <= 0xD7 or 0xD8 or 0x01: position += 2; continue; // no length: restart, SOI, TEM
                case 0xD9 or 0xDA: return null; // EOI, or an entropy-coded scan before a SOF
            }
            var length = marker[2] << 8 | marker[3];
            if (length < 2)
                return null;
            if (code == 0xE1 && length - 2 <= SegmentMax)
            {
                var app1 = _segment ??= new byte[SegmentMax];
                var read = stream.Read(app1, 0, length - 2);
                // An APP1 without a valid orientation keeps the value found so far.
                orientation = ExifOrientation(app1.AsSpan(0, read)) ?? orientation;
            }
            else if (code is >= 0xC0 and <= 0xCF && code is not (0xC4 or 0xC8 or 0xCC))
            {
                var sof = new byte[5]; // precision, height, width
                if (stream.Read(sof) < 5)
                    return null;
                // Only an APP1 met before the SOF counts. The SOF payload holds precision, then
                // height, then width.
                return new ImageInfo(sof[3] << 8 | sof[4], sof[1] << 8 | sof[2], orientation);
            }
            // The length includes its own two bytes, so a segment at 2 with length 16 puts the
            // next marker at 20.
            position += 2 + length;
        }
        return null;
    }

    // PNG: the 8-byte signature, then IHDR with width and height big-endian at byte 16.
    private static ImageInfo? Png(ReadOnlySpan<byte> bytes) =>
        bytes is [0x89, 0x50, 0x4E, 0x47, ..] && bytes.Length >= 24
            ? new ImageInfo(Be32(bytes, 16), Be32(bytes, 20), 1)
            : null;

    // GIF: 'GIF8?a', then the logical-screen width and height little-endian.
    private static ImageInfo? Gif(ReadOnlySpan<byte> bytes) =>
        bytes is [0x47, 0x49, 0x46, ..] && bytes.Length >= 10
            ? new ImageInfo(bytes[6] | bytes[7] << 8, bytes[8] | bytes[9] << 8, 1)
            : null;

    // WebP: 'RIFF' + size + 'WEBP', then the first chunk: VP8X carries the canvas in 24-bit
    // little-endian minus one; VP8 and VP8L carry it packed into later bits.
    private static ImageInfo? WebP(ReadOnlySpan<byte> bytes)
    {
        if (!(bytes is [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] && bytes.Length >= 30))
            return null;
        switch (Encoding.ASCII.GetString(bytes.Slice(12, 4)))
        {
            case "VP8X":
                // The canvas is stored minus one: bytes 0x7F 0x07 0x00 give 1 + 1919 = 1920.
                return new ImageInfo(1 + (bytes[24] | bytes[25] << 8 | bytes[26] << 16),
                                     1 + (bytes[27] | bytes[28] << 8 | bytes[29] << 16), 1);
            case "VP8 ":
                // Each dimension here is 14 bits, with the top two bits of its 16 masked off.
                return new ImageInfo((bytes[26] | bytes[27] << 8) & 0x3FFF,
                                     (bytes[28] | bytes[29] << 8) & 0x3FFF, 1);
            case "VP8L":
                // The 14-bit width-minus-one starts at byte 21, and the height-minus-one follows
                // at bit 14, spanning bytes 22 to 24.
                return new ImageInfo(1 + ((bytes[21] | bytes[22] << 8) & 0x3FFF),
                                     1 + ((bytes[22] >> 6 | bytes[23] << 2 | bytes[24] << 10) & 0x3FFF), 1);
            default:
                return null;
        }
    }

    // The APP1 segment's TIFF tail: Exif\0\0, a byte-order mark, 42, the IFD0 offset, then
    // 12-byte entries — tag 0x0112 (274) holds the orientation number, SHORT at its value.
    private static int? ExifOrientation(ReadOnlySpan<byte> app1)
    {
        if (!(app1 is [69, 120, 105, 102, ..] && app1.Length >= 14))
            return null;
        var tiff = app1[6..]; // the byte-order mark opens the TIFF header
        // 0x49 marks little-endian; any other mark is read as big-endian.
        var little = tiff[0] == 0x49;
        // The IFD0 offset counts from the byte-order mark. A value under 8 would point into the
        // header, and a set top bit makes it negative, so both fail this test.
        var at = U32(tiff, 4, little);
        if (at < 8 || at + 2 > tiff.Length)
            return null;
        var count = U16(tiff, at, little);
        for (int entry = 0; entry < count; entry++)
        {
            var begin = at + 2 + entry * 12;
            if (begin + 12 > tiff.Length)
                break;
            if (U16(tiff, begin, little) == 0x0112)
            {
                // A SHORT value sits in the first two bytes of the 4-byte value field.
                var value = U16(tiff, begin + 8, little);
                // Only 1 to 8 are orientations; anything else returns null, so the walk keeps its
                // current value.
                return value is >= 1 and <= 8 ? value : null;
            }
        }
        return null;
    }

    private static int U16(ReadOnlySpan<byte> b, int at, bool little) =>
        little ? b[at] | b[at + 1] << 8 : b[at] << 8 | b[at + 1];

    private static int U32(ReadOnlySpan<byte> b, int at, bool little) =>
        little ? b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24
               : b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

    private static int Be32(ReadOnlySpan<byte> b, int at) =>
        b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

    private static int Le32(ReadOnlySpan<byte> b, int at) =>
        b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24;
}
