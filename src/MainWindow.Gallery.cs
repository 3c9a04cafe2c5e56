using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LookAtThis.Services;

namespace LookAtThis;

// The gallery: justified rows of tiles, only those near the view realized.
public partial class MainWindow
{
    private const double GalleryMargin = 24;
    private const double GalleryGap = 8;
    /// <summary>Room above the grid for the sort's counter.</summary>
    private const double SortTop = 56;
    private const double TileIcon = 28;
    private const double PictogramRadius = 14;

    private static readonly Geometry PlayGlyph = Frozen(Geometry.Parse("M 0,0 L 10,6 L 0,12 Z"));
    private static readonly Geometry PauseGlyph = Frozen(Geometry.Parse("M 0,0 H 3.5 V 12 H 0 Z M 6.5,0 H 10 V 12 H 6.5 Z"));

    private readonly DispatcherTimer _captionTimer = new();
    private bool _galleryOpen;
    /// <summary>Counts the openings, so aspects read for an earlier one are dropped.</summary>
    private int _galleryGeneration;
    private List<string> _galleryFiles = [];
    private double[] _galleryAspects = [];
    private IReadOnlyList<GalleryTile> _galleryTiles = [];
    /// <summary>Where the grid starts on the plane, and the plane's whole height.</summary>
    private double _galleryTop = GalleryMargin, _galleryHeight;
    private double _galleryScrollY;
    private readonly Dictionary<int, Border> _galleryRealized = [];
    /// <summary>The thumbnails being decoded, by tile, so a tile that leaves can drop its own.</summary>
    private readonly Dictionary<int, CancellationTokenSource> _thumbLoads = [];
    /// <summary>The reveal wave: its origin on the plane and when it started.</summary>
    private (double X, double Y, long Start)? _galleryWave;
    private int _gallerySelected;
    private int _galleryHover = -1;
    private int _hoverPlaying = -1;
    private GifPlayer? _hoverGif;
    private ImageSource? _hoverRestore;
    private VideoPlayer? _clip;
    private Image? _clipImage;
    private ImageSource? _clipRestore;
    private System.Windows.Shapes.Path? _clipGlyph;
    private bool _clipInPeek;

    /// <summary>The tile whose video clip is playing; -1 for none.</summary>
    internal int ClipIndex { get; private set; } = -1;

    /// <summary>Opens the gallery on <paramref name="files"/> (the series when null) with the
    /// cursor on <paramref name="focus"/> (the picture on show when null). The aspects are read off
    /// the UI thread; the grid is laid out once they are in.</summary>
    private void OpenGallery(IReadOnlyList<string>? files, string? focus)
    {
        files ??= _series.Files;
        focus ??= _galleryOpen && _gallerySelected >= 0 && _gallerySelected < _galleryFiles.Count
            ? _galleryFiles[_gallerySelected]
            : CurrentPath;
        StopPlayback();
        StopHoveredGif();
        StopClip();
        _galleryOpen = true;
        GalleryLayer.BeginAnimation(OpacityProperty, null);
        GalleryLayer.Opacity = 1;
        GalleryLayer.Visibility = Visibility.Visible;
        SortCounterText.Visibility = _sorting ? Visibility.Visible : Visibility.Collapsed;
        ClearGalleryPlane();
        _galleryFiles = files.ToList();
        _galleryAspects = [];
        _galleryTiles = [];
        _galleryScrollY = 0;
        GalleryShift.Y = 0;
        _galleryHover = -1;
        _gallerySelected = Math.Max(0, IndexOf(_galleryFiles, focus ?? ""));
        GalleryCursor.Visibility = Visibility.Collapsed;
        GalleryCaptionText.Text = "";
        UpdateSortCounter();
        int generation = ++_galleryGeneration;
        var list = _galleryFiles;
        Task.Run(() => Aspects(list)).ContinueWith(read => Dispatcher.BeginInvoke(() =>
        {
            if (generation != _galleryGeneration || !_galleryOpen || !read.IsCompletedSuccessfully) return;
            // A re-read or an undo of the sort that replaced the files meanwhile laid them out itself.
            if (ReferenceEquals(list, _galleryFiles))
            {
                _galleryAspects = read.Result;
                // The layer was only just made visible: its size must be known to lay the rows out.
                GalleryLayer.UpdateLayout();
                RelayoutGallery(_gallerySelected, true, null);
            }
            if (_sorting) SortLaidOut();
            else UpdateGalleryCaption(_gallerySelected);
        }), TaskScheduler.Default);
    }

    /// <summary>Leaves the gallery for the viewer: on the cursor's file when <paramref name="show"/>,
    /// else on the picture it showed before. A sort in progress is parked, so F4 resumes it.</summary>
    private void CloseGallery(bool show, bool instant)
    {
        if (!_galleryOpen) return;
        if (_sorting) EndSort(park: true);
        string? path = show && _gallerySelected >= 0 && _gallerySelected < _galleryFiles.Count ? _galleryFiles[_gallerySelected] : null;
        StopHoveredGif();
        StopClip();
        _galleryOpen = false;
        _galleryGeneration++;
        if (instant)
        {
            GalleryLayer.Visibility = Visibility.Collapsed;
            ClearGalleryPlane();
        }
        else
        {
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
            fade.Completed += (_, _) =>
            {
                // A gallery opened again during the fade stays.
                if (_galleryOpen) return;
                GalleryLayer.Visibility = Visibility.Collapsed;
                ClearGalleryPlane();
            };
            GalleryLayer.BeginAnimation(OpacityProperty, fade);
        }
        if (path is not null && IndexOf(_series.Files, path) is >= 0 and var i) _index = i;
        ShowCurrent();
        Focus();
    }

    private void ClearGalleryPlane()
    {
        GalleryPlane.Children.Clear();
        _galleryRealized.Clear();
        ForgetTileThumbs();
    }

    private static double[] Aspects(IReadOnlyList<string> files) => files.Select(AspectOf).ToArray();

    /// <summary>Lays the tiles out again. With an <paramref name="anchor"/>, the tile at
    /// <paramref name="index"/> keeps that offset from the top of the view; with
    /// <paramref name="reveal"/>, the tiles come in as a wave from it.</summary>
    private void RelayoutGallery(int index, bool reveal, double? anchor)
    {
        double width = GalleryLayer.ActualWidth - 2 * GalleryMargin;
        if (_galleryAspects.Length != _galleryFiles.Count) return;
        StopHoveredGif();
        if (!_clipInPeek) StopClip();
        ClearGalleryPlane();
        _galleryTop = _sorting ? SortTop : GalleryMargin;
        _galleryTiles = JustifiedLayout.Arrange(_galleryAspects, width, _config.GalleryRowHeight, GalleryGap, out double total);
        _galleryHeight = _galleryTop + total + GalleryMargin;
        _galleryWave = null;
        if (index >= 0 && index < _galleryTiles.Count)
        {
            var tile = _galleryTiles[index];
            if (reveal)
                _galleryWave = (GalleryMargin + tile.X + tile.Width / 2, _galleryTop + tile.Y + tile.Height / 2, Environment.TickCount64);
            // Without an anchor the tile sits a third of the way down the view.
            double offset = anchor ?? (GalleryLayer.ActualHeight - tile.Height) / 3;
            SetGalleryScroll(_galleryTop + tile.Y - offset);
        }
        else SetGalleryScroll(_galleryScrollY);
        PlaceGallerySelection();
    }

    private void SetGalleryScroll(double y)
    {
        _galleryScrollY = Math.Clamp(y, 0, Math.Max(0, _galleryHeight - GalleryLayer.ActualHeight));
        GalleryShift.Y = -_galleryScrollY;
        RealizeVisible();
    }

    /// <summary>Realizes the tiles within a screen of the view and lets go of the rest, so a folder
    /// of thousands costs only what is near.</summary>
    private void RealizeVisible()
    {
        double view = GalleryLayer.ActualHeight;
        double from = _galleryScrollY - view, to = _galleryScrollY + 2 * view;
        foreach (var (index, cell) in _galleryRealized.ToArray())
        {
            if (index < _galleryTiles.Count && _galleryTop + _galleryTiles[index].Y + _galleryTiles[index].Height >= from
                && _galleryTop + _galleryTiles[index].Y <= to) continue;
            if (index == _hoverPlaying) StopHoveredGif();
            if (index == ClipIndex && !_clipInPeek) StopClip();
            GalleryPlane.Children.Remove(cell);
            _galleryRealized.Remove(index);
            ForgetTileThumb(index);
        }
        foreach (var tile in _galleryTiles)
        {
            if (_galleryTop + tile.Y > to) break;
            if (_galleryTop + tile.Y + tile.Height >= from && !_galleryRealized.ContainsKey(tile.Index))
                RealizeGalleryTile(tile);
        }
    }

    /// <summary>One tile: a cell whose child grid holds the thumbnail, a play badge for a video and,
    /// in the sort, its decorations. A tile the sort moved away is a hole instead.</summary>
    private void RealizeGalleryTile(GalleryTile tile)
    {
        int index = tile.Index;
        if (_sorting && _sort!.Gone.TryGetValue(index, out var where))
        {
            RealizeSortHole(tile, where);
            return;
        }
        string path = _galleryFiles[index];
        var image = new Image { Stretch = Stretch.UniformToFill };
        var grid = new Grid { Clip = new RectangleGeometry(new Rect(0, 0, tile.Width, tile.Height), 4, 4) };
        grid.Children.Add(image);
        if (ImageFormats.IsVideo(path))
        {
            var badge = ClipBadge(TileIcon, PictogramRadius, out _);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            badge.VerticalAlignment = VerticalAlignment.Bottom;
            badge.Margin = new Thickness(8);
            badge.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleTileMedia(index); };
            grid.Children.Add(badge);
        }
        var cell = new Border
        {
            Width = tile.Width,
            Height = tile.Height,
            CornerRadius = new CornerRadius(4),
            Background = (Brush)FindResource("SortHoleFill"),
            Child = grid,
            Tag = index,
            Opacity = 0,
            Cursor = Cursors.Hand,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
        };
        cell.MouseLeftButtonUp += (_, _) => ClickGalleryTile(index);
        cell.MouseEnter += (_, _) => HoverGalleryTile(index);
        cell.MouseLeave += (_, _) =>
        {
            if (_galleryHover == index) _galleryHover = -1;
            if (_hoverPlaying == index) StopHoveredGif();
        };
        Canvas.SetLeft(cell, GalleryMargin + tile.X);
        Canvas.SetTop(cell, _galleryTop + tile.Y);
        GalleryPlane.Children.Add(cell);
        _galleryRealized[index] = cell;
        if (_sorting) DecorateSortTile(cell, index);
        // A tile an undo brings back lands at its booked time instead of joining the wave.
        if (!(_sorting && LandSortTile(cell, index, 1)))
            Reveal(cell, index, 1, _galleryWave == null ? 0 : GalleryRevealAt(index));
        LoadTileThumb(index, image, tile.Height);
    }

    /// <summary>Fades a cell in to <paramref name="opacity"/> after <paramref name="delay"/>
    /// seconds, growing slightly; the cursor's outline comes in with the cursor's tile.</summary>
    private void Reveal(Border cell, int index, double opacity, double delay)
    {
        var begin = TimeSpan.FromSeconds(delay);
        var span = TimeSpan.FromMilliseconds(220);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        cell.BeginAnimation(OpacityProperty, new DoubleAnimation(0, opacity, span) { BeginTime = begin, EasingFunction = ease });
        if (cell.RenderTransform is ScaleTransform scale)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.94, 1, span) { BeginTime = begin, EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.94, 1, span) { BeginTime = begin, EasingFunction = ease });
        }
        if (index != _gallerySelected) return;
        // Hidden until its tile comes in; the animation then holds it at full opacity.
        GalleryCursor.Opacity = 0;
        GalleryCursor.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, span) { BeginTime = begin, EasingFunction = ease });
    }

    /// <summary>How long the tile at <paramref name="index"/> still waits for the wave: the wave
    /// spreads at 2400 px a second from its origin, so a tile 1200 px away starts 0.5 s in, and
    /// none waits more than 0.6 s.</summary>
    private double GalleryRevealAt(int index)
    {
        if (_galleryWave is not { } wave || index < 0 || index >= _galleryTiles.Count) return 0;
        var tile = _galleryTiles[index];
        double dx = GalleryMargin + tile.X + tile.Width / 2 - wave.X;
        double dy = _galleryTop + tile.Y + tile.Height / 2 - wave.Y;
        double due = Math.Min(0.6, Math.Sqrt(dx * dx + dy * dy) / 2400);
        return Math.Max(0, due - (Environment.TickCount64 - wave.Start) / 1000.0);
    }

    /// <summary>Decodes the tile's thumbnail at its height on a worker thread.</summary>
    private void LoadTileThumb(int index, Image image, double height)
    {
        ForgetTileThumb(index);
        var cancel = new CancellationTokenSource();
        _thumbLoads[index] = cancel;
        string path = _galleryFiles[index];
        int pixels = (int)Math.Ceiling(height * Dpi);
        Task.Run(() => Thumb(path, pixels, cancel.Token), cancel.Token).ContinueWith(decode => Dispatcher.BeginInvoke(() =>
        {
            if (cancel.IsCancellationRequested) return;
            _thumbLoads.Remove(index);
            if (!decode.IsCompletedSuccessfully || decode.Result is not { } thumb) return;
            // Under a playing GIF or clip, the thumbnail waits to be put back.
            if (_hoverPlaying == index && !ReferenceEquals(_clipImage, image)) _hoverRestore = thumb;
            else if (ReferenceEquals(_clipImage, image)) _clipRestore = thumb;
            else image.Source = thumb;
        }), TaskScheduler.Default);
    }

    /// <summary>A picture decoded <paramref name="pixels"/> high, upright; a video's poster from the
    /// shell. Null when it cannot be read.</summary>
    private static BitmapSource? Thumb(string path, int pixels, CancellationToken token)
    {
        try
        {
            if (ImageFormats.IsVideo(path))
            {
                var poster = Thumbnails.GetAsync(path, Math.Max(96, pixels), token);
                return poster.Wait(TimeSpan.FromSeconds(5), token) ? poster.Result : null;
            }
            var info = ImageHeader.Read(path);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(Path.GetFullPath(path));
            // The stored width is what shows as the height when the orientation swaps the axes.
            if (ExifOrientation.SwapsAxes(info.Orientation)) bitmap.DecodePixelWidth = pixels;
            else bitmap.DecodePixelHeight = pixels;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.EndInit();
            bitmap.Freeze();
            return ExifOrientation.Apply(bitmap, info.Orientation);
        }
        catch
        {
            return null;
        }
    }

    private void ForgetTileThumb(int index)
    {
        if (_thumbLoads.Remove(index, out var cancel)) cancel.Cancel();
    }

    private void ForgetTileThumbs()
    {
        foreach (var cancel in _thumbLoads.Values) cancel.Cancel();
        _thumbLoads.Clear();
    }

    private static Image? TileImage(Border cell) => (cell.Child as Grid)?.Children.OfType<Image>().FirstOrDefault();

    /// <summary>Moves the cursor, and with <paramref name="scroll"/> brings its tile into view.</summary>
    private void SelectGallery(int index, bool scroll)
    {
        if (index < 0 || index >= _galleryTiles.Count) return;
        _gallerySelected = index;
        if (scroll)
        {
            var tile = _galleryTiles[index];
            double top = _galleryTop + tile.Y, view = GalleryLayer.ActualHeight;
            if (top - GalleryMargin < _galleryScrollY) SetGalleryScroll(top - GalleryMargin);
            else if (top + tile.Height + GalleryMargin > _galleryScrollY + view) SetGalleryScroll(top + tile.Height + GalleryMargin - view);
        }
        PlaceGallerySelection();
    }

    /// <summary>Puts the cursor's outline around its tile.</summary>
    private void PlaceGallerySelection()
    {
        if (_gallerySelected < 0 || _gallerySelected >= _galleryTiles.Count)
        {
            GalleryCursor.Visibility = Visibility.Collapsed;
            return;
        }
        var tile = _galleryTiles[_gallerySelected];
        Canvas.SetLeft(GalleryCursor, GalleryMargin + tile.X - 4);
        Canvas.SetTop(GalleryCursor, _galleryTop + tile.Y - 4);
        GalleryCursor.Width = tile.Width + 8;
        GalleryCursor.Height = tile.Height + 8;
        GalleryCursor.Visibility = Visibility.Visible;
    }

    /// <summary>The caption under the grid: the cursor's file and its place, or the sort's own.</summary>
    private void UpdateGalleryCaption(int index)
    {
        UpdatePanel();
        if (_captionTimer.IsEnabled) return;
        if (_sorting)
        {
            UpdateSortCaption(index);
            return;
        }
        GalleryCaptionText.Text = index >= 0 && index < _galleryFiles.Count
            ? $"{Path.GetFileName(_galleryFiles[index])}   ·   {index + 1} / {_galleryFiles.Count}"
            : "";
    }

    /// <summary>Shows a notice in the caption for a few seconds, then the caption comes back.</summary>
    private void FlashGalleryCaption(string text, double seconds)
    {
        _captionTimer.Stop();
        GalleryCaptionText.Text = text;
        _captionTimer.Interval = TimeSpan.FromSeconds(seconds);
        _captionTimer.Start();
    }

    private void OnCaptionTimer(object? sender, EventArgs e)
    {
        _captionTimer.Stop();
        UpdateGalleryCaption(_gallerySelected);
    }

    private void HandleGalleryKey(Key key)
    {
        switch (key)
        {
            case Key.Escape or Key.F3: CloseGallery(false, false); return;
            case Key.Enter: CloseGallery(true, false); return;
            case Key.F1: TogglePanel(); return;
            case Key.F2: ToggleBrowser(); return;
            case Key.F4: OpenSort(); return;
            case Key.F5: Reread(); return;
            case Key.F or Key.F11: ToggleFullScreen(); return;
            case Key.P: ToggleTileMedia(_gallerySelected); return;
        }
        if (_galleryTiles.Count == 0) return;
        // A page is the rows that fit, less one, as in the sort.
        int page = Math.Max(1, (int)(GalleryLayer.ActualHeight / (_config.GalleryRowHeight + GalleryGap)) - 1);
        int target = key switch
        {
            Key.Left => _gallerySelected - 1,
            Key.Right => _gallerySelected + 1,
            Key.Up => GalleryRowStep(-1),
            Key.Down => GalleryRowStep(1),
            Key.PageUp => GalleryRowStep(-page),
            Key.PageDown => GalleryRowStep(page),
            Key.Home => 0,
            Key.End => _galleryTiles.Count - 1,
            _ => -1,
        };
        if (target < 0 || target >= _galleryTiles.Count) return;
        SelectGallery(target, true);
        UpdateGalleryCaption(target);
    }

    /// <summary>The tile <paramref name="rows"/> rows away whose centre is nearest the cursor's;
    /// -1 when the grid ends first.</summary>
    private int GalleryRowStep(int rows)
    {
        var start = _galleryTiles[_gallerySelected];
        int row = Math.Clamp(start.Row + rows, 0, _galleryTiles[^1].Row);
        if (row == start.Row) return -1;
        double centre = start.X + start.Width / 2;
        return _galleryTiles.Where(t => t.Row == row).MinBy(t => Math.Abs(t.X + t.Width / 2 - centre)).Index;
    }

    private void OnGalleryWheel(object sender, MouseWheelEventArgs e)
    {
        if (_galleryTiles.Count == 0) return;
        e.Handled = true;
        SetGalleryScroll(_galleryScrollY - e.Delta);
    }

    /// <summary>A new width lays the grid out again, keeping the cursor's tile where it was on
    /// screen; a new height only realizes the tiles it brings into view. Either way the cursor's
    /// tile is then scrolled into view.</summary>
    private void OnGallerySizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_galleryOpen) return;
        if (e.WidthChanged)
        {
            double? anchor = _gallerySelected >= 0 && _gallerySelected < _galleryTiles.Count
                ? _galleryTop + _galleryTiles[_gallerySelected].Y - _galleryScrollY
                : null;
            RelayoutGallery(_gallerySelected, false, anchor);
        }
        else SetGalleryScroll(_galleryScrollY);
        SelectGallery(_gallerySelected, true);
    }

    /// <summary>A click opens the picture in the viewer; in the sort it selects.</summary>
    private void ClickGalleryTile(int index)
    {
        if (_sorting)
        {
            ClickSortTile(index);
            FollowSortPeek();
            return;
        }
        SelectGallery(index, false);
        CloseGallery(true, false);
    }

    /// <summary>A GIF plays while the mouse is over its tile.</summary>
    private void HoverGalleryTile(int index)
    {
        _galleryHover = index;
        if (_hoverPlaying != index && ClipIndex != index && IsGif(_galleryFiles[index])) PlayTileGif(index);
    }

    private void PlayTileGif(int index)
    {
        StopHoveredGif();
        if (!_galleryRealized.TryGetValue(index, out var cell) || TileImage(cell) is not { } image) return;
        _hoverRestore = image.Source;
        _hoverGif = new GifPlayer(_galleryFiles[index], Dispatcher);
        _hoverGif.FrameShown += frame => image.Source = frame;
        _hoverPlaying = index;
    }

    private void StopHoveredGif()
    {
        if (_hoverPlaying < 0) return;
        _hoverGif?.Dispose();
        _hoverGif = null;
        if (_galleryRealized.TryGetValue(_hoverPlaying, out var cell) && TileImage(cell) is { } image) image.Source = _hoverRestore;
        _hoverRestore = null;
        _hoverPlaying = -1;
    }

    /// <summary>P on a tile: a video plays in its tile, a GIF plays or stops.</summary>
    private void ToggleTileMedia(int index)
    {
        if (index < 0 || index >= _galleryFiles.Count || !_galleryRealized.TryGetValue(index, out var cell)
            || TileImage(cell) is not { } image) return;
        string path = _galleryFiles[index];
        if (ImageFormats.IsVideo(path))
        {
            if (((Grid)cell.Child).Children.OfType<Border>().FirstOrDefault()?.Tag is System.Windows.Shapes.Path glyph)
                ToggleClip(index, image, false, cell.Width, glyph);
        }
        else if (IsGif(path))
        {
            if (_hoverPlaying == index) StopHoveredGif();
            else PlayTileGif(index);
        }
    }

    /// <summary>Plays the video of tile <paramref name="index"/> into <paramref name="image"/>, in its
    /// tile or in the peek, or stops it when it is the one playing there.</summary>
    private void ToggleClip(int index, Image image, bool inPeek, double width, System.Windows.Shapes.Path glyph)
    {
        bool same = _clip is not null && ClipIndex == index && _clipInPeek == inPeek;
        StopClip();
        if (same || index < 0 || index >= _galleryFiles.Count) return;
        if (index == _hoverPlaying) StopHoveredGif();
        var clip = new VideoPlayer(_galleryFiles[index], Dispatcher, _config.VideoVolume, (int)(width * Dpi));
        clip.FrameShown += frame => image.Source = frame;
        clip.Failed += _ => { if (ReferenceEquals(_clip, clip)) StopClip(); };
        _clip = clip;
        _clipImage = image;
        _clipRestore = image.Source;
        _clipGlyph = glyph;
        glyph.Data = PauseGlyph;
        ClipIndex = index;
        _clipInPeek = inPeek;
    }

    private void StopClip()
    {
        if (_clip is null) return;
        _clip.Dispose();
        _clip = null;
        if (_clipImage is not null) _clipImage.Source = _clipRestore;
        if (_clipGlyph is not null) _clipGlyph.Data = PlayGlyph;
        _clipImage = null;
        _clipRestore = null;
        _clipGlyph = null;
        ClipIndex = -1;
        _clipInPeek = false;
    }

    /// <summary>A round play badge; its glyph turns to pause while the clip plays. The badge's tag
    /// holds the glyph.</summary>
    private static Border ClipBadge(double size, double radius, out System.Windows.Shapes.Path glyph)
    {
        glyph = new System.Windows.Shapes.Path
        {
            Data = PlayGlyph,
            Fill = Brushes.White,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(size * 0.32, size * 0.3, size * 0.26, size * 0.3),
        };
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(radius),
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)),
            Cursor = Cursors.Hand,
            Child = glyph,
            Tag = glyph,
        };
    }
}
