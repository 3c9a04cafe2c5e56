using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LookAtThis.Services;

/// <summary>
/// Turns pixels stored the way the camera was held into the way the eye sees them, following the
/// EXIF orientation tag (1 = already upright).
/// </summary>
/// <remarks>
/// No static fields: <see cref="SwapsAxes"/> is used by WPF-free code, which must not load WPF.
/// </remarks>
public static class ExifOrientation
{
    /// <summary>
    /// Orientations 5 to 8 turn the picture a quarter, so a 4000×3000 stored picture shows
    /// 3000 wide and 4000 tall.
    /// </summary>
    public static bool SwapsAxes(int orientation) => orientation is >= 5 and <= 8;

    /// <summary>
    /// The source turned and mirrored as its tag says, frozen so any thread may use it; 1, or a
    /// value outside 1..8, gives the source back.
    /// </summary>
    public static BitmapSource Apply(BitmapSource source, int orientation)
    {
        // Positive angles turn clockwise on screen; a group applies its children in order.
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),                 // flip left to right
            3 => new RotateTransform(180),                  // half a turn
            4 => new ScaleTransform(1, -1),                 // flip top to bottom
            5 => Turned(90, new ScaleTransform(-1, 1)),     // transpose: (x, y) shows at (y, x)
            6 => new RotateTransform(90),                   // a quarter turn clockwise
            7 => Turned(270, new ScaleTransform(-1, 1)),    // transverse: the other diagonal
            8 => new RotateTransform(270),                  // a quarter turn anticlockwise
            _ => null,
        };
        if (transform is null)
            return source;

        var turned = new TransformedBitmap(source, transform);
        turned.Freeze();
        return turned;
    }

    private static TransformGroup Turned(double angle, Transform then) =>
        new() { Children = { new RotateTransform(angle), then } };
}
