using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Common
{
    /// <summary>
    /// Result of a <see cref="INamedLockProvider.GetLockAsync(string, Func{Task{bool}}, TimeSpan, TimeSpan, CancellationToken)"/> request
    /// </summary>
    public class NamedLockResult
    {
        /// <summary>
        /// Will only be set by <see cref="INamedLockProvider.GetLockAsync(string, Func{Task{bool}}, TimeSpan, TimeSpan, CancellationToken)"/> if lock was obtained
        /// </summary>
        public INamedLock? Lock { get; set; }

        /// <summary>
        /// Will be set every time
        /// </summary>
        public object? OwnerData { get; set; }

        // the name of the lock that was requested
        public string Name { get; set; }
    }
}
