using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows;

namespace LookAtThis.Services;

/// <summary>
/// Keeps one window for all launches: a later launch hands its path to the live instance over a
/// named pipe and exits, instead of opening a second window.
/// </summary>
/// <remarks>
/// Only <see cref="BringToFront"/> touches WPF, so the hand-over itself runs anywhere.
/// </remarks>
public static class SingleInstance
{
    /// <summary>
    /// Without a "Global\" prefix the mutex is per session, so each signed-in user has an instance.
    /// </summary>
    public const string MutexName = "LookAtThis.SingleInstance";

    /// <summary>
    /// Pipe names are machine-wide, so the user's name is part of it: launches of one user never
    /// reach another user's window. Tests set a name of their own.
    /// </summary>
    internal static string PipeName { get; set; } = $"LookAtThis.{Environment.UserName}";

    /// <summary>How long a launch waits for the live instance before opening its own window.</summary>
    private const int ConnectTimeoutMs = 500;

    private static CancellationTokenSource? _stop;

    /// <summary>
    /// Serves the pipe until <see cref="StopListening"/>. Each message is handed to
    /// <paramref name="arrived"/> through the synchronization context of the calling thread (the
    /// UI thread at start), or directly when there is none. An empty message, from a launch
    /// without a path, arrives as null: "show the window".
    /// </summary>
    public static void Listen(Action<string?> arrived)
    {
        var context = SynchronizationContext.Current;
        var stop = new CancellationTokenSource();
        _stop = stop;
        string name = PipeName;
        // The first pipe opens here, before Listen returns, so a launch right after it finds one;
        // the loop itself goes on off this thread.
        _ = Serve();

        async Task Serve()
        {
            var server = Open();
            while (true)
            {
                try
                {
                    await server.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    server.Dispose();
                    return;
                }
                catch (IOException)
                {
                    // A launch that hung up before it was taken: open anew for the next one.
                    server.Dispose();
                    server = Open();
                    continue;
                }

                // The next pipe opens before this one is read, so there is always one waiting:
                // three files opened together are three launches within milliseconds.
                var taken = server;
                server = Open();
                _ = Receive(taken);
            }
        }

        // Any number of instances, since a pipe still being read stays open beside the one
        // waiting for the next launch.
        NamedPipeServerStream Open() => new(name, PipeDirection.In,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        async Task Receive(NamedPipeServerStream server)
        {
            using var reader = new StreamReader(server, Encoding.UTF8);
            try
            {
                string message = await reader.ReadToEndAsync(stop.Token).ConfigureAwait(false);
                string? path = message.Length == 0 ? null : message;
                if (context is null)
                    arrived(path);
                else
                    context.Post(_ => arrived(path), null);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException)
            {
                // A launch that hung up half-way, or listening stopped: the message is dropped.
            }
        }
    }

    /// <summary>Ends the loop started by <see cref="Listen"/>; launches after this get no answer.</summary>
    public static void StopListening()
    {
        _stop?.Cancel();
        _stop = null;
    }

    /// <summary>
    /// Hands <paramref name="path"/> (null: "show the window") to the live instance, made full from
    /// this launch's working folder, since the live instance has a folder of its own. True when one
    /// took it; false after at most half a second when none listens, and the caller opens its own
    /// window.
    /// </summary>
    public static bool SendToLiveInstance(string? path)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(ConnectTimeoutMs);
            client.Write(Encoding.UTF8.GetBytes(path is null ? "" : Path.GetFullPath(path)));
            return true;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Brings the window up when another launch arrives. Windows does not let a background process
    /// take the focus, so Activate alone may only flash the taskbar button; switching Topmost on and
    /// off lifts the window above the others all the same.
    /// </summary>
    public static void BringToFront(Window window)
    {
        // RestoreWindow goes back to the state before minimising, so a maximised window stays
        // maximised.
        if (window.WindowState == WindowState.Minimized)
            SystemCommands.RestoreWindow(window);
        window.Show();
        window.Activate();
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }
}
