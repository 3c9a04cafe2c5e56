/*
 * Checks FileMover.Move, which moves a file into a folder and returns its new path. When the name
 * is already taken, it numbers the moved file and leaves the existing one alone. An optional third
 * argument gives the name to use, which lets a sort be undone. When a move fails, the exception
 * reaches the caller instead of being swallowed.
 */
using System.IO;
using LookAtThis.Services;
using Xunit;

namespace LookAtThis.Tests;

public sealed class FileMoverTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    private string Folder(string name) => _temp.Folder(name);

    private static string Write(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void A_taken_name_gets_a_number_and_the_file_moves_back_under_its_own_name()
    {
        var home = Folder("home");
        var cats = Folder("cats");
        var beach = Write(home, "beach.jpg", "mine");
        // A file with the same name already in the target is what forces the numbered name.
        Write(cats, "beach.jpg", "theirs");

        var moved = FileMover.Move(beach, cats);

        // The number goes before the extension, so beach.jpg becomes "beach (2).jpg".
        Assert.Equal(Path.Combine(cats, "beach (2).jpg"), moved);
        Assert.Equal("mine", File.ReadAllText(moved));
        // The file that was there first is neither overwritten nor renamed.
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(cats, "beach.jpg")));
        Assert.False(File.Exists(beach));

        // The sort's undo: back where it came from, under the name it had.
        Assert.Equal(beach, FileMover.Move(moved, home, "beach.jpg"));
        Assert.Equal("mine", File.ReadAllText(beach));
        Assert.False(File.Exists(moved));
    }

    [Fact]
    public void A_file_that_cannot_move_throws_to_the_caller()
    {
        var cats = Folder("cats");

        // The source does not exist. ThrowsAny also accepts subclasses such as
        // FileNotFoundException.
        Assert.ThrowsAny<IOException>(() => FileMover.Move(Path.Combine(_temp.Root, "gone.jpg"), cats));
        // The source exists but the destination folder does not, so this is the other way a move
        // can fail.
        Assert.ThrowsAny<IOException>(() => FileMover.Move(Write(_temp.Root, "a.jpg", ""), Path.Combine(_temp.Root, "missing")));
    }
}
