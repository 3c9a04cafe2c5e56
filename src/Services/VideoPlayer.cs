/*
 * Plays one video file through a WinRT MediaPlayer in frame-server mode and copies each decoded
 * frame into a WPF WriteableBitmap. MediaPlayer raises its events on its own threads, so open,
 * failure, end and frame results are marshalled to the given Dispatcher before WPF state changes
 * or events fire. When the media opens, OnOpened sizes a GPU surface, a CPU frame and a pixel
 * buffer to the video scaled to the width cap. OnFrame then copies frames one at a time along that
 * chain into the bitmap. Dispose and an in-flight OnFrame use _busy to decide which of them frees
 * the Direct3D objects.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media;

namespace LookAtThis.Services;

/// <summary>
/// A real video, played inline: its own MediaPlayer writes frames into a WriteableBitmap.
/// WinRT MediaPlayer copies each frame through Direct3D 11 shared surfaces.
/// </summary>
public sealed partial class VideoPlayer : IDisposable
{
    public event Action? Ended;
    internal int FramesShown { get; private set; }

    readonly Dispatcher _dispatcher;
    readonly MediaPlayer _player;
    readonly MediaPlaybackItem _item;
    readonly int _cap;
    IDirect3DDevice? _device;
    Windows.Media.VideoFrame? _gpuFrame;
    Windows.Media.VideoFrame? _cpuFrame;
    WriteableBitmap? _bitmap;
    byte[] _pixels = Array.Empty<byte>();
    /// <summary>
    /// Holds 1 while a frame copy runs or after Dispose has claimed it, and 0 when idle; frames
    /// arriving while it is 1 are dropped rather than queued.
    /// </summary>
    int _busy;
    volatile bool _disposed;
    double _volume;
    bool _muted;

    public VideoPlayer(string path, Dispatcher dispatcher, double volume, int cap, bool loop = true)
    {
        _dispatcher = dispatcher;
        // The cap is raised to at least 320; videos narrower than the cap keep their own width.
        _cap = Math.Max(320, cap);
        _volume = volume;
        _player = new MediaPlayer
        {
            AutoPlay = false,
            IsLoopingEnabled = loop,
            IsVideoFrameServerEnabled = true,
            Volume = volume,
            IsMuted = ForceMute,
        };
        _player.MediaOpened += (_, _) => OnOpened();
        _player.MediaFailed += (_, e) => _dispatcher.BeginInvoke(() =>
        {
            if (!_disposed) Failed?.Invoke($"{e.Error} {e.ErrorMessage}".Trim());
        });
        _player.VideoFrameAvailable += (_, _) => OnFrame();
        _player.MediaEnded += (_, _) => _dispatcher.BeginInvoke(() =>
        {
            // looping restarts by itself, so this only fires when looping was switched off
            if (_disposed) return;
            IsPlaying = false;
            Ended?.Invoke();
        });
        // new Uri needs an absolute path, so a relative one throws here in the constructor.
        _item = new MediaPlaybackItem(MediaSource.CreateFromUri(new Uri(path)));
        _player.Source = _item;
    }

    public double Volume
    {
        get => _volume;
        // Values outside 0 to 1 are clamped, so 1.5 becomes 1; after Dispose only the stored value
        // changes.
        set { _volume = Math.Clamp(value, 0, 1); if (!_disposed) _player.Volume = _volume; }
    }
    void OnOpened()
    {
        if (_disposed) return;
        var session = _player.PlaybackSession;
        var nativeW = (int)session.NaturalVideoWidth;
        var nativeH = (int)session.NaturalVideoHeight;
        var length = session.NaturalDuration;
        var hasAudio = _item.AudioTracks.Count > 0;

        // Only width is capped: a 3840x2160 video with cap 1920 gets ratio 0.5 and 1920x1080
        // frames, while Width and Height still report the native size. Each side is at least 2.
        double ratio = nativeW > _cap ? (double)_cap / nativeW : 1;
        int w = Math.Max(2, (int)Math.Round(nativeW * ratio)), h = Math.Max(2, (int)Math.Round(nativeH * ratio));
        try
        {
            _device ??= Direct3D.CreateDevice();
            _gpuFrame = Windows.Media.VideoFrame.CreateAsDirect3D11SurfaceBacked(DirectXPixelFormat.B8G8R8A8UIntNormalized, w, h, _device);
            _cpuFrame = new Windows.Media.VideoFrame(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, w, h, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            // 4 bytes per pixel in BGRA order, which gives the w * 4 stride used when writing the
            // bitmap.
            _pixels = new byte[w * h * 4];
            // Dispose may land during allocation, after its own release: the frames just made are
            // freed here. No frame copy runs yet, since playback starts only once opened.
            if (_disposed) { ReleaseGpu(); return; }   // dropped while allocating: don't leak
        }
        catch (Exception ex)
        { _dispatcher.BeginInvoke(() => { if (!_disposed) Failed?.Invoke(ex.Message); }); return; }

        _dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            Width = nativeW; Height = nativeH; Duration = length; HasAudio = hasAudio;
            _bitmap = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
            IsOpen = true;
            Opened?.Invoke();
            if (IsPlaying) _player.Play();     // a Play() asked for before opening takes effect now
        });
    }

    async void OnFrame()
    {
        if (_disposed || _gpuFrame is null || _cpuFrame is null || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // shared surface → staging frame → managed buffer → dispatcher-thread pixel write
            _player.CopyFrameToVideoSurface(_gpuFrame.Direct3DSurface);
            await _gpuFrame.CopyToAsync(_cpuFrame);
            // Dispose may have run during the await; the finally then frees the GPU objects.
            if (_disposed) return;
            _cpuFrame.SoftwareBitmap.CopyToBuffer(_pixels.AsBuffer());
            // The halo is built off the dispatcher thread at most once per HaloEvery and handed
            // over with this frame.
            BitmapSource? halo = DateTime.UtcNow - _lastHalo >= HaloEvery ? Halo() : null;
            if (halo is not null) _lastHalo = DateTime.UtcNow;
            // Awaiting the dispatcher keeps _busy set until WritePixels has read _pixels, so the
            // next frame cannot overwrite the buffer mid-write.
            await _dispatcher.InvokeAsync(() =>
            {
                if (_disposed || _bitmap is null) return;
                _bitmap.WritePixels(new(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight), _pixels, _bitmap.PixelWidth * 4, 0);
                FramesShown++;
                FrameShown?.Invoke(_bitmap);
                if (halo is not null) HaloChanged?.Invoke(halo);
            });
        }
        catch { /* the player can be disposed mid-copy; the next frame lands fine */ }
        finally { if (_disposed) ReleaseGpu(); else Interlocked.Exchange(ref _busy, 0); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _player.Pause(); _player.Source = null; _player.Dispose(); _item.Source?.Dispose(); } catch { }
        // If a frame copy holds _busy, that copy's finally frees the GPU objects. Otherwise
        // Dispose takes _busy, so no later OnFrame starts, and frees them itself.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) == 0) ReleaseGpu();   // no frame in flight — the rest frees itself
    }

    void ReleaseGpu()
    {
        // Nulling the fields turns a second call, from OnOpened or OnFrame after Dispose, into a
        // no-op.
        try { _gpuFrame?.Dispose(); _cpuFrame?.Dispose(); _device?.Dispose(); } catch { }
        _gpuFrame = null; _cpuFrame = null; _device = null;
    }
}
