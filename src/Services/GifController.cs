/*
 * Decodes a GIF with WPF's GifBitmapDecoder, composites each frame onto a persistent Bgra32 canvas
 * using its offset, transparency and disposal code, and plays the result through a dispatcher
 * timer. GifFrames is sequential: ComposeNext draws each frame over whatever earlier frames left,
 * so frames must be produced in order, and Reset rewinds to frame 0. GifPlayer runs a background
 * thread that opens its own GifFrames, publishes the frame count and delays, then fills a
 * lock-guarded array of frozen bitmaps, starting near the current position. Timer ticks on the
 * dispatcher thread read that array, showing a frame when it is present and polling when it is
 * not. Whether every frame stays in memory or only a window around the position is decided once,
 * by comparing width × height × 4 × count with the byte budget.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LookAtThis.Services;

/// <summary>
/// Décode un GIF image par image en reconstituant les disposals (restore previous,
/// restore background).
/// </summary>
public sealed class GifFrames : IDisposable
{
    /// <summary>
    /// Left, Top, Width and Height place the frame on the logical screen. Disposal is acted on only
    /// for 2 (clear the rectangle after showing) and 3 (restore the canvas saved before drawing);
    /// any other value leaves the drawn pixels in place.
    /// </summary>
    private readonly record struct FrameInfo(int Left, int Top, int Width, int Height, int DelayMs, int Disposal);

    // GifBitmapDecoder lit le stream à la demande : il doit rester ouvert jusqu'au Dispose.
    private readonly FileStream _stream;
    private readonly GifBitmapDecoder _decoder;
    private readonly FrameInfo[] _frames;
    private readonly byte[] _canvas; // Bgra32 non pré-multiplié, dans l'ordre mémoire
    /// <summary>
    /// Canvas copy taken before a disposal-3 frame is drawn and copied back once the frame has been
    /// snapshotted; Reset drops it.
    /// </summary>
    private byte[]? _saved;
    private const int MinimumDelayMs = 20;
    public int Width { get; }
    public int Height { get; }
    public int Count => _frames.Length;
    public int Position { get; private set; }
    /// <summary>
    /// DelayMs is already converted to milliseconds and floored by Read.
    /// </summary>
    public TimeSpan Delay(int index) => TimeSpan.FromMilliseconds(_frames[index].DelayMs);
    public TimeSpan Duration => TimeSpan.FromMilliseconds(_frames.Sum(f => f.DelayMs));

    /// <summary>
    /// Metadata for every frame is read eagerly, so Count, Delay and Duration need no pixel
    /// decoding; pixels are decoded only when Draw runs.
    /// </summary>
    private GifFrames(string path)
    {
        // The sharing flags let other processes rewrite or delete the file while it is held open.
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                 FileShare.Read | FileShare.Write | FileShare.Delete);
        try
        {
            _decoder = new GifBitmapDecoder(_stream,
                                            BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                                            BitmapCacheOption.None);
            _frames = _decoder.Frames.Select(Read).ToArray();
            if (_frames.Length == 0) throw new InvalidDataException("GIF sans image");
            var picture = Query(_decoder.Metadata, "/logscrdesc/Width");
            // With no logical screen width (Query gives 0), the canvas spans to the rightmost
            // frame edge: frames at Left 0 width 50 and Left 30 width 40 give 70.
            Width = picture > 0 ? picture : _frames.Max(f => f.Left + f.Width);
            var picture2 = Query(_decoder.Metadata, "/logscrdesc/Height");
            Height = picture2 > 0 ? picture2 : _frames.Max(f => f.Top + f.Height);
            _canvas = new byte[Width * Height * 4];
        }
        catch
        {
            // The stream is closed before rethrowing, since Dispose can never run on an object
            // whose constructor failed.
            _stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Any failure while opening or decoding returns null instead of throwing.
    /// </summary>
    public static GifFrames? Open(string path)
    {
        try { return new GifFrames(path); }
        catch { return null; }
    }

    /// <summary>
    /// Composites only frame 0 and disposes the decoder on return.
    /// </summary>
    public static BitmapSource? First(string path)
    {
        using var gif = Open(path);
        return gif?.ComposeNext();
    }

    /// <summary>Frame suivante composite et figée, cyclique.</summary>
    public BitmapSource ComposeNext()
    {
        if (Position == 0) Array.Clear(_canvas); // un GIF reboucle par un clear
        var frame = _frames[Position];
        // Saving before drawing means the later restore undoes exactly this frame's pixels.
        if (frame.Disposal == 3) _saved = (byte[])_canvas.Clone();
        Draw(_decoder.Frames[Position], frame);
        var result = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgra32,
                                         null, _canvas, Width * 4);
        // Frozen, so the bitmap can be used on threads other than the one that composed it.
        result.Freeze();
        // Disposal 2 zeroes only this frame's rectangle, making it transparent, not the whole
        // canvas.
        if (frame.Disposal == 2) ClearRect(frame);
        else if (frame.Disposal == 3 && _saved != null)
            Buffer.BlockCopy(_saved, 0, _canvas, 0, _canvas.Length);
        // After the last frame Position wraps to 0, and the next call starts from a cleared
        // canvas.
        Position = (Position + 1) % _frames.Length;
        return result;
    }

    /// <summary>
    /// The canvas is left as is here; the next ComposeNext clears it because Position is 0.
    /// </summary>
    public void Reset() { Position = 0; _saved = null; }

    /// <summary>
    /// Converts the frame to Bgra32, then copies it pixel by pixel to (Left, Top), skipping pixels
    /// outside the canvas and pixels whose alpha is 0.
    /// </summary>
    private void Draw(BitmapFrame frame, FrameInfo info)
    {
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth, height = converted.PixelHeight;
        var pixels = new byte[width * height * 4];
        converted.CopyPixels(pixels, width * 4, 0);
        for (int y = 0; y < height; y++)
        {
            int targetY = info.Top + y;
            // The unsigned cast rejects negative and too-large rows in one test, because -1
            // becomes a huge uint.
            if ((uint)targetY >= Height) continue;
            for (int x = 0; x < width; x++)
            {
                int targetX = info.Left + x;
                if ((uint)targetX >= Width) continue;
                // Byte offset into the source: x 3, y 2 in a 10-pixel-wide frame gives (2*10+3)*4
                // = 92.
                int i = (y * width + x) * 4;
                if (pixels[i + 3] == 0) continue; // transparent : on reste sur le décor du dessous
                Buffer.BlockCopy(pixels, i, _canvas, (targetY * Width + targetX) * 4, 4);
            }
        }
    }

    private void ClearRect(FrameInfo info)
    {
        // The rectangle is clipped to the canvas; a frame lying wholly outside it gives empty
        // ranges and clears nothing.
        int top = Math.Max(0, info.Top), bottom = Math.Min(Height, info.Top + info.Height);
        int left = Math.Max(0, info.Left), right = Math.Min(Width, info.Left + info.Width);
        for (int y = top; y < bottom; y++)
            if (right > left)
                Array.Clear(_canvas, (y * Width + left) * 4, (right - left) * 4);
    }

    private static FrameInfo Read(BitmapFrame frame)
    {
        var metadata = frame.Metadata as BitmapMetadata;
        // A stored 5 becomes 50 ms; a value under 20 ms, including 0 or a missing delay, becomes
        // 100 ms (stored 1 gives 10, so it is replaced).
        int delay = Query(metadata, "/grctlext/Delay") * 10; // centièmes
        return new FrameInfo(
            Query(metadata, "/imgdesc/Left"), Query(metadata, "/imgdesc/Top"),
            Query(metadata, "/imgdesc/Width") is var w && w > 0 ? w : frame.PixelWidth,
            Query(metadata, "/imgdesc/Height") is var h && h > 0 ? h : frame.PixelHeight,
            delay < MinimumDelayMs ? DefaultDelayMs : delay,
            Query(metadata, "/grctlext/Disposal"));
    }

    private const int DefaultDelayMs = 100;

    /// <summary>
    /// The listed integer types come back as int; a missing key, any other type, or a query that
    /// throws yields 0, which callers treat as absent.
    /// </summary>
    private static int Query(ImageMetadata? metadata, string query)
    {
        try
        {
            var value = (metadata as BitmapMetadata)?.GetQuery(query);
            return value switch
            {
                ushort u => u,
                byte b => b,
                int i => i,
                uint u => (int)u,
                _ => 0,
            };
        }
        catch { return 0; }
    }

    /// <summary>
    /// Only the stream is closed; the decoder reads from it, so the object is unusable afterwards.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}

/// <summary>
/// Lecture à mémoire budgétée : sous le budget, toutes les frames composites restent
/// en RAM ; au-delà, une fenêtre glissante avance avec la lecture. Aucune limite de
/// nombre de frames.
/// </summary>
public sealed class GifPlayer : IDisposable
{
    /// <summary>
    /// 400 MiB. Instances read Budget when they are constructed unless a budget is passed in.
    /// </summary>
    private const long DefaultBudget = 400L * 1024 * 1024;
    internal static long Budget { get; set; } = DefaultBudget;

    private readonly Dispatcher _dispatcher;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Guards _frames, _delays and _keepAll, which both the worker and the dispatcher thread touch.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    private readonly System.Threading.Thread _worker;
    private readonly System.Threading.AutoResetEvent _wake = new(false);
    /// <summary>
    /// Slot i holds composed frame i, or null if it is not decoded yet or was evicted; the worker
    /// swaps in a full-length array once.
    /// </summary>
    private BitmapSource?[] _frames = Array.Empty<BitmapSource>();
    private TimeSpan[] _delays = Array.Empty<TimeSpan>();
    private readonly string _path;
    private readonly long _budget;
    private bool _keepAll;
    /// <summary>
    /// Volatile so the worker loop sees Dispose's flag without taking the lock.
    /// </summary>
    private volatile bool _stopped;
    private int _position;
    /// <summary>
    /// Frame the UI is waiting for because it was not decoded yet; Tick shows it once it arrives.
    /// </summary>
    private int? _pending;
    /// <summary>
    /// Clock time at which the next frame is due. Advancing it by each delay, rather than
    /// restarting from now, keeps the timing from drifting.
    /// </summary>
    private TimeSpan _due;

    public int Count { get; private set; }
    public int Position => _position;
    /// <summary>
    /// Starts true, so playback begins as soon as the frame count is published.
    /// </summary>
    public bool IsPlaying { get; private set; } = true;
    internal bool KeepsAll => _keepAll;

    /// <summary>Levé quand le nombre de frames et leurs délais sont connus.</summary>
    public event Action? Ready;

    public event Action<BitmapSource>? FrameShown;

    /// <summary>
    /// Starts the worker at once; until the worker's posted callback sets Count, every control
    /// method does nothing.
    /// </summary>
    public GifPlayer(string path, Dispatcher dispatcher, long? budget = null)
    {
        _path = path;
        _budget = budget ?? Budget;
        _dispatcher = dispatcher;
        // Bound to the given dispatcher, so Tick and FrameShown run on its thread.
        _timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Render, dispatcher);
        _timer.Tick += (_, _) => Tick();
        _worker = new System.Threading.Thread(Work) { IsBackground = true, Name = "GIF" };
        _worker.Start();
    }

    public void Play()
    {
        // The due time restarts from now, using the current frame's delay.
        if (Count < 2 || IsPlaying) return;
        IsPlaying = true;
        _due = _clock.Elapsed + _delays[_position];
        Schedule();
    }

    public void Pause()
    {
        IsPlaying = false;
        _timer.Stop();
    }

    public void Toggle()
    {
        if (IsPlaying) Pause(); else Play();
    }

    public void Step(int delta)
    {
        if (Count < 2) return;
        Pause();
        // The double modulo wraps both ways: Count 10, position 0, delta -1 gives (-1 % 10 + 10) %
        // 10 = 9.
        Seek(((_position + delta) % Count + Count) % Count);
    }

    public void Seek(int index)
    {
        if (Count < 2) return;
        index = Math.Clamp(index, 0, Count - 1);
        var ready = TryGet(index);
        if (ready != null) { Show(index, ready); _pending = null; }
        else
        {
            // Frame pas encore décodée : on la vise et le décodeur s'y rend en priorité.
            _position = index;
            _pending = index;
            // Moving _position first makes the worker's scan, which starts from _position, reach
            // the target first.
            Nudge();
            // Paused or not, the timer polls until the frame is decoded, then shows it.
            Retry();
        }
        if (IsPlaying)
        {
            _due = _clock.Elapsed + _delays[index];
            Schedule();
        }
    }

    private void Tick()
    {
        _timer.Stop();
        if (_stopped || Count < 2) return;
        if (_pending is { } wanted)
        {
            var frame = TryGet(wanted);
            if (frame == null) { Retry(); return; }
            Show(wanted, frame);
            _pending = null;
            if (IsPlaying) { _due = _clock.Elapsed + _delays[wanted]; Schedule(); }
            return;
        }
        if (!IsPlaying) return;
        var next = (_position + 1) % Count;
        var upcoming = TryGet(next);
        // If the next frame is not ready, the current one stays on screen and the timer polls
        // instead of skipping ahead.
        if (upcoming == null) { _pending = next; Retry(); return; }
        Show(next, upcoming);
        // For example, due 100 ms, now 350 ms, delay 50: the due time would be 150, so it is reset
        // to 400.
        _due += _delays[next];
        if (_due < _clock.Elapsed) _due = _clock.Elapsed + _delays[next]; // en retard : pas de rafale
        Schedule();
    }

    private void Show(int index, BitmapSource frame)
    {
        _position = index;
        Nudge();
        FrameShown?.Invoke(frame);
    }

    private void Schedule()
    {
        if (_stopped) return;
        var remaining = _due - _clock.Elapsed;
        // At least 1 ms, so an overdue frame shows on the next tick.
        _timer.Interval = remaining > TimeSpan.FromMilliseconds(1) ? remaining : TimeSpan.FromMilliseconds(1);
        _timer.Start();
    }

    private void Retry()
    {
        _timer.Interval = TimeSpan.FromMilliseconds(RetryInterval);
        _timer.Start();
    }

    private BitmapSource? TryGet(int index)
    {
        // The length check covers the empty array used before the worker publishes.
        lock (_gate) return index < _frames.Length ? _frames[index] : null;
    }

    private void Nudge() => _wake.Set();

    /// <summary>
    /// Décode au plus tôt la frame qui sera affichée ensuite, puis prend de l'avance
    /// sur la lecture. Chaque décodage est publié sitôt prêt.
    /// </summary>
    private void Work()
    {
        // The worker owns a separate decoder and stream, disposed when this method returns.
        using var frames = GifFrames.Open(_path);
        // With fewer than two frames nothing is published, so Count stays 0 and Ready never fires.
        if (frames == null || frames.Count < 2 || _stopped) return;

        var decoded = new BitmapSource[frames.Count];
        var delays = Enumerable.Range(0, frames.Count).Select(frames.Delay).ToArray();
        // A 500×400 frame takes 800,000 bytes: 100 frames (80 MB) fit the default budget and are
        // all kept, while 600 frames (480 MB) use the sliding window.
        var keepAll = (long)frames.Width * frames.Height * 4 * frames.Count <= _budget;
        lock (_gate)
        {
            _frames = decoded;
            _delays = delays;
            _keepAll = keepAll;
        }
        // Count, _due and Ready are set on the dispatcher thread, where the timer logic reads
        // them.
        _dispatcher.BeginInvoke(() =>
        {
            if (_stopped) return;
            Count = decoded.Length;
            _due = _clock.Elapsed + delays[0];
            Ready?.Invoke();
            if (IsPlaying) Schedule();
        });

        while (!_stopped)
        {
            var index = NextMissing(frames.Count);
            if (index == null)
            {
                if (keepAll) return; // tout est décodé et rien n'est évincé
                // sinon une seek ou la lecture peut rendre quelque chose à décoder
                _wake.WaitOne(IdleWait);
                continue;
            }
            // Compositing only moves forward, so an earlier target means starting again from 0.
            if (index.Value < frames.Position) frames.Reset(); // reboucle : refaire depuis 0
            while (!_stopped && frames.Position != index.Value)
            {
                int before = frames.Position;
                var frame = frames.ComposeNext();
                // Frames composed on the way to the target are kept if they fall inside the
                // window.
                if (Wanted(before)) Store(before, frame);
            }
            if (_stopped) return;
            int position = frames.Position;
            Store(position, frames.ComposeNext());
            // After each store, frames the window has moved past are dropped.
            Evict();
        }
    }

    private int? NextMissing(int count)
    {
        lock (_gate)
        {
            // Without keepAll, the window is the current frame plus 8 ahead, wrapping past the
            // end: position 95 of 100 checks 95–99, then 0–3.
            int window = _keepAll ? count : Math.Min(count, LookAhead + 1);
            for (int i = 0; i < window; i++)
            {
                int index = (_position + i) % count;
                if (_frames[index] is not { }) return index;
            }
            return null;
        }
    }

    private bool Wanted(int index)
    {
        lock (_gate)
        {
            if (_keepAll) return true;
            int count = _frames.Length;
            // Distances are taken modulo count in both directions. With 100 frames at position 98,
            // index 3 is 5 ahead and index 96 is 2 behind, so both are kept; index 90 is 8 behind
            // and 92 ahead, so it is not.
            int ahead = ((index - _position) % count + count) % count;
            int behind = ((_position - index) % count + count) % count;
            return ahead <= LookAhead || behind <= LookBehind;
        }
    }

    private void Store(int index, BitmapSource frame)
    {
        lock (_gate) if (index < _frames.Length) _frames[index] = frame;
    }

    private void Evict()
    {
        lock (_gate)
        {
            if (_keepAll) return;
            for (int i = 0; i < _frames.Length; i++)
                if (_frames[i] != null && !WantedUnlocked(i)) _frames[i] = null;
        }
    }

    /// <summary>
    /// Same test as Wanted, for callers that already hold _gate.
    /// </summary>
    private bool WantedUnlocked(int index)
    {
        int count = _frames.Length;
        int ahead = ((index - _position) % count + count) % count;
        int behind = ((_position - index) % count + count) % count;
        return ahead <= LookAhead || behind <= LookBehind;
    }

    /// <summary>
    /// Does not wait for the worker: the flag and the signal make it exit at its next check, and
    /// its using statement closes its decoder.
    /// </summary>
    public void Dispose()
    {
        _stopped = true;
        _timer.Stop();
        _wake.Set();
    }

    private const int LookAhead = 8;
    private const int LookBehind = 2;
    private const int RetryInterval = 15;
    private const int IdleWait = 200;
}
