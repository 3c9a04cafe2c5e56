using System.IO;

namespace LookAtThis.Services;

/// <summary>Folder listing, parent and ancestor lookup, and per-folder counts, read straight from
/// the file system.</summary>
public static class FolderBrowser
{
    /// <summary>Direct sub-folders of one folder, hidden and system folders skipped, natural order. An
    /// empty path means the drive row; an unreadable folder reads as empty rather than failing.</summary>
    public static IReadOnlyList<FolderEntry> Children(string path)
    {
        if (string.IsNullOrEmpty(path))
            return Drives();

        try
        {
            // Materialise inside the try so enumeration errors, which surface lazily, are caught
            // here rather than by the caller.
            return [.. new DirectoryInfo(path).EnumerateDirectories()
                .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .Select(d => new FolderEntry(d.FullName, d.Name))
                .OrderBy(e => e.Name, NaturalSort.Instance)];
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or DirectoryNotFoundException or IOException)
        {
            return [];
        }
    }

    private static IReadOnlyList<FolderEntry> Drives()
    {
        try
        {
            // Drives that are not ready, such as an empty card reader, are skipped because their
            // root cannot be read.
            return [.. DriveInfo.GetDrives().Where(d => d.IsReady)
                .Select(d => new FolderEntry(d.RootDirectory.FullName, Label(d)))];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static string Label(DriveInfo drive)
    {
        try
        {
            // Reading VolumeLabel can throw on some drives, so any failure falls back to the bare
            // drive name.
            return string.IsNullOrWhiteSpace(drive.VolumeLabel)
                ? drive.Name
                : $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})";
        }
        catch
        {
            return drive.Name;
        }
    }

    /// <summary>The folder one level up; null at a drive root or on a bad path.</summary>
    public static string? Parent(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        try
        {
            // Without trimming, a trailing separator would make GetParent return the folder itself
            // instead of the one above it.
            return Directory.GetParent(Path.TrimEndingDirectorySeparator(path))?.FullName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The open folder and every ancestor of it up to its drive, top-down. Empty when the
    /// path is empty or unreadable.</summary>
    public static IReadOnlyList<FolderEntry> Trail(string? path)
    {
        var trail = new List<FolderEntry>();
        for (string? at = path; !string.IsNullOrEmpty(at); at = Parent(at))
        {
            string name;
            try
            {
                string trimmed = Path.TrimEndingDirectorySeparator(at);
                // Trim first, since GetFileName of "C:\Photos\" gives an empty name while
                // "C:\Photos" gives "Photos".
                name = Path.GetFileName(trimmed);
                if (string.IsNullOrEmpty(name))
                    name = trimmed; // a drive root: its name is the path
            }
            catch
            {
                // A malformed path stops the walk, keeping whatever ancestors were already
                // collected.
                break;
            }

            // Insert at the front because the walk goes upward; the list ends up drive first, open
            // folder last.
            trail.Insert(0, new FolderEntry(at, name));
            // Cap the chain at 51 entries so a path whose parent lookup keeps yielding a value
            // cannot loop forever.
            if (trail.Count > 50)
                break; // a path cycle would otherwise never end
        }
        return trail;
    }

    /// <summary>One folder's own counts: its scan-format images, directly inside it (never recursed),
    /// and whether it has sub-folders. Unreadable folders read as empty.</summary>
    public static FolderTally Read(string path)
    {
        try
        {
            int images = 0;
            bool hasChildren = false;
            // Counting keeps going after the first sub-folder because every file must still be
            // checked for images.
            foreach (FileSystemInfo entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                    continue;
                if (entry is DirectoryInfo)
                    hasChildren = true;
                else if (ImageFormats.IsScanned(entry.FullName))
                    images++;
            }
            return new FolderTally(images, hasChildren);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or DirectoryNotFoundException or IOException)
        {
            return new FolderTally(0, false);
        }
    }
}

/// <summary>One folder's own counts for the folders panel.</summary>
public readonly record struct FolderTally(int Images, bool HasChildren);

/// <summary>One folder as the folders panel lists it: where it is, and the name it shows under.</summary>
public sealed record FolderEntry(string FullPath, string Name);
