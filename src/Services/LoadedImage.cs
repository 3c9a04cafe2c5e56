using System.Windows.Media.Imaging;

namespace LookAtThis.Services;

/// <param name="DecodedAt">The width the bitmaps were decoded at.</param>
public sealed record LoadedImage(string Path, ImageInfo Info, BitmapSource Sharp, BitmapSource Halo, int DecodedAt);
