/*
 * Grants disposable locks over storage: a shared read lock or an exclusive write lock on the
 * storage as a whole, and a read or write maintenance lock for each named table. Each kind is
 * built on AsyncReaderWriterLock. Waits use the cancellation token of the current execution
 * context. Read waits for external contexts also use a timeout taken from the connection settings,
 * and that timeout surfaces as UnavailableException. Storage lock holders are counted by name so
 * that they can be logged before a write lock is taken.
 */
using System.Data;
using log4net;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using Microsoft.VisualStudio.Threading;


namespace Cyverex.ServiceManager.Storage;


public class StorageAccessor : IStorageAccessor
{
  /// <summary>
  /// Shared no-op disposable returned when no lock is taken, so callers can dispose the result in
  /// every case.
  /// </summary>
  internal class NoLocker : IDisposable
  {
    internal static NoLocker Instance = new NoLocker();
    public void Dispose()
    {
    }
  }

  /// <summary>
  /// Wraps a lock release and counts live holders per name in a static map shared by all instances.
  /// </summary>
  internal class LockTraceDisposable : IDisposable
  {
    private static object locker = new object();
    private static Dictionary<string, int> holders = new Dictionary<string, int>();

    private IDisposable inner;
    private string name;

    internal LockTraceDisposable(string name, IDisposable disposable)
    {
      inner = disposable;
      this.name = name;
      lock (locker)
      {
        if (holders.ContainsKey(name))
        {
          holders[name]++;
        }
        else
        {
          holders.Add(name, 1);
        }
      }
    }

    public void Dispose()
    {
      inner.Dispose();

      lock (locker)
      {
        // The count drops after the inner lock is released, and the entry is removed at zero, so a
        // dump lists only names still holding a lock.
        if (holders.ContainsKey(name))
        {
          if (--holders[name] == 0)
          {
            holders.Remove(name);
          }
        }
      }
    }

    internal static void DumpHolders(ILog logger)
    {
      lock (locker)
      {
        foreach (var kvp in holders)
        {
          logger.Debug($"Storage: lock '{kvp.Key}'. Count: {kvp.Value}");
        }
      }
    }
  }


  private readonly ILog logger;
  private readonly Dictionary<string, AsyncReaderWriterLock> namedLocks;
  private readonly AsyncReaderWriterLock storageLock = new(null, false);
  private readonly object selfLocker = new object();
  private readonly IDatabaseConnectionService connectionService;
  private readonly IExecutionContextService executionContextService;

  public StorageAccessor(ILog logger, IDatabaseConnectionService connectionService, IExecutionContextService executionContextService)
  {
    this.logger = logger;
    this.executionContextService = executionContextService;
    this.connectionService = connectionService;
    this.namedLocks = new Dictionary<string, AsyncReaderWriterLock>();
  }

  /// <summary>
  /// One lock per table, created on first request under selfLocker so concurrent callers get the
  /// same instance; entries are never removed.
  /// </summary>
  private AsyncReaderWriterLock GetLock(string table)
  {
    lock (selfLocker)
    {
      var key = "MaintenanceLock_" + table;
      AsyncReaderWriterLock tableLock;
      if (!namedLocks.TryGetValue(key, out tableLock))
      {
        tableLock = new AsyncReaderWriterLock(null, false);
        namedLocks[key] = tableLock;
      }

      return tableLock;
    }
  }

  /// <summary>
  /// Exclusive table lock; it waits for every AccessTableAsync reader of that table and, unlike the
  /// read path, has no timeout.
  /// </summary>
  public async Task<IDisposable> LockTableAsync(string table)
  {
    var context = executionContextService.Get();
    return await GetLock(table).WriteLockAsync(context?.CancellationToken ?? CancellationToken.None);
  }

  public async Task<IDisposable> LockStorageAsync()
  {
    var context = executionContextService.Get();
    logger.Info($"Storage: Taking write lock: {context.Name}");
    // Logging the current holders before waiting shows which read or write locks the write lock
    // will wait behind.
    LockTraceDisposable.DumpHolders(logger);

    var disposable = await storageLock.WriteLockAsync(context?.CancellationToken ?? CancellationToken.None);

    return new LockTraceDisposable("write " + context.Name, disposable);
  }
  public async Task<IDisposable> AccessStorageAsync(string lockerName)
  {
    // When any read or write lock on the storage is held, by this caller or another, no read lock
    // is taken and the no-op is returned.
    if (storageLock.IsAnyLockHeld)
    {
      return NoLocker.Instance;
    }

    var context = executionContextService.Get();
    
    CancellationTokenSource? timeoutSource = null;

    if (context?.IsExternal == true)
    {
      // MaintenanceLockTimeout is in seconds, so a setting of 30 cancels the wait after 30
      // seconds.
      var timeout = TimeSpan.FromSeconds(connectionService.GetSettings(null).MaintenanceLockTimeout);
      timeoutSource = new CancellationTokenSource(timeout);
    }

    var cancellationToken = context?.CancellationToken;
    
    try
    {
      // The linked source only bounds the wait; disposing it on return leaves the acquired lock
      // held.
      using var source = CreateLinkedSource(cancellationToken, timeoutSource?.Token);
      var disposable = await storageLock.ReadLockAsync(source.Token);

      return new LockTraceDisposable("read " + context?.Name, disposable);
    }
    catch (OperationCanceledException e)
    {
      // The timeout is checked first, so if it and the context token both fired, the cause is
      // reported as ExternalTimeout and converted to UnavailableException; otherwise the original
      // cancellation is rethrown.
      var exTimeout = timeoutSource != null && timeoutSource.Token.IsCancellationRequested;
      var source = "Undetermined";
      if (exTimeout)
      {
        source = "ExternalTimeout";
      }
      else if (context.CancellationToken.IsCancellationRequested)
      {
        source = $"Context {context.CanceledTokenNumber}:{context.TokenCount}";
      }
    
      logger.Error($"Unable to access storage. {lockerName} {context.Name} {e.Message} Source: {source}");
      if (exTimeout)
      {
        throw new UnavailableException(Errors.Storage_MaintenanceTimeout);
      }

      throw;
    }
    catch (Exception e)
    {
      logger.Warn($"Unable to access storage. {lockerName} {context?.Name}: {e.Message}");
      throw;
    }
    finally
    {
      // Disposed on every path, including success, because the lock no longer depends on it.
      timeoutSource?.Dispose();
    }
  }

  public async Task<IDisposable> AccessTableAsync(string table)
  {
    // A null or empty table name takes no table lock.
    if (string.IsNullOrEmpty(table))
    {
      return NoLocker.Instance;
    }
    
    var context = executionContextService.Get();
    
    CancellationTokenSource? timeoutSource = null;

    if (context?.IsExternal == true)
    {
      var timeout = TimeSpan.FromSeconds(connectionService.GetSettings(null).MaintenanceLockTimeout);
      timeoutSource = new CancellationTokenSource(timeout);
    }
    
    try
    {
      using var source = CreateLinkedSource(context?.CancellationToken, timeoutSource?.Token);
      var disposable = await GetLock(table).ReadLockAsync(source.Token);

      // Table read locks are returned as is, without holder tracking.
      return disposable;
    }
    catch (OperationCanceledException e)
    {
      logger.Warn($"Unable to access table {table}: {e.Message}");
      if (timeoutSource != null)
      {
        if (timeoutSource.Token.IsCancellationRequested)
        {
          throw new UnavailableException(Errors.Storage_MaintenanceTimeout);
        }
      }
      throw;
    }
    catch (Exception e)
    {
      logger.Warn($"Unable to access table {table}: {e.Message}");
      throw;
    }
    finally
    {
      timeoutSource?.Dispose();
    }
  }

  /// <summary>
  /// Links only the tokens that are present and not default; with none, it returns a fresh source
  /// that is never canceled, so the wait is unbounded. Example: a missing context token plus a
  /// 30-second timeout token gives a source canceled only by that timeout.
  /// </summary>
  private CancellationTokenSource CreateLinkedSource( CancellationToken? token1, CancellationToken? token2)
  {
    if (token1 is null && token2 is null)
    {
      return new CancellationTokenSource();
    }

    var tokens = new[]
    {
      token1.GetValueOrDefault(),token2.GetValueOrDefault()
    }.Where(t => t != default(CancellationToken)).ToArray();

    if (tokens.Length == 0)
    {
      return new CancellationTokenSource();
    }

    return CancellationTokenSource.CreateLinkedTokenSource(tokens);
  }
}
