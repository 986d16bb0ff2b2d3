/*
 * Provides async and non-blocking locks keyed by a string name, each name backed by its own
 * single-slot semaphore in a shared dictionary. NamedLocker creates the NamedSemaphore for a name
 * on first request. It counts every caller waiting on or holding that name in UseCount and removes
 * the entry when the count drops to zero, so idle names don't pile up. A successful attempt
 * returns a NamedLock, whose Dispose frees the slot and decrements the count through the releaser
 * callback; a failed or cancelled attempt only decrements. Data attached by the holder is stored
 * on the shared semaphore, which lets TryLockAsync report who owns a busy name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Common
{
    internal class NamedLock : INamedLock
    {
        /// <summary>
        /// Set to null on Dispose, so a second Dispose does not release the slot again and Data
        /// then reads null.
        /// </summary>
        private NamedSemaphore semaphore;

        internal NamedLock(NamedSemaphore semaphore, string name, object data)
        {
            this.semaphore = semaphore;
            // Stores the holder's data on the shared semaphore, overwriting whatever a previous
            // holder left there.
            this.semaphore.Data = data;
            Name = name;
        }

        public void Dispose()
        {
            semaphore?.Free();
            semaphore = null;
        }

        public string Name { get; }
        public object Data => semaphore?.Data;
    }

    internal class NamedSemaphore
    {
        /// <summary>
        /// Callback into NamedLocker that releases the slot and updates the dictionary under its
        /// lock.
        /// </summary>
        private readonly Action<NamedSemaphore> releaser;
        private readonly SemaphoreSlim native;

        internal NamedSemaphore(Action<NamedSemaphore> releaser, string name)
        {
            native = new SemaphoreSlim(1, 1);
            this.releaser = releaser;
            Name = name;
        }

        /// <summary>
        /// Number of callers waiting on or holding this name; changed only while NamedLocker holds
        /// selfLocker.
        /// </summary>
        internal int UseCount { get; set; }
        internal object Data { get; set; }
        internal string Name { get; set; }
        internal Task WaitAsync(System.Threading.CancellationToken cancellationToken) => native.WaitAsync(cancellationToken);
        internal bool IsLocked() => native.CurrentCount == 0;
        /// <summary>
        /// A zero timeout makes these attempts return false immediately instead of waiting.
        /// </summary>
        internal bool TryWait() => native.Wait(TimeSpan.Zero);
        internal Task<bool> TryWaitAsync() => native.WaitAsync(TimeSpan.Zero);
        internal void Free() => releaser(this);
        internal int Release() => native.Release();
    }

    /// <inheritdoc cref="INamedLocker"/>
    public class NamedLocker : INamedLocker
    {
        private readonly object selfLocker = new object();
        private readonly Dictionary<string, NamedSemaphore> namedSemaphores = new Dictionary<string, NamedSemaphore>();

        /// <summary>
        /// Waits with no timeout or cancellation; if the wait throws, the use count taken by
        /// GetSemaphore is dropped before rethrowing, so the entry is not left behind.
        /// </summary>
        public async Task<INamedLock> LockAsync(string name)
        {
            var semaphore = GetSemaphore(name, allocate: true);
            try
            {
                await semaphore.WaitAsync(System.Threading.CancellationToken.None);
                return new NamedLock(semaphore, name, null);
            }
            catch (Exception)
            {
                RemoveSemaphore(semaphore, false);
                throw;
            }
        }

        public async Task<INamedLock> LockAsync(string name, System.Threading.CancellationToken token, object data = null)
        {
            var semaphore = GetSemaphore(name, allocate: true);
            try
            {
                await semaphore.WaitAsync(token);
                return new NamedLock(semaphore, name, data);
            }
            catch (Exception)
            {
                RemoveSemaphore(semaphore, false);
                throw;
            }
        }

        /// <summary>
        /// Returns null when the name is already held; the failed attempt still drops its use
        /// count.
        /// </summary>
        public INamedLock TryLock(string name, object data = null)
        {
            var semaphore = GetSemaphore(name, allocate: true);
            try
            {
                if (semaphore.TryWait())
                {
                    return new NamedLock(semaphore, name, data);
                }
            }
            catch (Exception)
            {
            }

            RemoveSemaphore(semaphore, false);
            return null;
        }

        /// <summary>
        /// On failure the result has a null Lock and carries the current holder's data in
        /// OwnerData.
        /// </summary>
        public async Task<NamedLockResult> TryLockAsync(string name, object data = null)
        {
            var semaphore = GetSemaphore(name, allocate: true);
            try
            {
                if (await semaphore.TryWaitAsync())
                {
                    return new NamedLockResult
                    {
                        Lock = new NamedLock(semaphore, name, data),
                        OwnerData = data,
                        Name = name,
                    };
                }
            }
            catch (Exception)
            {
            }

            RemoveSemaphore(semaphore, false);
            return new NamedLockResult()
            {
                Lock = null,
                OwnerData = semaphore.Data,
                Name = name,
            };
        }


        /// <summary>
        /// Lookup, creation and the UseCount increment happen under one lock, so removal cannot
        /// race with a new request for the same name. Example: two callers on "job" raise UseCount
        /// to 2, and the entry stays until both have released or given up.
        /// </summary>
        private NamedSemaphore GetSemaphore(string name, bool allocate)
        {
            lock (selfLocker)
            {
                if (!namedSemaphores.TryGetValue(name, out var s) && allocate)
                {
                    s = new NamedSemaphore((i) => RemoveSemaphore(i, release: true), name);
                    namedSemaphores[name] = s;
                }

                if (s != null)
                {
                    s.UseCount++;
                }

                return s;
            }
        }

        /// <summary>
        /// release is true only on the path from a NamedLock's Dispose, because failed attempts
        /// never took the slot; exceptions from Release are swallowed so the count is still
        /// decremented.
        /// </summary>
        private void RemoveSemaphore(NamedSemaphore semaphore, bool release)
        {
            lock (selfLocker)
            {
                if (release)
                {
                    try
                    {
                        semaphore.Release();
                    }
                    catch (Exception)
                    {
                    }
                }


                if (--semaphore.UseCount == 0)
                {
                    namedSemaphores.Remove(semaphore.Name);
                }
            }
        }
    }
}
