using System.IO;

namespace LookAtThis.Services;

/// <summary>
/// Moves files for the sort without ever overwriting one: a file that arrives where its name is
/// already taken is renamed instead, the way Explorer does.
/// </summary>
public static class FileMover
{
    /// <summary>
    /// Moves <paramref name="file"/> into <paramref name="folder"/> under <paramref name="name"/>
    /// (its own name when none is given) and returns the path it now has. When the name is taken,
    /// a number is added: "beach.jpg" becomes "beach (2).jpg", then "beach (3).jpg". IOException
    /// and UnauthorizedAccessException reach the caller, which counts the file as not moved.
    /// </summary>
    public static string Move(string file, string folder, string? name = null)
    {
        name ??= Path.GetFileName(file);
        string target = Path.Combine(folder, name);
        for (int n = 2; Path.Exists(target); n++)
            target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");

        File.Move(file, target);
        return target;
    }
}
