using LookAtThis.Services;
using Xunit;

namespace LookAtThis.Tests;

public sealed class ImageFormatsTests
{
    [Theory]
    [InlineData("photo.jpg", true, true, false)]
    [InlineData("PHOTO.JPEG", true, true, false)]   // extensions compare without case
    [InlineData("icon.ico", false, true, false)]    // opens when asked for, never listed by a scan
    [InlineData("clip.Mp4", true, true, true)]      // videos are scanned and opened too
    [InlineData("notes.txt", false, false, false)]
    [InlineData("README", false, false, false)]
    public void Extensions_decide_what_is_scanned_openable_and_video(string path, bool scanned, bool openable, bool video)
    {
        Assert.Equal(scanned, ImageFormats.IsScanned(path));
        Assert.Equal(openable, ImageFormats.IsOpenable(path));
        Assert.Equal(video, ImageFormats.IsVideo(path));
    }

    [Fact]
    public void IsVideo_of_no_path_is_false() => Assert.False(ImageFormats.IsVideo(null));
}
