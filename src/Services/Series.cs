using System.IO;

namespace LookAtThis.Services;

/// <summary>
/// What the viewer shows: the files in the order they are stepped through, the one shown first,
/// and the folder they belong to.
/// </summary>
public sealed record Series(IReadOnlyList<string> Files, int Start, string Folder);

/// <summary>
/// Turns the paths a launch receives into a series, so that opening one picture from Explorer
/// lets the user step through the rest of its folder.
/// </summary>
public static class SeriesBuilder
{
    private static Series Empty => new([], 0, "");

    /// <summary>
    /// One folder gives its pictures; one file gives its folder's pictures, starting at that file;
    /// several files give just those that can be opened. For example, "C:\Photos\b.jpg" alone
    /// gives a.jpg, b.jpg, c.jpg with Start 1, while "b.jpg" and "a.jpg" selected together give
    /// a.jpg, b.jpg with Start 0. Paths that name nothing usable give an empty series.
    /// </summary>
    public static Series Build(IReadOnlyList<string> paths)
    {
        if (paths.Count > 1)
        {
            List<string> chosen = [.. paths.Where(IsUsable).Select(Path.GetFullPath).Order(NaturalSort.Instance)];
            return chosen.Count == 0 ? Empty : new Series(chosen, 0, Path.GetDirectoryName(chosen[0])!);
        }

        if (paths.Count == 0)
            return Empty;

        if (Directory.Exists(paths[0]))
        {
            string folder = Path.GetFullPath(paths[0]);
            return new Series(Images(folder), 0, folder);
        }

        if (!IsUsable(paths[0]))
            return Empty;

        string file = Path.GetFullPath(paths[0]);
        string home = Path.GetDirectoryName(file)!;
        var images = Images(home);
        for (int i = 0; i < images.Count; i++)
            if (string.Equals(images[i], file, StringComparison.OrdinalIgnoreCase))
                return new Series(images, i, home);

        // A file the folder listing leaves out, such as an .ico, is shown on its own.
        return new Series([file], 0, home);
    }

    /// <summary>
    /// The pictures and videos directly inside a folder (never its sub-folders), hidden and system
    /// files left out, in natural order of name. An unreadable folder reads as empty rather than
    /// failing.
    /// </summary>
    public static IReadOnlyList<string> Images(string folder)
    {
        try
        {
            // Materialise inside the try so enumeration errors, which surface lazily, are caught
            // here.
            return [.. new DirectoryInfo(folder).EnumerateFiles()
                .Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0
                    && ImageFormats.IsScanned(f.Name))
                .OrderBy(f => f.Name, NaturalSort.Instance)
                .Select(f => f.FullName)];
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or DirectoryNotFoundException or IOException)
        {
            return [];
        }
    }

    private static bool IsUsable(string path) => File.Exists(path) && ImageFormats.IsOpenable(path);
}
