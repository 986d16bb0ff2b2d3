namespace Cyverex.ServiceManager.Common
{
    /// <summary>
    /// A lock held on a name; disposing it frees the name for the next waiter.
    /// </summary>
    public interface INamedLock : IDisposable
    {
        string Name { get; }

        object Data { get; }
    }

    /// <summary>
    /// Serializes work by name inside the process: one holder per name at a time.
    /// </summary>
    public interface INamedLocker
    {
        Task<INamedLock> LockAsync(string name);

        Task<INamedLock> LockAsync(string name, CancellationToken token, object data = null);

        INamedLock TryLock(string name, object data = null);

        Task<NamedLockResult> TryLockAsync(string name, object data = null);
    }
}
