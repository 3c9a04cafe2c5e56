using System.IO;
using LookAtThis.Services;
using Xunit;
using static LookAtThis.Tests.Bytes;

namespace LookAtThis.Tests;

public sealed class ImageHeaderTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>The first bytes of a file of <paramref name="format"/>, as much as its size header needs.</summary>
    private static byte[] Header(string format, int width, int height) => format switch
    {
        // Signature, then the IHDR chunk: length, type, width and height big-endian, depth..., CRC.
        "png" => Cat([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], Be32(13), Ascii("IHDR"),
                     Be32(width), Be32(height), [8, 6, 0, 0, 0], Zeros(4)),
        // Signature, then the logical screen little-endian.
        "gif" => Cat(Ascii("GIF89a"), Le16(width), Le16(height), Zeros(3)),
        // File header, then BITMAPINFOHEADER; a negative height marks a top-down bitmap.
        "bmp" => Cat(Ascii("BM"), Le32(54), Zeros(4), Le32(54), Le32(40), Le32(width), Le32(-height),
                     Le16(1), Le16(24), Zeros(24)),
        // RIFF container, then the VP8X chunk: flags, reserved, canvas size minus one in 24 bits.
        "webp" => Cat(Ascii("RIFF"), Le32(22), Ascii("WEBPVP8X"), Le32(10), Zeros(4),
                      Le24(width - 1), Le24(height - 1)),
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    [Theory]
    [InlineData("png", 640, 480)]
    [InlineData("gif", 320, 200)]
    [InlineData("bmp", 800, 600)]
    [InlineData("webp", 1920, 1080)]
    public void Read_takes_the_size_from_the_formats_own_header(string format, int width, int height)
    {
        var info = ImageHeader.Read(_dir.File("picture." + format, Header(format, width, height)));

        Assert.Equal(new ImageInfo(width, height, 1), info);
    }

    [Fact]
    public void Read_takes_a_JPEG_orientation_from_EXIF_and_6_swaps_the_display_size()
    {
        // SOI, a JFIF APP0 to walk past, an APP1 holding a big-endian TIFF whose one IFD0 entry is
        // tag 0x0112 SHORT = 6, then SOF0 (precision, height 480, width 640, components), SOS, EOI.
        var tiff = Cat(Ascii("MM"), Be16(42), Be32(8), Be16(1), Be16(0x0112), Be16(3), Be32(1), Be16(6), Zeros(2), Zeros(4));
        var exif = Cat(Ascii("Exif"), Zeros(2), tiff);
        var jpeg = Cat([0xFF, 0xD8],
                       [0xFF, 0xE0], Be16(16), Ascii("JFIF"), [0, 1, 1, 0, 0, 1, 0, 1, 0, 0],
                       [0xFF, 0xE1], Be16(2 + exif.Length), exif,
                       [0xFF, 0xC0], Be16(17), [8], Be16(480), Be16(640), [3], Zeros(9),
                       [0xFF, 0xDA], Be16(8), Zeros(6), [0xFF, 0xD9]);

        var info = ImageHeader.Read(_dir.File("camera.jpg", jpeg));

        Assert.Equal(new ImageInfo(640, 480, 6), info);
        Assert.Equal((480, 640), (info.DisplayWidth, info.DisplayHeight));
    }

    [Fact]
    public void Read_keeps_its_answer_while_length_and_write_time_hold_and_rereads_a_rewritten_file()
    {
        var path = _dir.File("changing.png", Header("png", 10, 20));
        var stamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, stamp);
        Assert.Equal(new ImageInfo(10, 20, 1), ImageHeader.Read(path));

        // Rewritten with another size but the same length: while the write time also matches, the
        // cached answer stands; a new write time makes it read the file afresh.
        File.WriteAllBytes(path, Header("png", 30, 40));
        File.SetLastWriteTimeUtc(path, stamp);
        Assert.Equal(new ImageInfo(10, 20, 1), ImageHeader.Read(path));
        File.SetLastWriteTimeUtc(path, stamp.AddMinutes(1));
        Assert.Equal(new ImageInfo(30, 40, 1), ImageHeader.Read(path));
    }

    [Fact]
    public void Read_gives_an_invalid_info_for_a_missing_file_or_one_no_header_or_decoder_can_size()
    {
        // The second file falls to the decoder, which fails on it (and here, without WPF, cannot
        // even load): both failures are caught.
        Assert.False(ImageHeader.Read(Path.Combine(_dir.Root, "gone.png")).IsValid);
        Assert.False(ImageHeader.Read(_dir.File("notes.jpg", Ascii("not a picture at all"))).IsValid);
    }
}
