using System.IO;
using LookAtThis.Services;
using Xunit;
using static LookAtThis.Tests.Bytes;

namespace LookAtThis.Tests;

public sealed class VideoHeaderTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    // ISO boxes: a 32-bit big-endian size counting the 8-byte header, the type, the content.
    private static byte[] Box(string type, params byte[][] content) =>
        Cat(Be32(8 + content.Sum(c => c.Length)), Ascii(type), Cat(content));

    // A version-0 tkhd payload: the 3×3 matrix (a b u / c d v / x y w) at 40, the 16.16 size at 76.
    private static byte[] Tkhd(int width, int height, int a, int b, int c, int d) =>
        Cat(Zeros(40), Be32(a), Be32(b), Zeros(4), Be32(c), Be32(d), Zeros(12), Be32(0x40000000),
            Be32(width << 16), Be32(height << 16));

    private static byte[] Trak(string handler, byte[] tkhd) =>
        Box("trak", Box("tkhd", tkhd), Box("mdia", Box("hdlr", Zeros(8), Ascii(handler), Zeros(13))));

    /// <summary>ftyp, an mdat before the moov, then a sized audio track ahead of a video track
    /// turned a quarter (a = 0, b = 1, c = -1, d = 0, as phones record portrait video).</summary>
    private static byte[] Mp4(bool withVideo) =>
        Cat(Box("ftyp", Ascii("isom"), Be32(0x200), Ascii("isommp42")),
            Box("mdat", Zeros(8)),
            Box("moov", Trak("soun", Tkhd(640, 480, 0x10000, 0, 0, 0x10000)),
                withVideo ? Trak("vide", Tkhd(1920, 1080, 0, 0x10000, -0x10000, 0)) : []));

    // EBML elements: the ID with its marker bits, a one-byte size (0x80 | length), the content.
    private static byte[] El(uint id, params byte[][] content)
    {
        var body = Cat(content);
        byte[] idBytes = id > 0xFFFFFF ? Be32((int)id) : id > 0xFFFF ? Be32((int)id)[1..] : id > 0xFF ? Be16((int)id) : [(byte)id];
        return Cat(idBytes, [(byte)(0x80 | body.Length)], body);
    }

    // A track entry: its Video element (pixel width 0xB0, height 0xBA) ahead of its TrackType (0x83).
    private static byte[] TrackEntry(int type, int width, int height) =>
        El(0xAE, El(0xE0, El(0xB0, Be16(width)), El(0xBA, Be16(height))), El(0x83, [(byte)type]));

    /// <summary>EBML header, a Segment of unknown size holding Info, then Tracks: an audio entry that
    /// carries a size anyway, then the video entry.</summary>
    private static byte[] Matroska(bool withVideo) =>
        Cat(El(0x1A45DFA3, El(0x4282, Ascii("matroska"))),
            Be32(0x18538067), [0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
            El(0x1549A966, El(0x2AD7B1, [0x0F, 0x42, 0x40])),
            El(0x1654AE6B, TrackEntry(2, 640, 360), withVideo ? TrackEntry(1, 1280, 720) : []));

    [Fact]
    public void An_MP4_turned_by_its_track_matrix_reads_as_orientation_6_with_the_display_size_swapped()
    {
        var path = _dir.File("portrait.mp4", Mp4(withVideo: true));

        Assert.True(VideoHeader.TryRead(path, out var info));
        Assert.Equal(new ImageInfo(1920, 1080, 6), info);
        Assert.Equal((1080, 1920), (info.DisplayWidth, info.DisplayHeight));
        Assert.Equal(info, VideoProbe.Read(path));
    }

    [Fact]
    public void A_Matroska_file_gives_the_pixel_size_of_its_video_track()
    {
        var path = _dir.File("clip.mkv", Matroska(withVideo: true));

        Assert.True(VideoHeader.TryRead(path, out var info));
        Assert.Equal(new ImageInfo(1280, 720, 1), info);
        Assert.Equal(info, VideoProbe.Read(path));
    }

    [Fact]
    public void An_extension_it_does_not_parse_gives_no_size_and_the_probe_an_invalid_info()
    {
        // The header is a fine MP4, but the extension alone picks the parser. The probe's fallback,
        // the Windows property system, cannot size it either (off Windows it fails and is caught).
        var path = _dir.File("clip.avi", Mp4(withVideo: true));

        Assert.False(VideoHeader.TryRead(path, out var info));
        Assert.Equal(default, info);
        Assert.False(VideoProbe.Read(path).IsValid);
    }

    [Theory]
    [InlineData("audio.mp4")]     // no track with a 'vide' handler
    [InlineData("audio.webm")]    // no track of type 1
    [InlineData("tiny-box.mov")]  // a first box of 4 bytes, under its own header: the walk stops there
    [InlineData("gone.mp4")]      // no file: the exception is caught
    public void TryRead_declines_a_file_that_gives_no_video_size(string name)
    {
        byte[]? content = name switch
        {
            "audio.mp4" => Mp4(withVideo: false),
            "audio.webm" => Matroska(withVideo: false),
            "tiny-box.mov" => Cat(Be32(4), Mp4(withVideo: true)), // read on from byte 4, it would size
            _ => null,
        };
        var path = content is null ? Path.Combine(_dir.Root, name) : _dir.File(name, content);

        Assert.False(VideoHeader.TryRead(path, out var info));
        Assert.Equal(default, info);
    }
}
