using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Playback;
using MediaPlayer = Windows.Media.Playback.MediaPlayer;
using WinVideoFrame = Windows.Media.VideoFrame;

namespace LookAtThis.Services;

/// <summary>
/// Video playback through Windows.Media.Playback, with every frame copied into a
/// bitmap the rest of the viewer can treat like an image. Frames are copied
/// GPU-to-GPU into a Direct3D surface already scaled to the display cap, and only
/// then read back once into the bitmap.
/// </summary>
public sealed partial class VideoPlayer : IDisposable
{
    /// <summary>
    /// Forces every player muted regardless of its own setting.
    /// </summary>
    internal static bool ForceMute { get; set; }

    /// <summary>Raised on the UI thread once dimensions and duration are known.</summary>
    public event Action? Opened;

    /// <summary>
    /// Raised once per decoded frame, on the UI thread, after the frame has been
    /// written into the display bitmap.
    /// </summary>
    public event Action<WriteableBitmap>? FrameShown;

    /// <summary>
    /// Raised, on the UI thread, when the video fails to open or stream (corrupt
    /// or unsupported file) so the host can take the same "couldn't be loaded"
    /// path a still image failure does instead of leaving a stale display up.
    /// </summary>
    public event Action<string>? Failed;

    public bool IsOpen { get; private set; }
    /// <summary>True when the opened stream has at least one audio track.</summary>
    public bool HasAudio { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public TimeSpan Duration { get; private set; }
    /// <summary>
    /// Reads the live session position once open, and reports zero before opening or after
    /// disposal, so Skip and the progress display never touch a torn-down player.
    /// </summary>
    public TimeSpan Position => IsOpen && !_disposed ? _player.PlaybackSession.Position : TimeSpan.Zero;
    /// <summary>The current decoded frame, already at display scale.</summary>
    public WriteableBitmap? Frame => _bitmap;
    /// <summary>True while playing, independently of whether a frame is on screen yet.</summary>
    public bool IsPlaying { get; private set; } = true;
    /// <summary>
    /// Fires at most every 1.2 seconds with a small downscaled copy of the current
    /// frame, so the host can glow a backdrop from the picture.
    /// </summary>
    public event Action<BitmapSource>? HaloChanged;

    private const int HaloWidth = 32;
    private static readonly TimeSpan HaloEvery = TimeSpan.FromSeconds(1.2);
    private DateTime _lastHalo = DateTime.MinValue;

    public void Play()
    {
        if (_disposed) return;
        IsPlaying = true;
        // Before opening only the intent is recorded; OnOpened starts playback if IsPlaying is
        // still true then.
        if (IsOpen) _player.Play();
    }

    public void Pause()
    {
        if (_disposed) return;
        IsPlaying = false;
        if (IsOpen) _player.Pause();
    }

    public void Toggle()
    {
        if (IsPlaying) Pause(); else Play();
    }

    /// <summary>Relative-time seek, delegating the bounds to the absolute one.</summary>
    public void Skip(TimeSpan by) => Seek(Position + by);

    /// <summary>
    /// Absolute seek, clamped to the stream (clips that report a zero duration
    /// have no upper bound). Ignored before the stream opens.
    /// </summary>
    public void Seek(TimeSpan at)
    {
        if (!IsOpen || _disposed) return;
        // With no known duration the upper bound is the requested time itself, so only negative
        // times get clamped.
        TimeSpan end = Duration > TimeSpan.Zero ? Duration : at;
        _player.PlaybackSession.Position =
            at < TimeSpan.Zero ? TimeSpan.Zero : at > end ? end : at;
    }

    public void SeekFraction(double fraction) =>
        Seek(TimeSpan.FromTicks((long)(Duration.Ticks * Math.Clamp(fraction, 0, 1))));

    public bool IsMuted
    {
        get => _muted;
        set
        {
            _muted = value;
            // ForceMute wins over the per-player setting, but _muted keeps the requested value for
            // when the getter is read.
            if (!_disposed) _player.IsMuted = value || ForceMute;
        }
    }

    /// <summary>
    /// A HaloWidth-wide downscaled copy of the whole frame, keeping its aspect
    /// ratio, sampled from the pixels CopyToBuffer just filled.
    /// </summary>
    private BitmapSource? Halo()
    {
        if (_cpuFrame is null)
        {
            return null;
        }
        int fw = _cpuFrame.SoftwareBitmap.PixelWidth;
        int fh = _cpuFrame.SoftwareBitmap.PixelHeight;
        // The halo height keeps the frame's aspect ratio, e.g. a 1920x1080 frame gives 32x18; it
        // is at least 1.
        int h = Math.Max(1, (int)Math.Round(HaloWidth * (double)fh / fw));
        var thumbnail = new byte[HaloWidth * h * 4];
        for (int dy = 0; dy < h; dy++)
        {
            // Nearest-neighbour sampling; the Min keeps rounding from stepping past the last row
            // or column.
            int sy = Math.Min(fh - 1, dy * fh / h);
            for (int dx = 0; dx < HaloWidth; dx++)
            {
                int sx = Math.Min(fw - 1, dx * fw / HaloWidth);
                Buffer.BlockCopy(_pixels, (sy * fw + sx) * 4, thumbnail, (dy * HaloWidth + dx) * 4, 4);
            }
        }
        var image = BitmapSource.Create(HaloWidth, h, 96, 96,
            PixelFormats.Pbgra32, null, thumbnail, HaloWidth * 4);
        // Frozen so the bitmap built on the worker thread can be handed to the UI thread.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Frozen copy of the current frame, so nothing aliases the live bitmap.
    /// </summary>
    public BitmapSource? Snapshot()
    {
        if (_bitmap is null)
        {
            return null;
        }
        // Clone copies the pixels, so later WritePixels calls do not change the snapshot.
        var clone = _bitmap.Clone();
        clone.Freeze();
        return clone;
    }

    /// <summary>Direct3D 11 device plumbing needed to build a surface-backed frame.</summary>
    private static class Direct3D
    {
        [DllImport("d3d11.dll")]
        private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software,
            uint flags, nint featureLevels, uint featureLevelCount, uint sdkVersion,
            out nint device, out int featureLevel, out nint context);

        [DllImport("d3d11.dll")]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

        private const int HardwareDriver = 1;
        /// <summary>
        /// Surfaces in B8G8R8A8 format require BGRA support on the device.
        /// </summary>
        private const uint BgraSupport = 0x20;
        private const uint SdkVersion = 7;
        private static readonly Guid DxgiDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");

        public static IDirect3DDevice CreateDevice()
        {
            Marshal.ThrowExceptionForHR(D3D11CreateDevice(
                nint.Zero, HardwareDriver, nint.Zero, BgraSupport,
                nint.Zero, 0, SdkVersion, out nint device, out _, out nint context));
            try
            {
                Guid iid = DxgiDevice;
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, in iid, out nint dxgiDevice));
                try
                {
                    Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out nint graphicsDevice));
                    try
                    {
                        // FromAbi takes its own reference, so the raw pointer is released below,
                        // as are the intermediate D3D and DXGI interfaces.
                        return WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(graphicsDevice);
                    }
                    finally
                    {
                        Marshal.Release(graphicsDevice);
                    }
                }
                finally
                {
                    Marshal.Release(dxgiDevice);
                }
            }
            finally
            {
                Marshal.Release(context);
                Marshal.Release(device);
            }
        }
    }
}
