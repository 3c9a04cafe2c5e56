namespace LookAtThis.Services;

/// <summary>
/// Tile on screen.
/// </summary>
/// <param name="Index">Position in the album.</param>
/// <param name="Row">Row index.</param>
/// <param name="X">Position, pixels of the reference resolution.</param>
/// <param name="Y">Position, pixels of the reference resolution.</param>
/// <param name="Width">Size, pixels of the reference resolution.</param>
/// <param name="Height">Size, pixels of the reference resolution.</param>
public readonly record struct GalleryTile(int Index, int Row, double X, double Y, double Width, double Height);

/// <summary>
/// Layout «justified row»: the tiles keep their natural proportions and each row
/// takes the height that makes that row fit the width.
///
/// Does not depend on WPF.
/// </summary>
public static class JustifiedLayout
{
    private const double MinAspect = 0.25;
    private const double MaxAspect = 5;

    /// <summary>
    /// A row is closed as soon as it would overflow at <paramref name="target"/>, and cut
    /// with or without its last tile, whichever gives the height closer to the target.
    /// </summary>
    public static IReadOnlyList<GalleryTile> Arrange(
        IReadOnlyList<double> aspects, double width, double target, double gap,
        out double totalHeight)
    {
        var tiles = new List<GalleryTile>(aspects.Count);
        totalHeight = 0;
        // Any empty or non-positive input gives no tiles and a total height of 0.
        if (aspects.Count == 0 || width <= 0 || target <= 0)
            return tiles;

        double y = 0;
        int row = 0;

        void Place(int from, int to, double height, bool stretch)
        {
            double x = 0;
            for (int i = from; i <= to; i++)
            {
                double w = Clamp(aspects[i]) * height;
                if (stretch && i == to)
                    w = width - x; // the last tile absorbs the rounding of the division
                tiles.Add(new GalleryTile(i, row, x, y, w, height));
                x += w + gap;
            }
        }

        int rowStart = 0;
        double rowAspect = 0;
        for (int i = 0; i < aspects.Count; i++)
        {
            rowAspect += Clamp(aspects[i]);
            int count = i - rowStart + 1;

            // At the target height the row would overflow: close it here.
            if (rowAspect * target + gap * (count - 1) < width)
                continue;

            double fit = (width - gap * (count - 1)) / rowAspect;
            int end = i;
            double height = fit;

            // If one tile less makes the height closer to the target, cut there.
            if (count > 1)
            {
                double withoutLast = rowAspect - Clamp(aspects[i]);
                // Example: width 1000, gap 0, target 200, aspects 1.5, 1.5, 2: the three fit at
                // 200 and two at 333, so all three stay.
                double closer = (width - gap * (count - 2)) / withoutLast;
                if (Math.Abs(closer - target) < Math.Abs(fit - target))
                {
                    end = i - 1;
                    height = closer;
                }
            }

            Place(rowStart, end, height, stretch: true);
            y += height + gap;
            row++;
            rowStart = end + 1;
            rowAspect = 0;
            // When the last tile was cut off it opens the next row, so rowAspect restarts with its
            // aspect.
            for (int k = rowStart; k <= i; k++)
                rowAspect += Clamp(aspects[k]);
        }

        // Last row: at most the target height, not stretched.
        if (rowStart < aspects.Count)
        {
            double remaining = 0;
            for (int i = rowStart; i < aspects.Count; i++)
                remaining += Clamp(aspects[i]);
            // The last row never grows past target; if it would need to be lower to fit, it
            // shrinks to fit.
            double height = Math.Min(
                target,
                (width - gap * (aspects.Count - 1 - rowStart)) / remaining);
            Place(rowStart, aspects.Count - 1, height, stretch: false);
            y += height + gap;
        }

        // The gap added after the last row is removed.
        totalHeight = Math.Max(0, y - gap);
        return tiles;
    }

    private static double Clamp(double aspect)
    {
        // A missing, infinite or non-positive aspect counts as 1.5; the rest are kept between 0.25
        // and 5.
        if (!double.IsFinite(aspect) || aspect <= 0)
            return 1.5;
        return Math.Clamp(aspect, MinAspect, MaxAspect);
    }
}
