/*
 * Reads a video's stored pixel width, height and rotation straight from the container bytes,
 * without decoding anything. TryRead picks a parser by extension. MP4-family files go to Mp4,
 * which seeks from one top-level box to the next until it reaches 'moov', loads that box whole and
 * lets Moov read the tkhd of the first track whose handler is 'vide'. Matroska and WebM go to
 * Ebml, which reads only the file's opening window and walks Segment, Tracks, TrackEntry and Video
 * elements down to the pixel sizes. The parsers return null on malformed or truncated data, and
 * TryRead turns that, or any exception, into false.
 */
using System.Collections.Concurrent;
using System.IO;

namespace LookAtThis.Services;

/// <summary>Pixel size and rotation from the file's own header — a small read, no codecs.</summary>
public static class VideoHeader
{
    public static bool TryRead(string path, out ImageInfo info)
    {
        // ToLowerInvariant makes the match case-insensitive, so .MP4 counts; any other extension
        // returns false without opening the file.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension != ".mp4" && extension != ".mov" && extension != ".m4v" && extension != ".mkv" && extension != ".webm")
        {
            info = default;
            return false;
        }

        try
        {
            // FileShare.ReadWrite lets the header be read while another process still has the file
            // open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
            // A null from either parser becomes the default ImageInfo, whose zero sizes make the
            // check below fail.
            info = extension is ".mkv" or ".webm" ? Ebml(stream) ?? default : Mp4(stream) ?? default;
            return info.StoredWidth > 0 && info.StoredHeight > 0;
        }
        catch
        {
            // Any exception, such as a missing or locked file or ReadExactly reaching end of file
            // inside 'moov', is reported as not read.
            info = default;
            return false;
        }
    }

    // Top-level boxes are walked by seeking past each one, so the 'moov' box is found wherever it sits;
    // an oversized 'moov' declines to size.
    const int EbmlWindow = 256 * 1024;
    /// <summary>
    /// Mp4 returns null for a 'moov' larger than 32 MiB rather than allocating a buffer for it.
    /// </summary>
    const int MoovMax = 32 * 1024 * 1024;

    static ImageInfo? Mp4(FileStream stream)
    {
        long at = 0;
        var head = new byte[16];
        while (at + 8 <= stream.Length)
        {
            stream.Position = at;
            if (stream.Read(head, 0, 8) < 8) return null;
            // The 32-bit big-endian size is byte-reversed before BitConverter, which reads in
            // machine order. For example, 00 00 00 20 'f' 't' 'y' 'p' is a 32-byte ftyp box, and
            // at moves to 32.
            long size = BitConverter.ToUInt32(new[] { head[3], head[2], head[1], head[0] }, 0);
            var header = 8;
            if (size == 1)
            {
                if (stream.Read(head, 8, 8) < 8) return null;
                size = (long)BitConverter.ToUInt64(new[] {
                    head[15], head[14], head[13], head[12], head[11], head[10], head[9], head[8]}, 0);
                header = 16;
            }
            else if (size == 0)
                size = stream.Length - at;
            // Size 1 means a 64-bit size follows the type; size 0 means the box runs to end of
            // file. A size below its own header would not move forward, so the walk stops.
            if (size < header) return null;

            if (head[4] == 'm' && head[5] == 'o' && head[6] == 'o' && head[7] == 'v')
            {
                if (size > MoovMax) return null;
                var moov = new byte[(int)(size - header)];
                stream.Position = at + header;
                stream.ReadExactly(moov);
                return Moov(moov);
            }
            at += size;
        }
        return null;
    }

    static ImageInfo? Moov(byte[] moov)
    {
        // Tracks are checked in file order, and the first video track with a usable tkhd wins;
        // audio and other tracks are passed over.
        foreach (var (type, start, length) in Boxes(moov, 0, moov.Length))
        {
            if (type != "trak") continue;
            // If a trak has no tkhd, the span stays empty and Tkhd returns null for it.
            var (tkhd, tkhdLength) = (0, 0);
            var video = false;
            foreach (var (child, childStart, childLength) in Boxes(moov, start, length))
                if (child == "tkhd") (tkhd, tkhdLength) = (childStart, childLength);
                else if (child == "mdia") video = IsVideo(moov, childStart, childLength);
            if (video && Tkhd(moov.AsSpan(tkhd, tkhdLength)) is { } size)
                return size;
        }
        return null;
    }

    static bool IsVideo(byte[] data, int start, int length)
    {
        foreach (var (type, childStart, childLength) in Boxes(data, start, length))
            // hdlr: version/flags(4) pre_defined(4) handler_type(4) 'vide'
            if (type == "hdlr" && childLength >= 12 && data[childStart + 8] == 'v' && data[childStart + 9] == 'i'
                && data[childStart + 10] == 'd' && data[childStart + 11] == 'e') return true;
        return false;
    }

    static ImageInfo? Tkhd(ReadOnlySpan<byte> tkhd)
    {
        if (tkhd.Length < 84) return null;   // v0 ends at byte 84
        // Version 0 puts the 36-byte matrix at payload byte 40 (after version/flags, two 4-byte
        // times, track ID, reserved, duration, 8 reserved bytes, then layer, group, volume and
        // reserved at 2 each), with width and height at 76. Version 1 widens the times and
        // duration to 8 bytes, which moves these offsets to 52 and 88.
        var matrix = tkhd[0] == 1 ? 52 : 40; // v1: times and duration are 64-bit
        var extent = tkhd[0] == 1 ? 88 : 76;
        if (tkhd.Length < extent + 8) return null;
        // Width and height are unsigned 16.16 fixed point: 1920 is stored as 0x07800000, and
        // dividing by 65536 gives 1920.
        int width = (int)Math.Round(BitConverter.ToUInt32(new[] { tkhd[extent + 3], tkhd[extent + 2], tkhd[extent + 1], tkhd[extent] }, 0) / 65536.0);
        int height = (int)Math.Round(BitConverter.ToUInt32(new[] { tkhd[extent + 7], tkhd[extent + 6], tkhd[extent + 5], tkhd[extent + 4] }, 0) / 65536.0);
        if (width <= 0 || height <= 0) return null;

        // The 16.16 matrix fixed point turns into a rotation exactly (the rest is white noise for our purposes)
        static double Fixed(ReadOnlySpan<byte> tkhd, int at) => BitConverter.ToInt32(new[] { tkhd[at + 3], tkhd[at + 2], tkhd[at + 1], tkhd[at] }, 0) / 65536.0;
        // The angle is atan2(b, a) over the matrix's first row, with a at matrix and b at
        // matrix+4, rounded to whole degrees and folded into 0 to 359. With a=0 and b=1 the angle
        // is 90; with b=-1 atan2 gives -90, and (-90 % 360 + 360) % 360 is 270.
        double angle = ((Math.Round(Math.Atan2(Fixed(tkhd, matrix + 4), Fixed(tkhd, matrix)) * 180 / Math.PI) % 360) + 360) % 360;
        // Only exact quarter turns map to orientation 6, 3 or 8; every other angle, including 0,
        // gives 1.
        var orientation = angle == 90 ? 6 : angle == 180 ? 3 : angle == 270 ? 8 : 1;
        return new ImageInfo(width, height, orientation);
    }

    /// <summary>
    /// Lists the boxes directly inside data[start..start+length] as type, payload start and payload
    /// length. It uses Mp4's size rules but is bounded by the parent, and it stops at the first box
    /// that is too small or overruns the parent, keeping the boxes before it.
    /// </summary>
    static List<(string Type, int Start, int Length)> Boxes(byte[] data, int start, int length)
    {
        var list = new List<(string, int, int)>();
        var end = start + length;
        var at = start;
        while (at + 8 <= end)
        {
            long size = BitConverter.ToUInt32(new[] { data[at + 3], data[at + 2], data[at + 1], data[at] }, 0);
            var header = 8;
            // The 64-bit size is read only when its 8 bytes fit. Otherwise size stays 1, fails the
            // header check and ends the walk.
            if (size == 1 && at + 16 <= end)
            {
                size = (long)BitConverter.ToUInt64(new[] { data[at + 15], data[at + 14], data[at + 13], data[at + 12],
                    data[at + 11], data[at + 10], data[at + 9], data[at + 8] }, 0);
                header = 16;
            }
            else if (size == 0)
                size = end - at;
            if (size < header || at + size > end) break;
            list.Add((System.Text.Encoding.ASCII.GetString(data, at + 4, 4), at + header, (int)size - header));
            at += (int)size;
        }
        return list;
    }

    // The matroska family carries pixel sizes in the head: Segment > Tracks > track-entry → video → width/height.
    const uint SegmentId = 0x18538067, TracksId = 0x1654AE6B, TrackEntryId = 0xAE, TrackTypeId = 0x83,
        VideoId = 0xE0, PixelWidthId = 0xB0, PixelHeightId = 0xBA, ClusterId = 0x1F43B675;

    /// <summary>
    /// Only the first 256 KiB, or the whole file if smaller, is searched, so a Tracks element
    /// beyond that point is not found. Only the bytes Read actually returned are parsed.
    /// </summary>
    static ImageInfo? Ebml(FileStream stream)
    {
        stream.Position = 0;
        var head = new byte[(int)Math.Min(EbmlWindow, stream.Length)];
        var read = stream.Read(head, 0, head.Length);
        return Tracks(head.AsSpan(0, read));
    }

    /// <summary>
    /// Top-level elements are skipped by their size, but Segment is not skipped: continue leaves at
    /// just past its header, so its children are read by this same loop.
    /// </summary>
    static ImageInfo? Tracks(ReadOnlySpan<byte> data)
    {
        int at = 0;
        while (at < data.Length)
        {
            if (!Element(data, ref at, out var id, out var size)) break;
            if (id == SegmentId) continue;                       // container start: descend into children
            if (id == ClusterId) break;                          // media data: Tracks precedes it in any sane file
            if (id == TracksId)
            {
                // A Tracks of unknown size (-1) runs to the end of the window, and a known size is
                // clamped to it, so a Tracks cut off by the window is still parsed as far as it
                // goes.
                var end = size < 0 ? data.Length : (int)Math.Min(data.Length, at + size);
                var start = at; return Entries(data[start..end]);
            }
            // Any other element of unknown size cannot be skipped, so the search ends.
            if (size < 0) break;
            at += (int)Math.Min(size, data.Length - at);
        }
        return null;
    }

    /// <summary>
    /// Returns the first TrackEntry that Entry accepts; other children of Tracks are skipped, and a
    /// child of unknown size makes the result null.
    /// </summary>
    static ImageInfo? Entries(ReadOnlySpan<byte> tracks)
    {
        for (int at = 0; at < tracks.Length;)
        {
            if (!Element(tracks, ref at, out var id, out var size) || size < 0) return null;
            var end = (int)Math.Min(tracks.Length, at + size);
            if (id == TrackEntryId) { var start = at; if (Entry(tracks[start..end]) is { } found) return found; }
            at = end;
        }
        return null;
    }

    static ImageInfo? Entry(ReadOnlySpan<byte> entry)
    {
        // type 1 = video
        long type = 0; ImageInfo? size = null;
        // TrackType and Video may come in either order, so both are collected over the whole entry
        // before deciding. If several Video elements appear, the last one counts.
        for (int at = 0; at < entry.Length;)
        {
            if (!Element(entry, ref at, out var id, out var length) || length < 0) return null;
            var end = (int)Math.Min(entry.Length, at + length);
            if (id == TrackTypeId) { var start = at; type = Unsigned(entry[start..end]); }
            else if (id == VideoId) { var start = at; size = Video(entry[start..end]); }
            at = end;
        }
        return type == 1 ? size : null;
    }

    static ImageInfo? Video(ReadOnlySpan<byte> video)
    {
        long width = 0, height = 0;
        for (int at = 0; at < video.Length;)
        {
            // Every child payload is read as an unsigned integer, but only the PixelWidth and
            // PixelHeight IDs are kept; a malformed child stops the scan and keeps what was read
            // so far.
            if (!Element(video, ref at, out var id, out var length) || length < 0) break;
            var end = (int)Math.Min(video.Length, at + length);
            { var start = at; var value = Unsigned(video[start..end]);
                if (id == PixelWidthId) width = value; else if (id == PixelHeightId) height = value; }
            at = end;
        }
        // Zero sizes and sizes above 65535 are rejected. Orientation is always 1 here.
        return width > 0 && height > 0 && width <= ushort.MaxValue && height <= ushort.MaxValue
            ? new ImageInfo((int)width, (int)height, 1) : null;
    }

    /// <summary>EBML variable-length: the first octet names the width, and all-ones means unknown size.</summary>
    static bool Element(ReadOnlySpan<byte> data, ref int at, out uint id, out long size)
    {
        // IDs keep their length-marker bits, as the constants above do: 0xAE is one byte wide and
        // 0x1654AE6B is four. A first byte below 0x10 is refused.
        id = 0; size = 0;
        if (at >= data.Length) return false;
        byte first = data[at];
        int widthOfId = first >= 0x80 ? 1 : first >= 0x40 ? 2 : first >= 0x20 ? 3 : first >= 0x10 ? 4 : 0;
        if (widthOfId == 0 || at + widthOfId > data.Length) return false;
        for (int n = 0; n < widthOfId; n++) id = (id << 8) | data[at + n];
        at += widthOfId;

        if (at >= data.Length) return false;
        byte sized = data[at];
        int widthOfSize = 1;
        while (widthOfSize <= 8 && (sized & (0x80 >> (widthOfSize - 1))) == 0) widthOfSize++;
        if (widthOfSize > 8 || at + widthOfSize > data.Length) return false;
        // The size field's length is its count of leading zero bits plus one. For example, 0x81 is
        // one byte with value 1, and 0x40 0x05 is two bytes with value 5 once the marker bit is
        // masked off.
        long value = sized & (0xFF >> widthOfSize);
        // An unknown size has all value bits set, as in 0xFF alone or 0x01 followed by seven 0xFF
        // bytes; it comes back as -1 so callers can tell it from a real length.
        bool unknown = value == (0xFF >> widthOfSize);
        for (int n = 1; n < widthOfSize; n++) { value = (value << 8) | data[at + n]; unknown &= data[at + n] == 0xFF; }
        at += widthOfSize;
        size = unknown ? -1 : value;
        return true;
    }

    /// <summary>
    /// Reads a big-endian unsigned integer of up to 8 bytes: 07 80 gives 1920. An empty span gives
    /// 0, and any bytes past the eighth are ignored.
    /// </summary>
    static long Unsigned(ReadOnlySpan<byte> value)
    {
        long result = 0;
        foreach (var next in value[..Math.Min(8, value.Length)]) result = (result << 8) | next;
        return result;
    }
}
