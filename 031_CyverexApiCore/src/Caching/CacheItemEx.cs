using System;

namespace Cyverex.Api.Core.Caching
{
  /// <summary>
  /// Supports lazy loading of cached items.  Separates instantiation of the cache item
  /// from the instantiation of the actual object being cached.  In this way, we know
  /// we have an item in the cache even while we are loading the object being cached.
  /// </summary>
  /// <remarks>
  /// The alternative to this would be to attempt to add directly to the cache or
  /// fetch an existing object directly from the cache with cache locking.  The
  /// problem with this is it requires locking the entire cache object regardless of
  /// whether the object you wish to cache is already available in the cache or not.
  /// This leads to severe contention as the cache is statically shared under these
  /// circumstances.
  /// </remarks>
  internal sealed class CacheItemEx<T>
  {
    private readonly Func<T> getItemFunc;
    private volatile bool loaded;
    private readonly object sync = new object();
    private T items;

    internal CacheItemEx(Func<T> getItemFunc)
    {
      this.getItemFunc = getItemFunc;
    }

    public T GetValue()
    {
      // The unlocked check lets every read after loading skip the lock; volatile makes a true flag
      // visible only after items has been written.
      if (!loaded)
      {
        lock (sync)
        {
          // Checked again under the lock so threads that waited while another thread loaded do not
          // call getItemFunc a second time.
          if (!loaded)
          {
            // If getItemFunc throws, loaded stays false and the next caller retries the load.
            items = getItemFunc();
            loaded = true;
          }
        }
      }

      return items;
    }
  }
}
