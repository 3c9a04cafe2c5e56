using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LookAtThis.Services;

/// <summary>
/// The app's vector glyphs, each built once and frozen. Menu glyphs are fitted into a unit box
/// centred on (0.5, 0.5). Anything that draws a glyph elsewhere must reuse these geometries
/// rather than build its own, so the shapes cannot drift apart.
/// </summary>
internal static partial class Glyphs
{
    /// <summary>
    /// Each cached field is built on first read and reused after that.
    /// </summary>
    private static Geometry? _gear;

    /// <summary>A settings gear: six rounded teeth around a ring, in a 24-unit box.</summary>
    public static Geometry Gear => _gear ??= BuildGear();

    private const string PushPinPath = "m58.58311 29.15034a5.79717 5.79717 0 0 1 -7.71 1.49005c-.68-.45-.68-.44-1.43.31995-3.67 3.72-4.68 4.72-7.74 7.75l-1.37 1.37c-.21723.19957-.25444.19246-.09.42005 3.9 5.87 1.42 12.45-2.21 16.65-1.84469 1.983-3.761 2.0151-5.7.23014-3.37152-3.38222-5.85822-5.79313-9.52-9.56012-.34928-.3044-.19914-.3607-.67 0q-4.32 3.54-8.66 7.04-2.61 2.115-5.24 4.24a3.17246 3.17246 0 0 1 -1.99.88 2.18174 2.18174 0 0 1 -1.55-.69c-1.4-1.37-.36-2.8.09-3.41 3.59735-4.92926 7.10522-9.83978 10.78-14.76.2661-.37146.22281-.279-.1-.62-3.3187-3.29-5.6203-5.59744-8.6-8.59-2.1107-2.09252-1.98943-4.20689.26-6.16 4.22-3.68 11.45-5.6 16.51-1.91.04.03.07.05.1.07 4.35842-4.40366 6.22109-6.26388 10.03-10.04a6.18943 6.18943 0 0 1 9.34989-8.05015c6.26008 6.20008 8.94007 8.89008 15.13007 15.13013a6.12135 6.12135 0 0 1 .33004 8.19995z";

    private static Geometry? _pushPin;

    /// <summary>
    /// The verb-menu pin. Drawn as a path, not a font glyph, so it is exact on every machine.
    /// </summary>
    public static Geometry PushPin => _pushPin ??= Framed(centreX: null, [PushPinPath]);

    private static Geometry? _pushPinOutline;

    /// <summary>
    /// The pin's rim: the band of the pin that lies within half the pen's width of its edge,
    /// flattened and frozen.
    /// </summary>
    public static Geometry PushPinOutline => _pushPinOutline ??= BuildPushPinOutline();

    private static Geometry BuildPushPinOutline()
    {
        // The fitted pin is widened rather than the raw path, so the pen width is measured in the
        // unit box.
        var pin = PushPin;

        // The rim's width, in the units of the unit box the pin is fitted to.
        const double unitWidth = 0.18;
        // The pen is centred on the pin's edge, so the widened path reaches 0.09 inside it and
        // 0.09 outside. Intersecting with the pin keeps only the inner half, so the rim never
        // grows the silhouette.
        var ring = pin.GetWidenedPathGeometry(new Pen(Brushes.Black, unitWidth) { LineJoin = PenLineJoin.Round });
        var outline = Geometry.Combine(pin, ring, GeometryCombineMode.Intersect, null)
            .GetFlattenedPathGeometry(0.0005, ToleranceType.Absolute);
        outline.Freeze();
        return outline;
    }

    private static Geometry? _menuPrinterBody;
    private static Geometry? _menuPrinterSheet;

    private static Geometry? _menuLink;

    /// <summary>A chain link on a disc.</summary>
    public static Geometry MenuLink => _menuLink ??= Framed(null, LinkPaths);

    private static Geometry? _menuPromptIt;

    /// <summary>A page with a folded corner, holding a prompt chevron and a cursor.</summary>
    public static Geometry MenuPromptIt => _menuPromptIt ??= BuildPromptIt();

    private static Geometry BuildPromptIt()
    {
        var bubble = Geometry.Parse("M28,28 H228 V176 L176,228 H28 Z");
        // Cutting this 8-unit L out of the page separates the clipped corner as a flap, with a gap
        // between the flap and the page.
        var fold = Geometry.Parse("M168,168 H228 V176 H176 V228 H168 Z");
        // Widening with a 22-unit round pen turns the open chevron into a filled stroke that
        // reaches 11 units either side of its line.
        var prompt = Geometry.Parse("M74,96 L118,128 L74,160")
            .GetWidenedPathGeometry(new Pen(Brushes.Black, 22)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            });
        var cursor = new RectangleGeometry(new Rect(134, 146, 56, 20), 10, 10);
        // The chevron and cursor are excluded, so they show as holes in a single filled shape. The
        // page is 200 units across, so Fit scales it by 0.005.
        return Fit(Geometry.Combine(
            Geometry.Combine(Geometry.Combine(bubble, fold, GeometryCombineMode.Exclude, null), prompt, GeometryCombineMode.Exclude, null),
            cursor, GeometryCombineMode.Exclude, null), null);
    }

    private static Geometry? _menuSwap;

    /// <summary>Two opposed arrows.</summary>
    public static Geometry MenuSwap => _menuSwap ??= Framed(null,
    [
        "M 2,7 L 17,7 L 17,3 L 23,9 L 17,15 L 17,11 L 2,11 Z",
        "M 22,17 L 7,17 L 7,13 L 1,19 L 7,25 L 7,21 L 22,21 Z",
    ]);

    private static Geometry? _menuEnd;

    /// <summary>An X with square-cut arms.</summary>
    public static Geometry MenuEnd => _menuEnd ??= Framed(null,
    [
        "M 4,1.5 L 12,9.5 L 20,1.5 L 22.5,4 L 14.5,12 L 22.5,20 L 20,22.5 L 12,14.5 L 4,22.5 L 1.5,20 L 9.5,12 L 1.5,4 Z",
    ]);

    private static Geometry? _menuLock;

    /// <summary>A padlock on a screen.</summary>
    public static Geometry MenuLock => _menuLock ??= Framed(null, LockPaths);

    private static Geometry? _menuTrash;

    /// <summary>A waste bin.</summary>
    public static Geometry MenuTrash => _menuTrash ??= Framed(null, TrashPaths);

    private static Geometry? _menuCompare;

    // Fits the paths in the frame of these paths and the rest together, so layered parts line up.
    private static Geometry FramedWith(string[] paths, string[] rest)
    {
        static GeometryGroup Group(IEnumerable<string> source)
        {
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var path in source)
                group.Children.Add(Geometry.Parse("F1 " + path));
            return group;
        }

        // Both groups are fitted to the bounds of body and sheet together, so the two layers scale
        // and shift identically. Fitting each one alone would misalign them.
        return Fit(Group(paths), null, Group(paths.Concat(rest)).Bounds);
    }

    /// <summary>
    /// Scales a geometry uniformly into the unit box, centred on (0.5, 0.5) — horizontally on
    /// <paramref name="centreX"/> when given — so its larger half-extent reaches the box's edge;
    /// the result is flattened and frozen.
    /// </summary>
    private static Geometry Fit(Geometry geometry, double? centreX, Rect? frame = default)
    {
        var bounds = frame ?? geometry.Bounds;
        var x = centreX ?? bounds.X + bounds.Width / 2;
        var y = bounds.Y + bounds.Height / 2;
        // The horizontal half-extent is measured on each side of x, because a given centreX can
        // sit off the middle. The larger side then touches the box edge and the other falls short.
        var half = Math.Max(Math.Max(x - bounds.Left, bounds.Right - x), bounds.Height / 2);
        var scale = 0.5 / half;
        // Clone gives an unfrozen copy, so the transform can be set even when the input is frozen,
        // and the input itself is left untouched.
        var fitted = geometry.Clone();
        // For example, bounds 0..24 wide and 0..12 tall give half 12 and scale 0.5/12. That maps x
        // to 0..1 and y to 0.25..0.75, so the shorter axis keeps equal margins.
        fitted.Transform = new MatrixTransform(scale, 0, 0, scale, 0.5 - x * scale, 0.5 - y * scale);
        // Flattening bakes the transform into line segments. A tolerance of 0.0005 in the unit box
        // stays within 0.05 pixel at 100 pixels, and freezing lets the result be shared across
        // threads.
        var flat = fitted.GetFlattenedPathGeometry(0.0005, ToleranceType.Absolute);
        flat.Freeze();
        return flat;
    }

    /// <summary>
    /// The gear stays in its 24-unit box and is never passed through Fit.
    /// </summary>
    private static Geometry BuildGear()
    {
        Geometry gear = new EllipseGeometry(new Point(12, 12), 6.5, 6.5);
        for (int i = 0; i < 6; i++)
        {
            // Each tooth spans y 2.4 to 8.8, past the disc's top at 5.5, so the union merges teeth
            // and ring into one outline. The six copies are rotated 60 degrees apart about the
            // centre.
            var tooth = new RectangleGeometry(new Rect(9.8, 12 - 9.6, 4.4, 6.4), 1.2, 1.2)
            {
                Transform = new RotateTransform(i * 360.0 / 6, 12, 12),
            };
            gear = Geometry.Combine(gear, tooth, GeometryCombineMode.Union, null);
        }
        var hole = new EllipseGeometry(new Point(12, 12), 2.8, 2.8);
        var result = Geometry.Combine(gear, hole, GeometryCombineMode.Exclude, null);
        result.Freeze();
        return result;
    }

    private static readonly string[] LockPaths =
    [
        "m51 8h-42c-1.65 0-3 1.35-3 3v24h48v-24c0-1.65-1.35-3-3-3zm-13 22c0 1.1-.9 2-2 2h-12c-1.1 0-2-.9-2-2v-8c0-1.1.9-2 2-2h1v-3c0-2.76 2.24-5 5-5s5 2.24 5 5v3h1c1.1 0 2 .9 2 2z",
        "m30 24c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1z",
        "m30 14c-1.65 0-3 1.35-3 3v3h6v-3c0-1.65-1.35-3-3-3z",
        "m6 39c0 1.65 1.35 3 3 3h15v4.1c-2.28.47-4 2.49-4 4.9 0 .55.45 1 1 1h18c.55 0 1-.45 1-1 0-2.41-1.72-4.43-4-4.9v-4.1h15c1.65 0 3-1.35 3-3v-2h-48z",
    ];

    private static readonly string[] TrashPaths =
    [
        "m10.1111 2c-.73637 0-1.33332.59695-1.33332 1.33333 0 .36819-.29848.66667-.66667.66667h-.11111-3c-.55228 0-1 .44772-1 1s.44772 1 1 1h3 .11111 7.77619.0016.1111 3c.5523 0 1-.44772 1-1s-.4477-1-1-1h-3.1119c-.3678-.00044-.6659-.29874-.6659-.66667 0-.73638-.5969-1.33333-1.3333-1.33333z",
        "m6 8c-.27965 0-.54652.1171-.73588.32289-.18935.20579-.28389.48147-.26066.76016l.77076 9.24915c.17276 2.0732 1.90583 3.6678 3.98618 3.6678h4.4792c2.0804 0 3.8134-1.5946 3.9862-3.6678l.7707-9.24915c.0233-.27869-.0713-.55437-.2606-.76016-.1894-.20579-.4562-.32289-.7359-.32289z",
    ];

    private static readonly string[] ComparePaths =
    [
        "M192,42.667H85.333c-23.573,0-42.667,19.093-42.667,42.667V384c0,23.573,19.093,42.667,42.667,42.667H192v42.667h42.667V0H192V42.667z M192,362.667H85.333l106.667-128V362.667z",
        "M384,42.667H277.333v42.667H384v277.333l-106.667-128v192H384c23.573,0,42.667-19.093,42.667-42.667V85.333C426.667,61.76,407.573,42.667,384,42.667z",
    ];

    private static readonly string[] LinkPaths =
    [
        "m50 8c-23.196 0-42 18.804-42 42s18.804 42 42 42 42-18.804 42-42-18.804-42-42-42zm-5.15 63.611c-4.527 4.527-11.934 4.527-16.46 0-4.527-4.527-4.527-11.934 0-16.46l10.994-10.994c4.637-4.637 12.606-4.704 17.184.888l-3.356 3.355c-.443.443-1.166.443-1.611-.001-2.199-2.199-5.777-2.199-7.976 0l-10.993 10.994c-2.198 2.198-2.198 5.776.001 7.975s5.777 2.199 7.975.001c3.013-3.013 2.119-2.119 5.132-5.133 2.23 1.012 4.625 1.509 7.03 1.455-2.986 2.985-4.995 4.995-7.92 7.92zm26.761-26.761-10.994 10.993c-4.637 4.637-12.606 4.704-17.184-.888l3.356-3.356c.443-.443 1.166-.443 1.611.001 2.199 2.199 5.777 2.199 7.976 0l10.994-10.994c2.198-2.198 2.198-5.776-.001-7.975s-5.777-2.199-7.975-.001c-3.013 3.013-2.119 2.119-5.132 5.132-2.23-1.012-4.625-1.509-7.03-1.455 2.985-2.985 4.995-4.995 7.919-7.919 4.527-4.527 11.934-4.527 16.46 0s4.526 11.935 0 16.462z",
    ];

    private static readonly string[] PrinterBodyPaths =
    [
        "m422.5 99v-24c0-41.355-33.645-75-75-75h-184c-41.355 0-75 33.645-75 75v24z",
        "m436.5 129h-361c-41.355 0-75 33.645-75 75v120c0 41.355 33.645 75 75 75h13v-80h-9c-8.284 0-15-6.716-15-15s6.716-15 15-15h24 304 24c8.284 0 15 6.716 15 15s-6.716 15-15 15h-9v80h14c41.355 0 75-33.645 75-75v-120c0-41.355-33.645-75-75-75zm-309 94h-48c-8.284 0-15-6.716-15-15s6.716-15 15-15h48c8.284 0 15 6.716 15 15s-6.716 15-15 15z",
    ];

    private static readonly string[] PrinterSheetPaths =
    [
        "m118.5 319v122 26 15c0 16.568 13.431 30 30 30h214c16.569 0 30-13.432 30-30v-15-26-122zm177 128h-80c-8.284 0-15-6.716-15-15s6.716-15 15-15h80c8.284 0 15 6.716 15 15s-6.716 15-15 15zm0-64h-80c-8.284 0-15-6.716-15-15s6.716-15 15-15h80c8.284 0 15 6.716 15 15s-6.716 15-15 15z",
    ];
}
