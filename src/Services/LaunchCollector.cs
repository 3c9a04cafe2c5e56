using System.Windows.Threading;

namespace LookAtThis.Services;

/// <summary>
/// Collects the launches that arrive in a burst.
///
/// A Shift-click on several images in Explorer starts as many processes, with no
/// explicit group. Without this, each one becomes its own «folder».
/// </summary>
public sealed class LaunchCollector
{
    private readonly DispatcherTimer _quiet;
    private readonly List<string> _pending = [];

    public event Action<IReadOnlyList<string>>? BatchReady;

    public LaunchCollector(TimeSpan quietPeriod)
    {
        _quiet = new DispatcherTimer { Interval = quietPeriod };
        _quiet.Tick += (_, _) => Flush();
    }

    public void Add(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        _pending.Add(path);
        // Restarting the timer on each path delays the flush until the quiet period passes with no
        // new launch.
        _quiet.Stop();
        _quiet.Start();
    }

    public void Flush()
    {
        _quiet.Stop();
        if (_pending.Count == 0)
            return;

        // A copy is handed over so that handlers may call Add without touching the list they
        // receive.
        var batch = _pending.ToList();
        _pending.Clear();
        BatchReady?.Invoke(batch);
    }
}
