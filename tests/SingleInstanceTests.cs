/*
 * Checks the named-pipe link that hands a launch's path to an instance that is already running.
 * Listen registers a callback, SendToLiveInstance reports whether a listener took the message, and
 * StopListening ends the listening. PipeName is static, so every test gets a unique pipe and
 * Dispose restores the old name after listening has stopped.
 */
using System.Collections.Concurrent;
using LookAtThis.Services;
using Xunit;

namespace LookAtThis.Tests;

public sealed class SingleInstanceTests : IDisposable
{
    /// <summary>
    /// This is read before the constructor replaces the name, so it holds the real pipe name.
    /// </summary>
    private readonly string _saved = SingleInstance.PipeName;

    // A pipe of its own, so a LookAtThis running on the same machine is never reached.
    public SingleInstanceTests() => SingleInstance.PipeName = $"LookAtThis.Tests.{Guid.NewGuid():N}";

    public void Dispose()
    {
        // The listener is stopped first, while PipeName still names the pipe it is serving.
        SingleInstance.StopListening();
        SingleInstance.PipeName = _saved;
    }

    [Fact]
    public void A_sent_path_reaches_the_listener_full_and_an_empty_send_arrives_as_null()
    {
        // The callback runs on another thread; a BlockingCollection lets the test wait for each
        // arrival with a timeout.
        using var arrivals = new BlockingCollection<string?>();
        SingleInstance.Listen(arrivals.Add);

        // The accented letters and spaces must come through unchanged.
        Assert.True(SingleInstance.SendToLiveInstance("/photos/été 2024/a b.jpg"));
        Assert.True(arrivals.TryTake(out var path, TimeSpan.FromSeconds(5)));
        Assert.Equal("/photos/été 2024/a b.jpg", path);

        // A path typed relative to the launch's folder arrives made full from that folder.
        Assert.True(SingleInstance.SendToLiveInstance("a b.jpg"));
        Assert.True(arrivals.TryTake(out var relative, TimeSpan.FromSeconds(5)));
        // Sender and listener share this process, so the current directory is the launch folder
        // here.
        Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "a b.jpg"), relative);

        // Sending null is a plain request to show the running window, and it must arrive as null.
        Assert.True(SingleInstance.SendToLiveInstance(null));
        Assert.True(arrivals.TryTake(out var show, TimeSpan.FromSeconds(5)));
        Assert.Null(show);
    }

    [Fact]
    public void With_nothing_listening_the_send_answers_false_soon()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();

        Assert.False(SingleInstance.SendToLiveInstance("/photos/a.jpg"));
        // The send must give up within three seconds when no pipe exists, so a first launch is not
        // held up.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(3));
    }
}
