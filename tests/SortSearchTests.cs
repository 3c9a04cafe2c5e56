using LookAtThis.Services;
using Xunit;

namespace LookAtThis.Tests;

public sealed class SortSearchTests
{
    private static SortTarget Target(string display) =>
        new("/sorted/" + display, display[(display.LastIndexOf('/') + 1)..], display, true);

    private static IEnumerable<string> Displays(IEnumerable<SortTarget> targets) => targets.Select(t => t.Display);

    [Fact]
    public void Blank_query_lists_recent_first_then_file_order()
    {
        SortTarget[] targets = [Target("Cats"), Target("Dogs"), Target("Birds"), Target("Fish")];

        var ranked = SortSearch.Rank(targets, "  ", ["/SORTED/fish", "/sorted/Dogs"]);

        Assert.Equal(["Fish", "Dogs", "Cats", "Birds"], Displays(ranked));
    }

    [Fact]
    public void Query_keeps_matches_by_runs_then_name_then_recency()
    {
        SortTarget[] targets =
            [Target("Cold/Art"), Target("Cat/Photos"), Target("Misc/Dogs"), Target("Cats"), Target("Wildcats")];

        // Case and the query's spaces do not count.
        var ranked = SortSearch.Rank(targets, "c AT", ["/sorted/Wildcats"]);

        // One run all in the name (the recent one first), one run outside the name, three runs.
        Assert.Equal(["Wildcats", "Cats", "Cat/Photos", "Cold/Art"], Displays(ranked));
    }

    [Fact]
    public void Match_takes_the_fewest_runs_leaning_toward_the_name()
    {
        // "t" at 3 and "s" at 5 would be two runs; "ts" in "Cats" is one.
        Assert.Equal([(9, 2)], SortSearch.Match("Photos/Cats", "ts"));
        Assert.Equal([(0, 1), (7, 2)], SortSearch.Match("Photos/Cats", "pca"));
        Assert.Equal([(5, 3)], SortSearch.Match("Cats/Cats", "CAT"));
        Assert.Null(SortSearch.Match("Photos/Cats", "tp"));
    }
}
