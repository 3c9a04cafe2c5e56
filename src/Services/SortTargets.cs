using System.IO;
using System.Text.Json;

namespace LookAtThis.Services;

/// <summary>
/// A folder that sorted files can be moved into.
/// </summary>
/// <param name="FullPath">The folder's absolute path, where the files go.</param>
/// <param name="Name">The folder's own name: the label of the hole a moved file leaves, and the
/// part of the picker row drawn brighter.</param>
/// <param name="Display">The entry as written in sort.json, so the picker shows what the user typed.</param>
/// <param name="Exists">A missing folder stays listed, faint, so a mistyped entry is seen rather
/// than silently dropped.</param>
public sealed record SortTarget(string FullPath, string Name, string Display, bool Exists);

/// <summary>
/// What sort.json gave. <see cref="ErrorLine"/> is 1-based, so the notice names the line an
/// editor shows; it is 0 when the JSON is well formed but not a list of paths.
/// </summary>
public sealed record SortSetup(SortSetupStatus Status, int ErrorLine, IReadOnlyList<SortTarget> Targets)
{
    /// <summary>With no existing target, no file could go anywhere.</summary>
    public bool CanSort => Status == SortSetupStatus.Ready && Targets.Any(t => t.Exists);
}

/// <summary>
/// Reads the sort targets from the sort.json kept in the folder being sorted: a JSON array of
/// folder paths, absolute or relative to that folder. Keeping the list beside the pictures lets
/// each folder have its own targets.
///
/// Does not depend on WPF.
/// </summary>
public static class SortTargets
{
    private const string FileName = "sort.json";

    public static SortSetup Load(string folder)
    {
        string text;
        try
        {
            text = File.ReadAllText(Path.Combine(folder, FileName));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // No file, or one that cannot be read (locked, forbidden): either way there is nothing
            // to sort by. F4 reads it on the UI thread, where an exception would end the program.
            return new SortSetup(SortSetupStatus.Missing, 0, []);
        }

        JsonElement root;
        try
        {
            root = JsonSerializer.Deserialize<JsonElement>(text);
        }
        catch (JsonException e)
        {
            // LineNumber counts from 0: a fault on the third line reads 2 and is reported as 3.
            return new SortSetup(SortSetupStatus.Invalid, (int)(e.LineNumber ?? 0) + 1, []);
        }

        if (root.ValueKind != JsonValueKind.Array
            || root.EnumerateArray().Any(entry => entry.ValueKind != JsonValueKind.String))
            return new SortSetup(SortSetupStatus.Invalid, 0, []);

        return new SortSetup(SortSetupStatus.Ready, 0,
            [.. root.EnumerateArray().Select(entry => Target(folder, entry.GetString()!))]);
    }

    private static SortTarget Target(string folder, string entry)
    {
        // An absolute entry is kept as it is; a relative one is taken from the sorted folder:
        // "../Cats" beside C:\Photos\New gives C:\Photos\Cats.
        var full = Path.GetFullPath(entry, folder);
        // The name comes from the full path, so "Cats\" is still named "Cats"; for "." it is the
        // sorted folder's own name, which is not in the entry at all.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(full));
        return new SortTarget(full, name, entry, Directory.Exists(full));
    }
}
