using LookAtThis.Services;
using Xunit;

namespace LookAtThis.Tests;

public sealed class JustifiedLayoutTests
{
    [Fact]
    public void Full_rows_fill_the_width_exactly_and_the_last_row_keeps_the_target_height()
    {
        // Width 1000, target 200, gap 10. Rows close once they overflow at 200:
        // 1.5+1.5+2 fits at (1000-20)/5 = 196 (without the 2 it would be 330): all three stay;
        // 4+4 fits at 123.75, 4 alone at 250, nearer 200: the second 4 opens the next row;
        // 4 + NaN (counted as 1.5) fits at 990/5.5 = 180; the last tile, 1, stays at 200, unstretched.
        double[] aspects = [1.5, 1.5, 2, 4, 4, double.NaN, 1];

        var tiles = JustifiedLayout.Arrange(aspects, 1000, 200, 10, out var total);

        Assert.Equal([0, 1, 2, 3, 4, 5, 6], tiles.Select(t => t.Index));
        Assert.Equal([0, 0, 0, 1, 2, 2, 3], tiles.Select(t => t.Row));
        Assert.Equal([196, 196, 196, 250, 180, 180, 200], tiles.Select(t => Math.Round(t.Height, 9)));
        foreach (var row in tiles.GroupBy(t => t.Row).SkipLast(1).Select(g => g.ToList()))
        {
            Assert.Equal(0, row[0].X);
            for (int i = 1; i < row.Count; i++)
                Assert.Equal(row[i - 1].X + row[i - 1].Width + 10, row[i].X, 9);
            Assert.Equal(1000, row[^1].X + row[^1].Width, 9);
        }
        Assert.Equal((0, 200), (tiles[^1].X, tiles[^1].Width));
        Assert.Equal(196 + 250 + 180 + 200 + 3 * 10, total, 9);
        Assert.Equal(total - 200, tiles[^1].Y, 9);
    }

    [Fact]
    public void No_aspects_give_no_tiles_and_no_height()
    {
        Assert.Empty(JustifiedLayout.Arrange([], 1000, 200, 10, out var total));
        Assert.Equal(0, total);
    }
}
