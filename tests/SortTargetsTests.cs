/*
 * Checks SortTargets.Load, which reads sort.json from a folder into a SortSetup. A SortSetup holds
 * a status, the resolved targets, a line number for syntax errors and whether sorting is possible.
 * Relative entries resolve against that folder. A missing file, broken JSON or JSON of the wrong
 * shape each give no targets, and Ready with no existing target still cannot sort.
 */
using LookAtThis.Services;
using Xunit;

namespace LookAtThis.Tests;

public sealed class SortTargetsTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// The file must be named sort.json and sit in the folder given to Load.
    /// </summary>
    private SortSetup LoadWith(string json)
    {
        File.WriteAllText(Path.Combine(_temp.Root, "sort.json"), json);
        return SortTargets.Load(_temp.Root);
    }

    [Fact]
    public void Ready_resolves_relative_and_absolute_entries()
    {
        var cats = _temp.Folder("Pets/Cats");
        var elsewhere = _temp.Folder("Elsewhere");
        // The absolute path is serialized so that Windows backslashes are escaped and the JSON
        // stays valid.
        var json = $"[\"Pets/Cats\", \"Dogs\", {System.Text.Json.JsonSerializer.Serialize(elsewhere)}]";

        var setup = LoadWith(json);

        Assert.Equal(SortSetupStatus.Ready, setup.Status);
        Assert.True(setup.CanSort);
        // Each target keeps its full path, its last folder name and the entry as written; the last
        // value is false for Dogs, which was never created.
        Assert.Equal(
            [
                new SortTarget(cats, "Cats", "Pets/Cats", true),
                new SortTarget(Path.Combine(_temp.Root, "Dogs"), "Dogs", "Dogs", false),
                new SortTarget(elsewhere, "Elsewhere", elsewhere, true),
            ],
            setup.Targets);
    }

    [Fact]
    public void No_file_is_missing()
    {
        // No sort.json has been written, so the status is Missing rather than Invalid.
        var setup = SortTargets.Load(_temp.Root);

        Assert.Equal(SortSetupStatus.Missing, setup.Status);
        Assert.Empty(setup.Targets);
        Assert.False(setup.CanSort);
    }

    [Fact]
    public void Syntax_error_names_its_line_from_one()
    {
        // The comma between "Dogs" and "Birds" is missing on the third line, and error lines count
        // from 1.
        var setup = LoadWith("[\n  \"Cats\",\n  \"Dogs\" \"Birds\"\n]");

        Assert.Equal((SortSetupStatus.Invalid, 3), (setup.Status, setup.ErrorLine));
        Assert.Empty(setup.Targets);
    }

    [Theory]
    [InlineData("{\"targets\": [\"Cats\"]}")]
    [InlineData("[\"Cats\", 3]")]
    public void Well_formed_json_of_another_shape_is_invalid_without_a_line(string json)
    {
        // Cats exists, so the failure can only come from the shape of the JSON.
        _temp.Folder("Cats");

        var setup = LoadWith(json);

        // ErrorLine 0 means there is no line to point at, because the syntax itself is fine.
        Assert.Equal((SortSetupStatus.Invalid, 0), (setup.Status, setup.ErrorLine));
        Assert.Empty(setup.Targets);
        Assert.False(setup.CanSort);
    }

    [Fact]
    public void Ready_cannot_sort_when_no_target_exists()
    {
        // The list parses, but Dogs does not exist, so there is nowhere to move files.
        var setup = LoadWith("[\"Dogs\"]");

        Assert.Equal(SortSetupStatus.Ready, setup.Status);
        Assert.False(setup.CanSort);
    }
}
