/*
 * Declares a watcher whose Start hands out disposable timers reporting elapsed time, plus a total.
 */
namespace Cyverex.ServiceManager.Common.Contracts;

public interface ITimer : IDisposable
{
    TimeSpan Elapsed { get; }
    int ElapsedMs { get; }
}

public interface ITimeWatcher
{
    ITimer Start();
    TimeSpan TotalElapsed { get; }
}
