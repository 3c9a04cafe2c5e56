namespace LookAtThis.Services;

/// <summary>
/// The state of one sort of a folder. It outlives the grid: when the sort closes onto the viewer
/// it is parked with <see cref="Peeking"/> and <see cref="Files"/>, so F4 resumes it and moves
/// still finishing in the background land in it.
///
/// Does not depend on WPF.
/// </summary>
public sealed class SortSession(string folder, SortSetup setup)
{
    public string Folder { get; } = folder;

    /// <summary>The grid's files while the session is parked: the indexes in <see cref="Gone"/>
    /// point into this list.</summary>
    public IReadOnlyList<string> Files { get; set; } = [];

    public SortSetup Setup { get; set; } = setup;

    /// <summary>Full paths of the targets used, the last used first.</summary>
    public List<string> Recent { get; } = [];

    public HashSet<int> Selected { get; } = [];

    /// <summary>Where a Shift range starts; -1 for none. A new anchor starts a new range, so it
    /// drops <see cref="Base"/>.</summary>
    public int Anchor
    {
        get;
        set
        {
            field = value;
            Base = null;
        }
    } = -1;

    /// <summary>The selection as it stood before the first Shift step from the anchor, so each
    /// further step rebuilds the range against it instead of piling ranges up.</summary>
    public HashSet<int>? Base { get; set; }

    /// <summary>Tiles whose files were moved away, each with the name of the folder it went to:
    /// 4 → "Cats" leaves a hole labelled "→ Cats" at index 4.</summary>
    public Dictionary<int, string> Gone { get; } = [];

    /// <summary>Tiles set aside, by index into the grid.</summary>
    public HashSet<int> Aside { get; } = [];

    /// <summary>The same files by path, so they stay out of the grid across re-reads, which change
    /// the indexes.</summary>
    public HashSet<string> AsidePaths { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Files moved away or being moved, so a re-read that started before the move does
    /// not bring them back.</summary>
    public HashSet<string> Departed { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Stack<SortStep> Undo { get; } = new();

    /// <summary>True while the sort is parked behind the viewer.</summary>
    public bool Peeking { get; set; }
}
