using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using LookAtThis.Services;

namespace LookAtThis;

// The sort's state in the window: entering and leaving it, the picker's preview and beam, the peek.
public partial class MainWindow
{
    private const double SortNoticeSeconds = 4;
    private const double SortMovedSeconds = 2.2;
    private const double VanishSeconds = 0.28;
    private const double VanishShrink = 0.6;
    private const double VanishStagger = 0.03;
    private const int SortPreviewCount = 12;

    /// <summary>The tag of every element the sort adds to a tile, so it can take them off again.</summary>
    private static readonly object SortDecor = new();
    /// <summary>The selection tick, in the 20-unit disc at a selected tile's corner.</summary>
    private static readonly Geometry SortTick = Frozen(Geometry.Parse("M 6,10.5 L 8.8,13.2 L 14,7.5"));

    /// <summary>The session, live while <see cref="_sorting"/>, parked behind the viewer while
    /// <see cref="SortSession.Peeking"/>.</summary>
    private SortSession? _sort;
    private bool _sorting;
    private bool _sortLaidOut;
    /// <summary>File work runs one step after the other, in the order it was asked for.</summary>
    private Task _sortQueue = Task.CompletedTask;
    private int _sortPending;
    /// <summary>The decorations each cell shows, so a cell whose state did not change is left alone.</summary>
    private readonly ConditionalWeakTable<Border, StrongBox<(bool, bool)>> _sortDecorated = new();
    /// <summary>Tiles an undo brings back, with when they land, on the TickCount64 clock.</summary>
    private readonly Dictionary<int, long> _sortLanding = [];

    private bool _sortPickerOpen;
    private bool _sortSwallowText;
    private int _sortChoice = -1;
    private IReadOnlyList<SortTarget> _sortRanked = [];
    private bool _sortTargetsScanning;
    private Storyboard? _sortPickerBeam;
    private bool _sortPreviewOn;
    private string? _sortPreviewFolder;
    private int _sortPreviewGeneration;

    private bool _sortPeekOpen;
    private int _sortPeekIndex = -1;
    private int _sortPeekGeneration;
    private bool _sortPeekWired;
    private Border? _sortPeekPlay;
    private System.Windows.Shapes.Path? _sortPeekPlayGlyph;
    private GifPlayer? _peekGif;

    /// <summary>The last file a move could not take, and why.</summary>
    internal string? LastSortFailure { get; private set; }

    /// <summary>In the grid, not moved away and not set aside.</summary>
    private bool SortAvailable(int index) =>
        _sort is { } s && index >= 0 && index < _galleryFiles.Count && !s.Gone.ContainsKey(index) && !s.Aside.Contains(index);

    private int SortRemainingCount => Enumerable.Range(0, _galleryFiles.Count).Count(SortAvailable);

    /// <summary>F4: sorts the series' folder into the targets of its sort.json. A session parked on
    /// the same folder resumes where it was.</summary>
    private void OpenSort()
    {
        if (_sorting) return;
        string? focus = _galleryOpen && _gallerySelected >= 0 && _gallerySelected < _galleryFiles.Count
            ? _galleryFiles[_gallerySelected]
            : CurrentPath;
        if (_sort is { Peeking: true } parked && string.Equals(parked.Folder, _series.Folder, StringComparison.OrdinalIgnoreCase))
        {
            parked.Peeking = false;
            // Back on another picture than the selection, the selection starts again from it.
            if (!parked.Selected.Contains(IndexOf(parked.Files, focus ?? "")))
            {
                parked.Selected.Clear();
                parked.Anchor = -1;
            }
            _sorting = true;
            _sortLaidOut = false;
            OpenGallery(parked.Files, focus);
            return;
        }
        if (_series.Folder.Length == 0) return;
        var setup = SortTargets.Load(_series.Folder);
        if (!setup.CanSort)
        {
            SayNoSort(setup);
            return;
        }
        _sort = new SortSession(_series.Folder, setup);
        _sorting = true;
        _sortLaidOut = false;
        OpenGallery(SeriesBuilder.Images(_series.Folder), focus);
    }

    /// <summary>Leaves sort mode. Parked, the session keeps the grid's files, so F4 resumes it and
    /// moves still running land in it; otherwise it is dropped. Either way the series becomes what
    /// is left of the grid, with the set-aside files a re-read left out of it, at the cursor.</summary>
    private void EndSort(bool park)
    {
        if (_sort is not { } s || !_sorting) return;
        CloseSortPicker();
        CloseSortPeek(true);
        _sorting = false;
        _sortLaidOut = false;
        _sortLanding.Clear();
        SortCounterText.Visibility = Visibility.Collapsed;
        s.Files = _galleryFiles;
        s.Peeking = park;
        if (!park) _sort = null;
        string at = _gallerySelected >= 0 && _gallerySelected < _galleryFiles.Count ? _galleryFiles[_gallerySelected] : "";
        var left = _galleryFiles.Where((_, i) => !s.Gone.ContainsKey(i))
            .Concat(s.AsidePaths.Where(p => File.Exists(p) && IndexOf(_galleryFiles, p) < 0))
            .OrderBy(p => Path.GetFileName(p), NaturalSort.Instance).ToList();
        _series = new Series(left, Math.Max(0, IndexOf(left, at)), s.Folder);
        _index = _series.Start;
    }

    /// <summary>Escape and F4 end the sort on the plain gallery of what is left; Enter takes the
    /// cursor's file to the viewer and parks the session.</summary>
    private void CloseSort(bool toViewer)
    {
        if (!_sorting) return;
        if (toViewer)
        {
            CloseGallery(true, false);
            return;
        }
        EndSort(park: false);
        OpenGallery(null, null);
    }

    /// <summary>Runs after each queued file operation; once none is pending, a close that waited
    /// for the files goes ahead.</summary>
    private void SortSettled()
    {
        if (_sortPending == 0 && _closeWhenSettled) Close();
    }

    private void OnSortQueryChanged(object sender, TextChangedEventArgs e)
    {
        if (_sortPickerOpen) RefreshSortPicker();
    }

    // -------------------------------------------------------------
    // The picker's preview, clip and beam
    // -------------------------------------------------------------

    private void ResetSortPreview()
    {
        _sortPreviewOn = false;
        _sortPreviewFolder = null;
        _sortPreviewGeneration++;
        SortPreview.Children.Clear();
        SortPreview.Visibility = Visibility.Collapsed;
    }

    /// <summary>Tab: shows or hides the pictures already in the chosen folder.</summary>
    private void ToggleSortPreview()
    {
        _sortPreviewOn = !_sortPreviewOn;
        FollowSortPreview(force: true);
    }

    /// <summary>Brings the preview in line with the chosen row; the same folder is not read again
    /// unless <paramref name="force"/>d.</summary>
    private void FollowSortPreview(bool force)
    {
        if (!_sortPreviewOn)
        {
            SortPreview.Visibility = Visibility.Collapsed;
            return;
        }
        string? folder = _sortChoice >= 0 && _sortChoice < _sortRanked.Count && _sortRanked[_sortChoice].Exists
            ? _sortRanked[_sortChoice].FullPath
            : null;
        if (!force && folder == _sortPreviewFolder) return;
        _sortPreviewFolder = folder;
        int generation = ++_sortPreviewGeneration;
        SortPreview.Children.Clear();
        SortPreview.Visibility = Visibility.Visible;
        if (folder is null) return;
        int pixels = (int)Math.Ceiling(72 * Dpi);
        Task.Run(() => SeriesBuilder.Images(folder).Take(SortPreviewCount)
                .Select(p => Thumb(p, pixels, CancellationToken.None)).OfType<BitmapSource>().ToList())
            .ContinueWith(read => Dispatcher.BeginInvoke(() =>
            {
                if (generation != _sortPreviewGeneration || !read.IsCompletedSuccessfully) return;
                foreach (var thumb in read.Result)
                    SortPreview.Children.Add(new Image { Source = thumb, Height = 72, Margin = new Thickness(0, 0, 6, 6) });
            }), TaskScheduler.Default);
    }

    /// <summary>Clips the picker to its rounded corners, so the rows and the beam stay inside.</summary>
    private void ClipSortPicker() =>
        SortPicker.Clip = new RectangleGeometry(new Rect(0, 0, SortPicker.ActualWidth, SortPicker.ActualHeight),
            SortPicker.CornerRadius.TopLeft, SortPicker.CornerRadius.TopLeft);

    /// <summary>A gleam that runs along the picker's top edge while it is open, every three
    /// seconds.</summary>
    private void StartSortPickerBeam()
    {
        _sortPickerBeam?.Stop();
        var run = new DoubleAnimation(-SortPickerBeam.Width, SortPicker.ActualWidth, TimeSpan.FromSeconds(1.2))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
        Storyboard.SetTarget(run, SortPickerBeam);
        Storyboard.SetTargetProperty(run, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));
        _sortPickerBeam = new Storyboard { Duration = TimeSpan.FromSeconds(3), RepeatBehavior = RepeatBehavior.Forever };
        _sortPickerBeam.Children.Add(run);
        _sortPickerBeam.Begin();
    }

    // -------------------------------------------------------------
    // The peek
    // -------------------------------------------------------------

    /// <summary>Shows the cursor's file large: its thumbnail at once, then the picture; a tile set
    /// aside shows in grey. GIFs play; a video gets the play badge.</summary>
    private void ShowSortPeek()
    {
        int index = _gallerySelected;
        if (!SortPeekable(index)) return;
        _sortPeekIndex = index;
        int generation = ++_sortPeekGeneration;
        if (_clipInPeek) StopClip();
        StopPeekGif();
        string path = _galleryFiles[index];
        bool aside = _sort!.Aside.Contains(index);
        _sortPeekPlay!.Visibility = ImageFormats.IsVideo(path) ? Visibility.Visible : Visibility.Collapsed;
        SortPeekImage.Source = _galleryRealized.TryGetValue(index, out var cell) && TileImage(cell)?.Source is { } thumb
            ? aside ? Grey(thumb) : thumb
            : null;
        PlaceSortPeek();
        int cap = ViewCap;
        Task.Run(() => _loader.Load(path, cap)).ContinueWith(load => Dispatcher.BeginInvoke(() =>
        {
            if (generation != _sortPeekGeneration || !load.IsCompletedSuccessfully || load.Result is not { } loaded) return;
            SortPeekImage.Source = aside ? Grey(loaded.Sharp) : loaded.Sharp;
            if (aside || !IsGif(path)) return;
            _peekGif = new GifPlayer(path, Dispatcher);
            _peekGif.FrameShown += frame => SortPeekImage.Source = frame;
        }), TaskScheduler.Default);
    }

    /// <summary>Centres the peek in the gallery at the largest size its aspect allows, with its
    /// shadow under it and the play badge in its lower left corner.</summary>
    private void PlaceSortPeek()
    {
        if (_sortPeekIndex < 0 || _sortPeekIndex >= _galleryFiles.Count) return;
        double aspect = _sortPeekIndex < _galleryAspects.Length ? _galleryAspects[_sortPeekIndex] : 1.5;
        double room = 2 * GalleryMargin;
        double width = Math.Max(1, Math.Min(GalleryLayer.ActualWidth - 2 * room, (GalleryLayer.ActualHeight - 2 * room) * aspect));
        double height = width / aspect;
        double left = (GalleryLayer.ActualWidth - width) / 2, top = (GalleryLayer.ActualHeight - height) / 2;
        foreach (var element in new FrameworkElement[] { SortPeekImage, SortPeekShadow })
        {
            element.Width = width;
            element.Height = height;
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
        }
        if (_sortPeekPlay is null) return;
        Canvas.SetLeft(_sortPeekPlay, left + 14);
        Canvas.SetTop(_sortPeekPlay, top + height - TileIcon - 14);
    }

    private void StopPeekGif()
    {
        _peekGif?.Dispose();
        _peekGif = null;
    }

    /// <summary>P in the peek: the video plays or stops, the GIF pauses or goes on.</summary>
    private void ToggleSortPeekMedia()
    {
        if (SortPeekHasPlay) ClickSortPeekPlay();
        else _peekGif?.Toggle();
    }
}
