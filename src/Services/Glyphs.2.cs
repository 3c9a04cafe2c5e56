using System.Windows;
using System.Windows.Media;

namespace LookAtThis.Services;

/// <summary>
/// The vector glyphs drawn on the window's controls and menus, each scaled into
/// the unit square and frozen.
/// </summary>
internal static class Glyphs
{
    // Built lazily, on first use.
    private static Geometry? _gear, _menuLink, _menuLock, _menuTrash, _menuCompare, _menuSwap, _menuEnd, _menuPromptIt, _menuPrinterBody, _menuPrinterSheet;
    /// <summary>
    /// Built from 24-unit geometry and, unlike the framed glyphs, not fitted to the unit square: it
    /// keeps its own coordinates, centred on (12, 12).
    /// </summary>
    public static Geometry Gear => _gear ??= BuildGear();
    /// <summary>
    /// The body is scaled by the bounds of body and sheet together, so it lines up with
    /// MenuPrinterSheet when both are drawn as layers of one icon.
    /// </summary>
    public static Geometry MenuPrinterBody => _menuPrinterBody ??= FramedWith(PrinterBodyPaths, PrinterSheetPaths);
    /// <summary>
    /// The mirror of MenuPrinterBody: the sheet fitted to the same joint bounds, so the two layers
    /// keep one scale and their relative places.
    /// </summary>
    public static Geometry MenuPrinterSheet => _menuPrinterSheet ??= FramedWith(PrinterSheetPaths, PrinterBodyPaths);
    public static Geometry MenuLink => _menuLink ??= Framed(null, LinkPaths);

    /// <summary>A page with a folded corner, a prompt chevron and a line cut out of it.</summary>
    public static Geometry MenuPromptIt => _menuPromptIt ??= BuildPromptIt();

    /// <summary>
    /// The page is a 256-unit square whose lower right corner is cut diagonally; the fold, chevron
    /// and line are all cut out of it, so they show as holes in the fill.
    /// </summary>
    private static Geometry BuildPromptIt()
    {
        var page = Geometry.Parse("M28,28 H228 V176 L176,228 H28 Z");
        // The fold strip sits inside the cut corner, leaving a thin outline of the turned-down
        // flap.
        var fold = Geometry.Parse("M168,168 H228 V176 H176 V228 H168 Z");
        // The chevron is an open polyline, so it is widened with a round-capped 22-unit pen to
        // become an area that can be excluded.
        var rule = Geometry.Parse("M74,96 L118,128 L74,160").GetWidenedPathGeometry(new Pen(Brushes.Black, 22)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        });
        var line = new RectangleGeometry(new Rect(134, 146, 56, 20), 10, 10);
        // Each Exclude subtracts one more shape; the order does not change the result, since all
        // three are cut out of the page.
        return Fit(Geometry.Combine(Geometry.Combine(Geometry.Combine(page, fold, GeometryCombineMode.Exclude, null),
            rule, GeometryCombineMode.Exclude, null), line, GeometryCombineMode.Exclude, null), null);
    }
    public static Geometry MenuSwap => _menuSwap ??= Framed(null,
        "M 2,7 L 17,7 L 17,3 L 23,9 L 17,15 L 17,11 L 2,11 Z",
        "M 22,17 L 7,17 L 7,13 L 1,19 L 7,25 L 7,21 L 22,21 Z");
    public static Geometry MenuEnd => _menuEnd ??= Framed(null,
        "M 4,1.5 L 12,9.5 L 20,1.5 L 22.5,4 L 14.5,12 L 22.5,20 L 20,22.5 L 12,14.5 L 4,22.5 L 1.5,20 L 9.5,12 L 1.5,4 Z");
    public static Geometry MenuLock => _menuLock ??= Framed(null, LockPaths);
    public static Geometry MenuTrash => _menuTrash ??= Framed(null, TrashPaths);
    /// <summary>
    /// The compare paths reach from x = 42.667 to 426.667, but the divider bar sits at 192 to
    /// 234.667; centring on 213.333 puts the bar, not the bounding box, on the vertical midline.
    /// </summary>
    public static Geometry MenuCompare => _menuCompare ??= Framed(213.333, ComparePaths);

    /// <summary>
    /// The "F1 " prefix makes each path parse with the nonzero fill rule, matching the group, so
    /// overlapping subpaths fill rather than punch holes by even-odd.
    /// </summary>
    private static Geometry Framed(double? centreX, params string[] paths)
    {
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var d in paths)
            group.Children.Add(Geometry.Parse("F1 " + d));
        // The caller's centre, where given, wins over the bounds' own: a glyph's
        // midpoint need not be its bounding box's centre.
        return Fit(group, centreX);
    }

    // Fitted to the bounds of both sets of paths together, so two glyphs drawn as
    // layers of one picture keep the same scale and their places relative to each other.
    private static Geometry FramedWith(string[] paths, string[] rest)
    {
        System.Windows.Media.GeometryGroup Group(IEnumerable<string> d)
        {
            var group = new System.Windows.Media.GeometryGroup { FillRule = System.Windows.Media.FillRule.Nonzero };
            foreach (var part in d)
                group.Children.Add(System.Windows.Media.Geometry.Parse("F1 " + part));
            return group;
        }
        // Only the paths are drawn; the rest contribute nothing but their bounds to the frame.
        return Fit(Group(paths), null, Group(paths.Concat(rest)).Bounds);
    }

    private static Geometry Fit(Geometry geometry, double? centreX, Rect? frame = null)
    {
        // Centred on (0.5, 0.5) within the frame, which defaults to the geometry's own bounds.
        var frameBounds = frame ?? geometry.Bounds;
        var cx = centreX ?? frameBounds.X + frameBounds.Width / 2;
        var cy = frameBounds.Y + frameBounds.Height / 2;
        // The longest reach from the centre, sideways or half the height, spans half the unit square.
        var reach = Math.Max(Math.Max(cx - frameBounds.Left, frameBounds.Right - cx), frameBounds.Height / 2);
        // A zero-size frame gives a reach of zero and an infinite scale.
        var scale = 0.5 / reach;
        var fitted = geometry.Clone();
        fitted.Transform = new MatrixTransform(scale, 0, 0, scale, 0.5 - cx * scale, 0.5 - cy * scale);
        // Flattened and frozen.
        var path = fitted.GetFlattenedPathGeometry(0.0005, ToleranceType.Absolute);
        path.Freeze();
        return path;
    }

    private static Geometry BuildGear()
    {
        Geometry ring = new EllipseGeometry(new Point(12, 12), 6.5, 6.5);
        const int teeth = 6;
        for (int i = 0; i < teeth; i++)
        {
            var tooth = new RectangleGeometry(new Rect(9.8, 2.4, 4.4, 6.4), 1.2, 1.2)
            {
                Transform = new RotateTransform(i * 360.0 / teeth, 12, 12)
            };
            // Each tooth is rotated about the ring's centre, 60 degrees apart, and unioned so the
            // outline is one shape.
            ring = Geometry.Combine(ring, tooth, GeometryCombineMode.Union, null);
        }
        var hole = new EllipseGeometry(new Point(12, 12), 2.8, 2.8);
        var cog = Geometry.Combine(ring, hole, GeometryCombineMode.Exclude, null);
        cog.Freeze();
        return cog;
    }

    private static readonly string[] LockPaths =
    [
        "m51 8h-42c-1.65 0-3 1.35-3 3v24h48v-24c0-1.65-1.35-3-3-3zm-13 22c0 1.1-.9 2-2 2h-12c-1.1 0-2-.9-2-2v-8c0-1.1.9-2 2-2h1v-3c0-2.76 2.24-5 5-5s5 2.24 5 5v3h1c1.1 0 2 .9 2 2z",
        "m30 24c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1z",
        "m30 14c-1.65 0-3 1.35-3 3v3h6v-3c0-1.65-1.35-3-3-3z",
        "m6 39c0 1.65 1.35 3 3 3h15v4.1c-2.28.47-4 2.49-4 4.9 0 .55.45 1 1 1h18c.55 0 1-.45 1-1 0-2.41-1.72-4.43-4-4.9v-4.1h15c1.65 0 3-1.35 3-3v-2h-48z"
    ];
    private static readonly string[] TrashPaths =
    [
        "m10.1111 2c-.73637 0-1.33332.59695-1.33332 1.33333 0 .36819-.29848.66667-.66667.66667h-.11111-3c-.55228 0-1 .44772-1 1s.44772 1 1 1h3 .11111 7.77619.0016.1111 3c.5523 0 1-.44772 1-1s-.4477-1-1-1h-3.1119c-.3678-.00044-.6659-.29874-.6659-.66667 0-.73638-.5969-1.33333-1.3333-1.33333z",
        "m6 8c-.27965 0-.54652.1171-.73588.32289-.18935.20579-.28389.48147-.26066.76016l.77076 9.24915c.17276 2.0732 1.90583 3.6678 3.98618 3.6678h4.4792c2.0804 0 3.8134-1.5946 3.9862-3.6678l.7707-9.24915c.0233-.27869-.0713-.55437-.2606-.76016-.1894-.20579-.4562-.32289-.7359-.32289z"
    ];
    private static readonly string[] ComparePaths =
    [
        "M192,42.667H85.333c-23.573,0-42.667,19.093-42.667,42.667V384c0,23.573,19.093,42.667,42.667,42.667H192v42.667h42.667V0H192V42.667z M192,362.667H85.333l106.667-128V362.667z",
        "M384,42.667H277.333v42.667H384v277.333l-106.667-128v192H384c23.573,0,42.667-19.093,42.667-42.667V85.333C426.667,61.76,407.573,42.667,384,42.667z"
    ];
    private static readonly string[] LinkPaths =
    [
        "m50 8c-23.196 0-42 18.804-42 42s18.804 42 42 42 42-18.804 42-42-18.804-42-42-42zm-5.15 63.611c-4.527 4.527-11.934 4.527-16.46 0-4.527-4.527-4.527-11.934 0-16.46l10.994-10.994c4.637-4.637 12.606-4.704 17.184.888l-3.356 3.355c-.443.443-1.166.443-1.611-.001-2.199-2.199-5.777-2.199-7.976 0l-10.993 10.994c-2.198 2.198-2.198 5.776.001 7.975s5.777 2.199 7.975.001c3.013-3.013 2.119-2.119 5.132-5.133 2.23 1.012 4.625 1.509 7.03 1.455-2.986 2.985-4.995 4.995-7.92 7.92zm26.761-26.761-10.994 10.993c-4.637 4.637-12.606 4.704-17.184-.888l3.356-3.356c.443-.443 1.166-.443 1.611.001 2.199 2.199 5.777 2.199 7.976 0l10.994-10.994c2.198-2.198 2.198-5.776-.001-7.975s-5.777-2.199-7.975-.001c-3.013 3.013-2.119 2.119-5.132 5.132-2.23-1.012-4.625-1.509-7.03-1.455 2.985-2.985 4.995-4.995 7.919-7.919 4.527-4.527 11.934-4.527 16.46 0s4.526 11.935 0 16.462z"
    ];

    private static readonly string[] PrinterBodyPaths =
    [
        "m422.5 99v-24c0-41.355-33.645-75-75-75h-184c-41.355 0-75 33.645-75 75v24z",
        "m436.5 129h-361c-41.355 0-75 33.645-75 75v120c0 41.355 33.645 75 75 75h13v-80h-9c-8.284 0-15-6.716-15-15s6.716-15 15-15h24 304 24c8.284 0 15 6.716 15 15s-6.716 15-15 15h-9v80h14c41.355 0 75-33.645 75-75v-120c0-41.355-33.645-75-75-75zm-309 94h-48c-8.284 0-15-6.716-15-15s6.716-15 15-15h48c8.284 0 15 6.716 15 15s-6.716 15-15 15z"
    ];
    private static readonly string[] PrinterSheetPaths =
    [
        "m118.5 319v122 26 15c0 16.568 13.431 30 30 30h214c16.569 0 30-13.432 30-30v-15-26-122zm177 128h-80c-8.284 0-15-6.716-15-15s6.716-15 15-15h80c8.284 0 15 6.716 15 15s-6.716 15-15 15zm0-64h-80c-8.284 0-15-6.716-15-15s6.716-15 15-15h80c8.284 0 15 6.716 15 15s-6.716 15-15 15z"
    ];
}
