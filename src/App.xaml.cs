using System.Linq;
using System.Windows;
using LookAtThis.Models;
using LookAtThis.Services;

namespace LookAtThis;

/// <summary>
/// Owns the single process lifecycle: decides whether this one shows a window at
/// all (single-instance), keeps the shell entries registered, and hands path
/// arrivals to whichever window is on screen.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// How long the app waits for further selected items after the newest one
    /// before deciding the user has finished selecting.
    /// </summary>
    private static readonly System.TimeSpan SelectionQuietPeriod = System.TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Held for the life of the process, so later launches see firstInstance as false.
    /// </summary>
    private System.Threading.Mutex? _instanceLock;
    private LaunchCollector? _collector;
    private MainWindow? _window;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Handled before the instance lock is taken, so unregistering never shows a window and
        // never hands over to a running one.
        if (e.Args.Any(a => a.Equals("--unregister", System.StringComparison.OrdinalIgnoreCase)))
        {
            ShellIntegrationService.Unregister();
            var config = ConfigService.Load();
            config.ShellRegistered = false;
            ConfigService.Save(config);
            Shutdown();
            return;
        }

        _instanceLock = new System.Threading.Mutex(true, SingleInstance.MutexName, out bool firstInstance);

        // A later launch exits only if the live instance accepted its hand-over; if none was
        // accepted, this process goes on to open its own window.
        if (!firstInstance && HandOver(e.Args))
        {
            Shutdown();
            return;
        }

        // From here on, later launches hand their paths to this process.
        SingleInstance.Listen(OnLaunchFromElsewhere);
        EnsureShellIntegration();

        _collector = new LaunchCollector(SelectionQuietPeriod);
        _collector.BatchReady += OnSelectionComplete;

        // The window opens at once with this launch's paths alone; once the selection goes quiet,
        // Adopt replaces them with the whole batch. For example, three selected files give three
        // launches: the window first shows one file, then all three after the quiet period that
        // follows the last arrival.
        _window = new MainWindow(SeriesBuilder.Build(e.Args));
        _window.Show();

        // This launch's own paths join the collector, so that paths handed over
        // by other launches of the same selection end up in one batch.
        foreach (string path in e.Args)
        {
            _collector.Add(path);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SingleInstance.StopListening();
        _instanceLock?.Dispose();
        _instanceLock = null;
        base.OnExit(e);
    }

    /// <summary>
    /// Passes this invocation's paths to the instance that already has a window.
    /// No arguments still counts as arrival — it means "show the window".
    /// </summary>
    private static bool HandOver(string[] arguments)
    {
        if (arguments.Length == 0)
        {
            return SingleInstance.SendToLiveInstance(null);
        }

        // The hand-over counts as accepted if any one path got through.
        bool accepted = false;
        foreach (string path in arguments)
        {
            // "|=" rather than "||", so every path is still sent after one has been accepted.
            accepted |= SingleInstance.SendToLiveInstance(path);
        }

        return accepted;
    }

    private void OnLaunchFromElsewhere(string? path)
    {
        // Listening starts before the window exists, so a path arriving in that gap is dropped
        // rather than collected.
        if (_window is null)
        {
            // The window is not constructed yet.
            return;
        }

        if (path is not null)
        {
            _collector?.Add(path);
        }

        SingleInstance.BringToFront(_window);
    }

    private void OnSelectionComplete(System.Collections.Generic.IReadOnlyList<string> paths)
    {
        _window?.Adopt(SeriesBuilder.Build(paths));
    }

    /// <summary>
    /// Guarantees the shell integration is in place. Skipped in a development build,
    /// whose output directory is not a stable home to put a path into the registry.
    /// Failures are swallowed — integration trouble must never keep the window from
    /// opening.
    /// </summary>
    private static void EnsureShellIntegration()
    {
        if (AppInfo.IsDevelopmentBuild)
        {
            return;
        }

        try
        {
            AppConfig config = ConfigService.Load();

            if (!config.ShellRegistered)
            {
                ShellIntegrationService.Register();
                config.ShellRegistered = true;
                ConfigService.Save(config);
                // Just registered, so the stale-path repair is skipped.
                return;
            }

            // The executable may have been moved since the integration was registered.
            ShellIntegrationService.RepairIfStale();
        }
        catch
        {
            // Swallowed: integration trouble never keeps the window from opening.
        }
    }
}
