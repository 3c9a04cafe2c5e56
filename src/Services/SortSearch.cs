namespace LookAtThis.Services;

/// <summary>
/// The picker's search: a target matches when its display text holds the query's characters in
/// order, so a few letters from anywhere in the path find a folder without typing it whole.
///
/// Does not depend on WPF.
/// </summary>
public static class SortSearch
{
    private const int None = int.MaxValue / 2;

    /// <summary>
    /// With a blank query, every target: the recently used first, then the rest in file order, so
    /// the usual folder is one Enter away. With a query, only the targets that match, best first:
    /// fewest runs, then most matched characters in the name, then most recent, then file order.
    /// </summary>
    public static IReadOnlyList<SortTarget> Rank(IReadOnlyList<SortTarget> targets, string query, IReadOnlyList<string> recent)
    {
        // OrderBy is stable, so targets that tie keep their file order.
        if (string.IsNullOrWhiteSpace(query))
            return [.. targets.OrderBy(Age)];

        return [.. targets
            .Select(t => (Target: t, Runs: Match(t.Display, query)))
            .Where(m => m.Runs is not null)
            .OrderBy(m => m.Runs!.Count)
            .ThenByDescending(m => InName(m.Target, m.Runs!))
            .ThenBy(m => Age(m.Target))
            .Select(m => m.Target)];

        // 0 for the last used, and recent.Count for a target never used.
        int Age(SortTarget target)
        {
            for (int k = 0; k < recent.Count; k++)
                if (string.Equals(recent[k], target.FullPath, StringComparison.OrdinalIgnoreCase))
                    return k;
            return recent.Count;
        }
    }

    /// <summary>
    /// The runs of <paramref name="display"/> that match the query, as (start, length), or null
    /// when it does not hold the query's characters in order. Case and the query's spaces are
    /// ignored. Of all the ways to match, one with the fewest runs is taken, each run starting as
    /// late as it can, which leans toward the name at the end: "ts" in "Photos\Cats" is the one
    /// run (9, 2), not "t" at 3 and "s" at 5.
    /// </summary>
    public static IReadOnlyList<(int From, int Len)>? Match(string display, string query)
    {
        var q = string.Concat(query.Where(c => !char.IsWhiteSpace(c)));
        int n = display.Length, m = q.Length;

        // open[i, j]: fewest runs that match q[j..] within display[i..] when a match at i starts a
        // new run. glued[i, j]: the same when q[j - 1] sits at i - 1, so a match at i extends its
        // run for free. Column m, all matched, is 0; row n with anything left is None.
        var open = new int[n + 1, m + 1];
        var glued = new int[n + 1, m + 1];
        for (int j = 0; j < m; j++)
            open[n, j] = glued[n, j] = None;
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
            {
                bool same = Same(display[i], q[j]);
                open[i, j] = Math.Min(same ? 1 + glued[i + 1, j + 1] : None, open[i + 1, j]);
                glued[i, j] = same ? Math.Min(glued[i + 1, j + 1], open[i + 1, j]) : open[i + 1, j];
            }
        if (open[0, 0] >= None)
            return null;

        // Walks the table forward along the choices that reach its minimum: a run is extended
        // whenever that costs nothing, and a new run is started only where waiting would cost more.
        var runs = new List<(int From, int Len)>();
        bool joined = false;
        for (int i = 0, j = 0; j < m; i++)
        {
            bool same = Same(display[i], q[j]);
            if (joined && same && glued[i + 1, j + 1] <= open[i + 1, j])
            {
                runs[^1] = (runs[^1].From, runs[^1].Len + 1);
                j++;
            }
            else if (!joined && same && 1 + glued[i + 1, j + 1] < open[i + 1, j])
            {
                runs.Add((i, 1));
                joined = true;
                j++;
            }
            else joined = false;
        }
        return runs;
    }

    private static bool Same(char a, char b) => char.ToUpperInvariant(a) == char.ToUpperInvariant(b);

    // The name starts where the display ends minus the name's length: for "Photos\Cats" and the
    // runs (0, 1) and (7, 2) that is 2 characters in the name.
    private static int InName(SortTarget target, IReadOnlyList<(int From, int Len)> runs)
    {
        int frame = target.Display.Length - target.Name.Length;
        return runs.Sum(r => Math.Max(0, r.From + r.Len - Math.Max(r.From, frame)));
    }
}
