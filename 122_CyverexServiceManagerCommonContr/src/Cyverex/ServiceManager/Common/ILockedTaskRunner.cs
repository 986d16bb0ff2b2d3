namespace Cyverex.ServiceManager.Common
{
    /// <summary>
    /// Runs one task at a time; a second run waits until the first has finished or the service stops.
    /// </summary>
    public interface ILockedTaskRunner
    {
        bool IsRunning { get; }

        Task RunAsync(Func<Task> asyncMethod, CancellationToken cancellationToken = default);

        Task<T> RunAsync<T>(Func<Task<T>> asyncMethod, CancellationToken cancellationToken = default);
    }

    public interface ILockedTaskRunnerFactory
    {
        ILockedTaskRunner Create(string name = null);
    }
}
