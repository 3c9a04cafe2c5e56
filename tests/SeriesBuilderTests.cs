/*
 * Checks SeriesBuilder, which turns the paths given at launch into a Series. A Series holds the
 * files to show in natural order, the index of the first one to show, and the folder they come
 * from. It also checks Images, which lists the pictures directly inside a folder. A single file or
 * folder expands to that folder's pictures. Several files give only those files, and whatever
 * cannot be opened is dropped.
 */
using System.IO;
using LookAtThis.Services;
using Xunit;

namespace LookAtThis.Tests;

public sealed class SeriesBuilderTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    private string Touch(string name) => _temp.File(name, []);

    /// <summary>
    /// Relative names keep the expected values the same whatever the temporary root is.
    /// </summary>
    private string[] Names(Series series) => [.. series.Files.Select(f => Path.GetRelativePath(_temp.Root, f))];

    [Fact]
    public void One_file_gives_its_folders_pictures_starting_at_it_and_an_icon_stands_alone()
    {
        Touch("a.jpg");
        var b = Touch("b.png");
        Touch("c.mp4");
        var icon = Touch("d.ico");

        // b.png expands to its folder. a.jpg sorts before it, so Start is 1 and the viewer opens
        // on b.png, not on the first file.
        var series = SeriesBuilder.Build([b]);
        Assert.Equal(["a.jpg", "b.png", "c.mp4"], Names(series));
        Assert.Equal(1, series.Start);
        Assert.Equal(_temp.Root, series.Folder);

        // d.ico is not in the folder listing above, so opening it alone gives a series of just
        // that file.
        var alone = SeriesBuilder.Build([icon]);
        Assert.Equal([icon], alone.Files);
        Assert.Equal(0, alone.Start);
    }

    [Fact]
    public void One_folder_gives_its_pictures_from_the_first()
    {
        Touch("b.jpg");
        Touch("a.gif");

        // Given a folder, the series starts at index 0 and is sorted by name, not by creation
        // order (b.jpg was created first).
        var series = SeriesBuilder.Build([_temp.Root]);

        Assert.Equal(["a.gif", "b.jpg"], Names(series));
        Assert.Equal(0, series.Start);
        Assert.Equal(_temp.Root, series.Folder);
    }

    [Fact]
    public void Several_files_give_just_the_openable_ones_in_natural_order()
    {
        var img10 = Touch("img10.jpg");
        var img2 = Touch("img2.jpg");
        var icon = Touch("icon.ico");
        var notes = Touch("notes.txt");
        Touch("img3.jpg");

        // notes.txt cannot be opened, gone.jpg does not exist, and img3.jpg was not passed in, so
        // all three are left out. icon.ico stays because it was chosen on purpose.
        var series = SeriesBuilder.Build([img10, notes, img2, icon, Path.Combine(_temp.Root, "gone.jpg")]);

        // Natural order puts img2 before img10, and "icon" sorts before "img" by its third letter.
        Assert.Equal(["icon.ico", "img2.jpg", "img10.jpg"], Names(series));
        Assert.Equal(0, series.Start);
        Assert.Equal(_temp.Root, series.Folder);
    }

    [Fact]
    public void Nothing_usable_gives_an_empty_series()
    {
        var notes = Touch("notes.txt");
        // The cases are no paths, only a text file, only a missing file, and the same text file
        // twice.
        string[][] cases = [[], [notes], [Path.Combine(_temp.Root, "gone.jpg")], [notes, notes]];

        foreach (var paths in cases)
        {
            var series = SeriesBuilder.Build(paths);
            Assert.Empty(series.Files);
            // An empty series has Start 0 and an empty Folder rather than null.
            Assert.Equal((0, ""), (series.Start, series.Folder));
        }
    }

    [Fact]
    public void Images_leaves_out_hidden_files_other_formats_and_sub_folders_and_sorts_naturally()
    {
        Touch("img10.jpg");
        Touch("IMG2.jpg");
        Touch("img1.png");
        Touch("icon.ico");
        Touch("notes.txt");
        // A leading dot hides a file on Linux; the attribute hides it on Windows.
        File.SetAttributes(Touch(".hidden.jpg"), FileAttributes.Hidden);
        // A folder named like a picture must be skipped, and the picture inside it must not be
        // picked up.
        Directory.CreateDirectory(Path.Combine(_temp.Root, "inner.jpg"));
        File.WriteAllBytes(Path.Combine(_temp.Root, "inner.jpg", "deep.jpg"), []);

        var images = SeriesBuilder.Images(_temp.Root);

        // Case is ignored in the natural order, so img1, IMG2 and img10 come out in numeric order.
        // The icon file is not part of a folder's pictures.
        Assert.Equal([Path.Combine(_temp.Root, "img1.png"), Path.Combine(_temp.Root, "IMG2.jpg"), Path.Combine(_temp.Root, "img10.jpg")], images);
        Assert.Empty(SeriesBuilder.Images(Path.Combine(_temp.Root, "gone")));
    }
}
