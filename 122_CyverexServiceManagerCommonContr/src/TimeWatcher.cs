/*
 * One stopwatch is shared by the watcher and every timer it starts: a timer notes the elapsed time
 * and starts the watch, and disposing it stops the watch, so TotalElapsed sums the timed spans,
 * e.g. 2 s then 3 s gives 5 s.
 */
using System.Diagnostics;

namespace Cyverex.ServiceManager.Common.Contracts;

public class TimeWatcher : ITimeWatcher
{
    private readonly Stopwatch watch = new();

    internal TimeWatcher()
    {
    }

    public static ITimeWatcher Create()
    {
        return new TimeWatcher();
    }

    public ITimer Start()
    {
        return new Timer(watch);
    }

    public TimeSpan TotalElapsed => watch.Elapsed;
}

internal class Timer : ITimer
{
    private readonly TimeSpan initialTime;

    internal Timer(Stopwatch watch)
    {
        initialTime = watch.Elapsed;
        this.watch = watch;
        this.watch.Start();
    }

    public void Dispose()
    {
        watch.Stop();
    }

    private readonly Stopwatch watch;

    public TimeSpan Elapsed => watch.Elapsed - initialTime;

    public int ElapsedMs => (int)Elapsed.TotalMilliseconds;
}
