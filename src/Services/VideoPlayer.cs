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
public sealed class VideoPlayer : IDisposable
{
    public event Action? Opened;
    public event Action<string>? Failed;
    public event Action<WriteableBitmap>? FrameShown;
    public event Action<BitmapSource>? HaloChanged;
    public event Action? Ended;

    public bool IsOpen { get; private set; }
    /// <summary>
    /// Playing starts as true, so the video starts once opened unless Pause came first.
    /// </summary>
    public bool IsPlaying { get; private set; } = true;
    public bool HasAudio { get; private set; }
    internal int FramesShown { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public TimeSpan Duration { get; private set; }

    public TimeSpan Position => IsOpen && !_disposed ? _player.PlaybackSession.Position : TimeSpan.Zero;
    public WriteableBitmap? Frame => _bitmap;

    /// <summary>When set, every player stays muted.</summary>
    internal static bool ForceMute { get; set; }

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
    /// _busy is 0 or 1. Whoever sets it to 1 owns the GPU frames, either for a frame copy or for
    /// the release on disposal.
    /// </summary>
    int _busy;
    volatile bool _disposed;
    double _volume;
    bool _muted;

    public VideoPlayer(string path, Dispatcher dispatcher, double volume, int cap, bool loop = true)
    {
        _dispatcher = dispatcher;
        // Frames are never scaled below 320 pixels wide.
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
        // Player events may arrive on any thread. Anything the UI reads is set through the
        // dispatcher.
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
        // new Uri throws UriFormatException for a relative path, so the path must be absolute.
        _item = new MediaPlaybackItem(MediaSource.CreateFromUri(new Uri(path)));
        _player.Source = _item;
    }

    public void Play()
    {
        if (_disposed) return;
        IsPlaying = true;
        if (IsOpen) _player.Play();
    }
    public void Pause()
    {
        if (_disposed) return;
        IsPlaying = false;
        if (IsOpen) _player.Pause();
    }
    public void Toggle() { if (IsPlaying) Pause(); else Play(); }
    public void Skip(TimeSpan by) => Seek(Position + by);
    public void Seek(TimeSpan at)
    {
        if (!IsOpen || _disposed) return;
        // clamp into [0, Duration] when a positive duration is known
        var end = Duration > TimeSpan.Zero ? Duration : at;
        _player.PlaybackSession.Position = at < TimeSpan.Zero ? TimeSpan.Zero : at > end ? end : at;
    }
    public void SeekFraction(double fraction) =>
        Seek(TimeSpan.FromTicks((long)(Duration.Ticks * Math.Clamp(fraction, 0, 1))));

    public double Volume
    {
        get => _volume;
        // The clamped value is kept even after disposal, so the getter still answers.
        set { _volume = Math.Clamp(value, 0, 1); if (!_disposed) _player.Volume = _volume; }
    }
    public bool IsMuted
    {
        get => _muted;
        // ForceMute is read only here and in the constructor. Changing it later affects a player
        // only when IsMuted is next set.
        set { _muted = value; if (!_disposed) _player.IsMuted = value || ForceMute; }
    }

    void OnOpened()
    {
        if (_disposed) return;
        var session = _player.PlaybackSession;
        var nativeW = (int)session.NaturalVideoWidth;
        var nativeH = (int)session.NaturalVideoHeight;
        var length = session.NaturalDuration;
        var hasAudio = _item.AudioTracks.Count > 0;

        // Frames are only scaled down. For example, 3840×2160 with cap 1920 gives ratio 0.5 and
        // 1920×1080. Each side is at least 2 pixels.
        double ratio = nativeW > _cap ? (double)_cap / nativeW : 1;
        int w = Math.Max(2, (int)Math.Round(nativeW * ratio)), h = Math.Max(2, (int)Math.Round(nativeH * ratio));
        try
        {
            _device ??= Direct3D.CreateDevice();
            _gpuFrame = Windows.Media.VideoFrame.CreateAsDirect3D11SurfaceBacked(DirectXPixelFormat.B8G8R8A8UIntNormalized, w, h, _device);
            _cpuFrame = new Windows.Media.VideoFrame(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, w, h, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            // BGRA uses 4 bytes per pixel with no row padding, matching the Pbgra32 bitmap's
            // stride of w*4.
            _pixels = new byte[w * h * 4];
            // Dispose may land during allocation. If no frame holds _busy, the frames are freed
            // here. Otherwise the frame's finally frees them.
            if (_disposed && Interlocked.CompareExchange(ref _busy, 1, 0) == 0) { ReleaseGpu(); return; }   // dropped while allocating: don't leak
        }
        catch (Exception ex)
        { _dispatcher.BeginInvoke(() => { if (!_disposed) Failed?.Invoke(ex.Message); }); return; }

        _dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            // Width and Height report the native size, while the bitmap uses the scaled size.
            Width = nativeW; Height = nativeH; Duration = length; HasAudio = hasAudio;
            _bitmap = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
            IsOpen = true;
            Opened?.Invoke();
            if (IsPlaying) _player.Play();     // a Play() asked for before opening takes effect now
        });
    }

    async void OnFrame()
    {
        // Frames that arrive while a copy is in flight are dropped, not queued.
        if (_disposed || _gpuFrame is null || _cpuFrame is null || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // shared surface → staging frame → managed buffer → dispatcher-thread pixel write
            _player.CopyFrameToVideoSurface(_gpuFrame.Direct3DSurface);
            await _gpuFrame.CopyToAsync(_cpuFrame);
            if (_disposed) return;
            // The worker fills _pixels and the dispatcher reads it in WritePixels. Both run under
            // the same hold on _busy, so the next frame cannot overwrite the buffer mid-write.
            _cpuFrame.SoftwareBitmap.CopyToBuffer(_pixels.AsBuffer());
            // The thumbnail is built at most every 1.2 s, from the buffer just filled.
            BitmapSource? halo = DateTime.UtcNow - _lastHalo >= HaloEvery ? Halo() : null;
            if (halo is not null) _lastHalo = DateTime.UtcNow;
            // This is awaited rather than posted, so _busy stays set until the write is done. The
            // finally below then clears _busy, or releases the GPU frames after disposal.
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

    static readonly TimeSpan HaloEvery = TimeSpan.FromSeconds(1.2);
    const int HaloWidth = 32;
    DateTime _lastHalo = DateTime.MinValue;

    /// <summary>Nearest-pixel downscale of the current frame to a small frozen thumbnail.</summary>
    BitmapSource? Halo()
    {
        if (_cpuFrame is null) return null;
        int width = _cpuFrame.SoftwareBitmap.PixelWidth, height = _cpuFrame.SoftwareBitmap.PixelHeight;
        // The thumbnail is 32 pixels wide and keeps the aspect ratio. For example, a 1920×1080
        // frame gives 18 rows.
        var hw = Math.Max(1, (int)Math.Round(HaloWidth * (double)height / width));
        var strip = new byte[hw * HaloWidth * 4];
        for (int row = 0; row < hw; row++)
        {
            int y = Math.Min(height - 1, row * height / hw);
            for (int col = 0; col < HaloWidth; col++)
            {
                int x = Math.Min(width - 1, col * width / HaloWidth);
                // This assumes _pixels is tightly packed at the frame's width, as allocated in
                // OnOpened.
                Buffer.BlockCopy(_pixels, (y * width + x) * 4, strip, (row * HaloWidth + col) * 4, 4);
            }
        }
        var snap = BitmapSource.Create(HaloWidth, hw, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, strip, HaloWidth * 4);
        // Freezing lets a thumbnail made on a worker thread be used on the dispatcher thread.
        snap.Freeze();
        return snap;
    }

    public BitmapSource? Snapshot()
    {
        if (_bitmap is null) return null;
        // The frozen clone does not change with later frames and can cross threads.
        var snap = _bitmap.Clone();
        snap.Freeze();
        return snap;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Teardown errors are ignored so that the GPU release below is still reached.
        try { _player.Pause(); _player.Source = null; _player.Dispose(); _item.Source?.Dispose(); } catch { }
        // If a frame holds _busy, its finally sees _disposed and releases the frames. _busy then
        // stays 1, so no later frame starts.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) == 0) ReleaseGpu();   // no frame in flight — the rest frees itself
    }

    void ReleaseGpu()
    {
        try { _gpuFrame?.Dispose(); _cpuFrame?.Dispose(); _device?.Dispose(); } catch { }
        _gpuFrame = null; _cpuFrame = null; _device = null;
    }

    // A WinRT IDirect3DDevice built from a native Direct3D 11 device through two d3d11.dll exports.
    static class Direct3D
    {
        const int HardwareDriver = 1;                     // D3D_DRIVER_TYPE_HARDWARE
        const uint BgraSupport = 0x20;                    // required for the shared-surface copy paths
        const uint SdkVersion = 7;                        // D3D11_SDK_VERSION
        static readonly Guid DxgiDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");   // IDXGIDevice

        [System.Runtime.InteropServices.DllImport("d3d11.dll")]
        static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags,
            nint featureLevels, uint featureLevelCount, uint sdkVersion,
            out nint device, out int featureLevel, out nint context);

        [System.Runtime.InteropServices.DllImport("d3d11.dll")]
        static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

        public static IDirect3DDevice CreateDevice()
        {
            // hardware driver on the default adapter
            var hr = D3D11CreateDevice(0, HardwareDriver, 0, BgraSupport, 0, 0, SdkVersion, out var device, out _, out var context);
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);
            try
            {
                // The WinRT device is built from the DXGI interface, so the native device is
                // queried for it first.
                hr = System.Runtime.InteropServices.Marshal.QueryInterface(device, DxgiDevice, out var dxgi);
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);
                try
                {
                    hr = CreateDirect3D11DeviceFromDXGIDevice(dxgi, out var winrt);
                    System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);
                    try { return WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(winrt); }
                    finally { System.Runtime.InteropServices.Marshal.Release(winrt); }  // FromAbi AddRefed its own hold
                }
                finally { System.Runtime.InteropServices.Marshal.Release(dxgi); }
            }
            finally
            {
                // The immediate context is never used. Both native references are dropped once the
                // WinRT device holds its own.
                System.Runtime.InteropServices.Marshal.Release(context);
                System.Runtime.InteropServices.Marshal.Release(device);
            }
        }
    }
}
