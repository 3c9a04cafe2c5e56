/*
 * Checks FolderBrowser, which gives a folder's children for a tree. It also gives the trail of
 * folders from the root down to the open folder and the parent of a path. For each folder it gives
 * a tally of pictures directly inside and whether visible subfolders exist. Each test builds its
 * own tree inside a TempFolder. Missing or empty paths give empty or null results rather than
 * exceptions.
 */
using System.IO;
using LookAtThis.Services;
using Xunit;

namespace LookAtThis.Tests;

public sealed class FolderBrowserTests : IDisposable
{
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>Hidden: off Windows the leading dot of its name already makes it so.</summary>
    private static string Hide(string path)
    {
        if (OperatingSystem.IsWindows())
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        return path;
    }

    [Fact]
    public void Children_are_the_direct_subfolders_in_natural_order_without_hidden_ones()
    {
        // These names sort differently by natural order than by plain ordinal order ("img10" comes
        // before "img2" ordinally). Img1 checks that the comparison ignores case, and img2/inner
        // checks that only direct children are listed.
        foreach (var name in new[] { "img10", "img2", "Img1", Path.Combine("img2", "inner") })
            _dir.Folder(name);
        Hide(_dir.Folder(".cache"));
        // A file beside the folders must not appear among the children.
        _dir.File("img3.jpg", []);

        var children = FolderBrowser.Children(_dir.Root);

        Assert.Equal(["Img1", "img2", "img10"], children.Select(c => c.Name));
        Assert.Equal(Path.Combine(_dir.Root, "img2"), children[1].FullPath);
        // A folder that does not exist gives an empty list rather than an exception.
        Assert.Empty(FolderBrowser.Children(Path.Combine(_dir.Root, "gone")));
    }

    [Fact]
    public void Trail_runs_from_the_root_to_the_open_folder_and_Parent_goes_one_level_up()
    {
        var above = _dir.Folder("a");
        var open = _dir.Folder(Path.Combine("a", "b"));
        // This is the filesystem root, for example "/" on Linux, and it is where the trail starts.
        var root = Path.GetPathRoot(open)!;

        var trail = FolderBrowser.Trail(open);

        // The root entry uses the root path itself as its display name.
        Assert.Equal(new FolderEntry(root, root), trail[0]);
        Assert.Equal(new FolderEntry(above, "a"), trail[^2]);
        Assert.Equal(new FolderEntry(open, "b"), trail[^1]);
        // Walking the trail, Parent of each entry must give the entry before it, so both agree
        // step by step.
        for (int i = 1; i < trail.Count; i++)
            Assert.Equal(trail[i - 1].FullPath, FolderBrowser.Parent(trail[i].FullPath));
        // A trailing separator is trimmed before naming and before going up.
        Assert.Equal("b", FolderBrowser.Trail(open + Path.DirectorySeparatorChar)[^1].Name);
        Assert.Equal(above, FolderBrowser.Parent(open + Path.DirectorySeparatorChar));
        // Parent of the root is null, which tells the caller it can go no higher.
        Assert.Null(FolderBrowser.Parent(root));
        Assert.Null(FolderBrowser.Parent(""));
        // An empty path gives an empty trail rather than a trail holding just the root.
        Assert.Empty(FolderBrowser.Trail(""));
    }

    [Fact]
    public void Read_counts_the_scanned_files_directly_inside_and_flags_visible_subfolders()
    {
        // a.jpg, b.PNG and clip.mp4 count, which makes 3; the upper-case extension shows that the
        // match ignores case. notes.txt is not a picture.
        foreach (var name in new[] { "a.jpg", "b.PNG", "clip.mp4", "icon.ico", "notes.txt" })
            _dir.File(name, []);
        // A hidden picture is left out of the count even though its extension qualifies.
        Hide(_dir.File(".c.jpg", []));
        var sub = _dir.Folder("sub");
        _dir.File(Path.Combine("sub", "deep.jpg"), []);
        Hide(_dir.Folder(Path.Combine("sub", ".hidden")));

        // .ico opens but is not scanned; deep.jpg is one level down; sub's only folder is hidden.
        Assert.Equal(new FolderTally(3, true), FolderBrowser.Read(_dir.Root));
        // sub holds one picture, and its only folder is hidden, so the flag is false.
        Assert.Equal(new FolderTally(1, false), FolderBrowser.Read(sub));
        // A missing folder tallies as zero files with no subfolders.
        Assert.Equal(new FolderTally(0, false), FolderBrowser.Read(Path.Combine(_dir.Root, "gone")));
    }
}
