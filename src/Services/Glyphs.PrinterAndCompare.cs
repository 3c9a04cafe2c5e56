using System.Windows;
using System.Windows.Media;

namespace LookAtThis.Services;

/// <summary>
/// The vector glyphs drawn on the window's controls and menus, each scaled into
/// the unit square and frozen.
/// </summary>
internal static partial class Glyphs
{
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
}
