using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LookAtThis.Models;
using LookAtThis.Services;

namespace LookAtThis;

// The window's start, the viewer, its panels and the keys.
public partial class MainWindow
{
    private readonly AppConfig _config;
    private readonly ImageLoader _loader = new();
    private readonly DispatcherTimer _legendTimer = new();
    private Series _series;
    private int _index;
    /// <summary>Counts the pictures asked for, so a decode that finishes after the next one was
    /// asked for is dropped.</summary>
    private int _viewGeneration;
    private LoadedImage? _current;
    private GifPlayer? _gif;
    private VideoPlayer? _video;
    private WindowState _stateBeforeFullScreen;
    /// <summary>Set when the window was closed while files were still moving: it closes once they
    /// have settled.</summary>
    private bool _closeWhenSettled;

    public MainWindow(Series series)
    {
        _config = ConfigService.Load();
        LocalizationService.SetLanguage(_config.Language.Length > 0 ? _config.Language : LocalizationService.DetectSystemLanguage());
        InitializeComponent();
        _series = series;
        _index = series.Start;
        _legendTimer.Tick += (_, _) => { _legendTimer.Stop(); UpdateLegend(); };
        _captionTimer.Tick += OnCaptionTimer;
        // The picker grows when its preview opens: its rounded clip follows.
        SortPicker.SizeChanged += (_, _) => ClipSortPicker();
        // Shown again by a new launch, the window stays open after all.
        IsVisibleChanged += (_, _) => { if (IsVisible) _closeWhenSettled = false; };
        Browser.FolderChosen += OnFolderChosen;
        Loaded += (_, _) => ShowCurrent();
    }

    /// <summary>Takes the series of a finished selection. The same picture of the same series
    /// changes nothing, so the window's own launch, which comes back as a batch, does not restart
    /// a playing video.</summary>
    public void Adopt(Series series)
    {
        if (series.Start == _index && series.Files.SequenceEqual(_series.Files, StringComparer.OrdinalIgnoreCase)) return;
        // The sort in progress is parked, as Enter would: its moves still land in it.
        if (_sorting) CloseGallery(false, true);
        _series = series;
        _index = series.Start;
        // The gallery's cursor goes to the adopted picture, not the one it was on.
        if (_galleryOpen) OpenGallery(null, CurrentPath);
        else ShowCurrent();
    }

    private string? CurrentPath => _index >= 0 && _index < _series.Files.Count ? _series.Files[_index] : null;

    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>The width pictures are decoded at: the screen's, not the file's.</summary>
    private int ViewCap => (int)Math.Max(800, ActualWidth * Dpi);

    private static bool IsGif(string path) => Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase);

    private static int IndexOf(IReadOnlyList<string> files, string path)
    {
        for (int i = 0; i < files.Count; i++)
            if (string.Equals(files[i], path, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private static ModifierKeys ReadModifiers() => Keyboard.Modifiers;

    // -------------------------------------------------------------
    // The viewer
    // -------------------------------------------------------------

    /// <summary>Decodes the current picture off the UI thread and shows it; its neighbours are
    /// decoded ahead, so stepping through the series does not wait.</summary>
    private void ShowCurrent()
    {
        StopPlayback();
        _current = null;
        int generation = ++_viewGeneration;
        UpdateLegend();
        UpdatePanel();
        if (CurrentPath is not { } path)
        {
            ViewImage.Source = null;
            HaloImage.Source = null;
            return;
        }
        int cap = ViewCap;
        Task.Run(() => _loader.Load(path, cap)).ContinueWith(load => Dispatcher.BeginInvoke(() =>
        {
            if (generation == _viewGeneration && !_galleryOpen)
                ShowLoaded(load.IsCompletedSuccessfully ? load.Result : null, path);
        }), TaskScheduler.Default);
        int count = _series.Files.Count;
        var neighbours = new[] { _index + 1, _index - 1 }
            .Select(i => _config.SeriesLoops ? (i % count + count) % count : i)
            .Where(i => i >= 0 && i < count && i != _index)
            .Select(i => _series.Files[i]);
        _loader.Prefetch(neighbours, cap);
    }

    private void ShowLoaded(LoadedImage? image, string path)
    {
        _current = image;
        ViewImage.Source = image?.Sharp;
        HaloImage.Source = image?.Halo;
        HaloImage.Opacity = _config.Halo switch
        {
            HaloStrength.Subtle => 0.25,
            HaloStrength.Medium => 0.45,
            HaloStrength.Strong => 0.7,
            _ => 0,
        };
        if (ImageFormats.IsVideo(path))
        {
            // The poster stays until the first frame arrives; a video with no poster still plays.
            _video = new VideoPlayer(path, Dispatcher, _config.VideoVolume, ViewCap);
            _video.FrameShown += frame => ViewImage.Source = frame;
            _video.HaloChanged += halo => HaloImage.Source = halo;
            _video.Failed += message => FlashLegend(LocalizationService.Get("str_Viewer_Failed", Path.GetFileName(path)), SortNoticeSeconds);
        }
        else if (image is null)
        {
            FlashLegend(LocalizationService.Get("str_Viewer_Failed", Path.GetFileName(path)), SortNoticeSeconds);
        }
        else if (IsGif(path))
        {
            _gif = new GifPlayer(path, Dispatcher);
            _gif.FrameShown += frame => ViewImage.Source = frame;
        }
    }

    /// <summary>Stops the viewer's GIF and video, which also lets go of their files.</summary>
    private void StopPlayback()
    {
        _gif?.Dispose();
        _gif = null;
        _video?.Dispose();
        _video = null;
    }

    /// <summary>Steps through the series; past either end it wraps when the series loops, else
    /// stays.</summary>
    private void Step(int delta)
    {
        int count = _series.Files.Count;
        if (count == 0) return;
        int next = _index + delta;
        if (_config.SeriesLoops) next = (next % count + count) % count;
        Go(next);
    }

    private void Go(int index)
    {
        if (index < 0 || index >= _series.Files.Count || index == _index) return;
        _index = index;
        // A notice about the picture left behind ends with it.
        _legendTimer.Stop();
        ShowCurrent();
    }

    /// <summary>F5: reads the folder again, starting at the picture on show.</summary>
    private void Reread()
    {
        string? at = _galleryOpen && _gallerySelected >= 0 && _gallerySelected < _galleryFiles.Count
            ? _galleryFiles[_gallerySelected]
            : CurrentPath;
        if (at is not null && File.Exists(at)) Adopt(SeriesBuilder.Build([at]));
        else if (_series.Folder.Length > 0) Adopt(SeriesBuilder.Build([_series.Folder]));
    }

    /// <summary>The legend: the file's name and its place in the series.</summary>
    private void UpdateLegend()
    {
        if (_legendTimer.IsEnabled) return;
        LegendText.Text = CurrentPath is { } path
            ? $"{Path.GetFileName(path)}   ·   {_index + 1} / {_series.Files.Count}"
            : LocalizationService.Get("str_Viewer_Empty");
    }

    /// <summary>Shows a notice in the legend for a few seconds, then the legend comes back. While
    /// the gallery covers the legend, the notice goes to the gallery's caption.</summary>
    private void FlashLegend(string text, double seconds)
    {
        if (_galleryOpen)
        {
            FlashGalleryCaption(text, seconds);
            return;
        }
        _legendTimer.Stop();
        LegendText.Text = text;
        _legendTimer.Interval = TimeSpan.FromSeconds(seconds);
        _legendTimer.Start();
    }

    // -------------------------------------------------------------
    // Panels and full screen
    // -------------------------------------------------------------

    /// <summary>F1: the information panel, on the gallery's cursor while the gallery is open.</summary>
    private void TogglePanel()
    {
        InfoPanel.Visibility = InfoPanel.IsVisible ? Visibility.Collapsed : Visibility.Visible;
        UpdatePanel();
    }

    private void UpdatePanel()
    {
        if (InfoPanel.Visibility != Visibility.Visible) return;
        var (files, index) = _galleryOpen ? (_galleryFiles, _gallerySelected) : (_series.Files, _index);
        if (index < 0 || index >= files.Count)
        {
            InfoName.Text = InfoSize.Text = InfoPlace.Text = "";
            return;
        }
        string path = files[index];
        var info = ImageFormats.IsVideo(path) ? VideoProbe.Read(path) : ImageHeader.Read(path);
        InfoName.Text = Path.GetFileName(path);
        InfoSize.Text = info.IsValid ? $"{info.DisplayWidth} × {info.DisplayHeight}" : "";
        InfoPlace.Text = $"{index + 1} / {files.Count}";
    }

    /// <summary>F2: the folders panel, opened on the series' folder (the drives when there is
    /// none).</summary>
    private void ToggleBrowser()
    {
        if (Browser.IsVisible)
        {
            Browser.Visibility = Visibility.Collapsed;
            return;
        }
        Browser.Visibility = Visibility.Visible;
        Browser.Open(_series.Folder);
    }

    /// <summary>A folder chosen in the panel opens in the panel and, when it holds pictures, in
    /// the window.</summary>
    private void OnFolderChosen(string folder)
    {
        Browser.Open(folder);
        var series = SeriesBuilder.Build([folder]);
        if (series.Files.Count > 0) Adopt(series);
    }

    private void ToggleFullScreen()
    {
        if (WindowStyle == WindowStyle.None)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = _stateBeforeFullScreen;
            return;
        }
        _stateBeforeFullScreen = WindowState;
        // Normal first: a window already maximized would keep the taskbar in view.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
    }

    // -------------------------------------------------------------
    // Keys
    // -------------------------------------------------------------

    /// <summary>Every key goes to the open picker, the sort, the gallery or the viewer, in that
    /// order. Alt combinations are left to the system, so Alt+F4 still closes the window.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.System) return;
        if (_sortPickerOpen)
        {
            // What the picker does not take is typed into the query.
            e.Handled = HandleSortPickerKey(e.Key);
            return;
        }
        // Ctrl or Shift alone only readies a combination, so the peek stays for Ctrl+Z or Shift+Down.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift) return;
        e.Handled = true;
        if (_sorting) HandleSortKey(e.Key);
        else if (_galleryOpen) HandleGalleryKey(e.Key);
        else HandleViewerKey(e.Key);
    }

    /// <summary>The letter that opened the picker arrives as text after the picker took the
    /// focus: it is swallowed, so the query starts empty.</summary>
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!_sortSwallowText) return;
        _sortSwallowText = false;
        e.Handled = true;
    }

    private void HandleViewerKey(Key key)
    {
        switch (key)
        {
            case Key.Left: Step(-1); break;
            case Key.Right: Step(1); break;
            case Key.Home: Go(0); break;
            case Key.End: Go(_series.Files.Count - 1); break;
            case Key.F1: TogglePanel(); break;
            case Key.F2: ToggleBrowser(); break;
            case Key.F3: OpenGallery(null, null); break;
            case Key.F4: OpenSort(); break;
            case Key.F5: Reread(); break;
            case Key.F or Key.F11: ToggleFullScreen(); break;
            case Key.P:
                _gif?.Toggle();
                _video?.Toggle();
                break;
            case Key.Escape when WindowStyle == WindowStyle.None: ToggleFullScreen(); break;
        }
    }

    // -------------------------------------------------------------
    // Closing
    // -------------------------------------------------------------

    /// <summary>Files still moving would be cut off by the end of the process: the window hides
    /// and closes once they have settled.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_sortPending == 0) return;
        e.Cancel = true;
        _closeWhenSettled = true;
        Hide();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        StopPlayback();
        StopClip();
        StopHoveredGif();
        StopPeekGif();
    }
}
