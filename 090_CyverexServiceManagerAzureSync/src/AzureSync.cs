/*
 * Talks to an Azure AD Connect machine over remote PowerShell. It can read the connectors and
 * their partitions, read the scheduler state, and start a delta sync cycle. Each public async
 * method opens its own session through CreateSessionAsync, which imports the ADSync module before
 * any cmdlet runs, and disposes the session when done. RunDeltaPolicyAsync first polls the
 * scheduler until no cycle is in progress, then starts the delta cycle and retries every three
 * seconds while the machine reports a sync already running. A static cache keyed by host name
 * tracks use counts of shared sessions, and FreeSession updates it under a semaphore.
 */
using System;
using Cyverex.ServiceManager.AzureSync.Contracts;
using Cyverex.ServiceManager.AzureSync.Contracts.Exceptions;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Resources;
using log4net;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.AzureSync
{
  public class AzureSync : IAzureSync
  {
    private readonly ILog logger;
    private readonly IShellSessionFactory sessionFactory;
    private readonly AzureSyncSettings settings;
    /// <summary>
    /// Single-slot semaphore that FreeSession holds while it decrements a use count and possibly
    /// evicts and disposes a session.
    /// </summary>
    private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Static, so every AzureSync instance in the process shares one cache, keyed by machine host
    /// name.
    /// </summary>
    private static Dictionary<string, AzureSyncSession> sessionCache = new Dictionary<string, AzureSyncSession>();

    public AzureSync(IShellSessionFactory sessionFactory, IOptions<AzureSyncSettings> settings, ILog logger)
    {
      this.logger = logger;
      this.sessionFactory = sessionFactory;
      // Missing options fall back to default settings, so the settings field is never null
      // afterwards.
      this.settings = settings?.Value ?? new AzureSyncSettings();
    }

    public TimeSpan SyncTimeout => settings.SyncWaitTimeout;

    public async Task<SyncServer> GetInstanceAsync(string host, NetworkCredential credential)
    {
      logger.Info("Retrieving Azure AD Connect instance on " + host + ". Account: " + credential?.UserName);

      var instance = new SyncServer { Host = host, Credential = credential };

      // The using declaration disposes the remote session when the method exits, including when it
      // throws.
      using var session = await CreateSessionAsync(host, credential);

      var connectors = session.Invoke.Execute("Get-ADSyncConnector");
      // Only a null result raises NotFoundException. An empty collection yields an instance with
      // zero connectors.
      if (connectors == null)
      {
        logger.Warn("No connectors found on " + host + ".");
        throw new NotFoundException(Errors.Backup_ADConnectMachineNotFound);
      }

      var lstConnectors = new List<SyncConnector>();

      foreach (var connectorObj in connectors)
      {
        // Each shell object goes through ToGraph before its properties are read; partitions and
        // the scheduler follow the same pattern.
        connectorObj.ToGraph();

        var syncConnector = new SyncConnector
        {
          Id = connectorObj.GetValue("Identifier")?.ToString(),
          Type = connectorObj.GetValue<string>("Type"),
          Name = connectorObj.GetValue<string>("Name"),
          Subtype = connectorObj.GetValue<string>("Subtype"),
        };

        logger.Info("Connector " + syncConnector.Name + " found on " + host + ". Id: " + syncConnector.Id + " Type: " + syncConnector.Type);


        var lstPartitions = new List<SyncPartition>();
        // Doubling single quotes keeps the Id a valid PowerShell single-quoted literal, e.g. a'b
        // becomes 'a''b'. A null Id produces ''.
        var partitions = session.Invoke.Execute("Get-ADSyncConnector -Identifier '" + syncConnector.Id?.Replace("'", "''") + "' | select-object Partitions -ExpandProperty Partitions");

        // A null partition result is treated as no partitions rather than an error.
        foreach (var partitionObj in partitions ?? [])
        {
          partitionObj.ToGraph();

          var partition = new SyncPartition
          {
            DN = partitionObj.GetValue<string>("DN"),
            Name = partitionObj.GetValue<string>("Name")
          };

          lstPartitions.Add(partition);

          logger.Info("Partition " + partition.Name + " was found. DN: " + partition.DN);
        }

        syncConnector.Partitions = lstPartitions.ToArray();

        lstConnectors.Add(syncConnector);
      }

      instance.Connectors = lstConnectors.ToArray();

      return instance;
    }

    public async Task CheckConnectivityAsync(string host, NetworkCredential credential)
    {
      logger.Info("Checking AD Connect machine: " + host);

      using (var session = await CreateSessionAsync(host, credential))
      {
        // Connectivity counts as good when the session opens and Get-ADSyncScheduler runs without
        // throwing; the scheduler itself, even null, is discarded.
        GetScheduler(session.Invoke);
      }
    }

    public async Task RunDeltaPolicyAsync(string machineName, NetworkCredential credential, bool waitForIdleState)
    {
      logger.Info("AD Connect machine: " + machineName);

      using (var session = await CreateSessionAsync(machineName, credential))
      {
        // The idle result is ignored. When not waiting, a busy machine is only logged, and the
        // start attempt below may then throw SyncAlreadyRunsException.
        await CheckIdleStateAsync(session.Invoke, waitForIdleState);

        // The timer restarts after the idle wait, so the total wait can reach about twice
        // IdleWaitTimeout.
        var waitStart = DateTime.UtcNow;
        var idxAttempt = 0;

        while(true)
        {
          try
          {
            logger.Info($"Running AD Connect delta sync policy. ({idxAttempt})");
            RunDeltaPolicy(session.Invoke);
            return;
          }
          catch (SyncAlreadyRunsException)
          {
            // Without waiting, the busy error reaches the caller on the first attempt.
            if (!waitForIdleState)
              throw;

            // A cycle may have run and been completed, just check if we exceeded our wait timeout.

            if ((DateTime.UtcNow - waitStart) > settings.IdleWaitTimeout)
            {
              logger.Warn("Idle state wait timeout is expired.");
              throw;
            }

            // With a 60 second IdleWaitTimeout, the three second pause allows roughly 20 retries
            // before giving up.
            await Task.Delay(3000);

            logger.Warn("Sync was already started since the last check");
            idxAttempt = ++idxAttempt;
          }
        }
      }
    }

    public async Task<SyncScheduler> GetSchedulerAsync(string host, NetworkCredential credential)
    {
      logger.Info("Getting AD Connect scheduler. Machine: " + host);

      using (var session = await CreateSessionAsync(host, credential))
      {
        return GetScheduler(session.Invoke);
      }
    }

    public SyncScheduler GetScheduler(IRemoteInvoke remoteInvoke)
    {
      // Only the first returned object is used; a null or empty result yields a null scheduler.
      var schedulerObject = remoteInvoke.Execute("Get-ADSyncScheduler")?.FirstOrDefault();

      if (schedulerObject == null)
        return null;

      schedulerObject.ToGraph();

      return new SyncScheduler
      {
        AllowedSyncCycleInterval = schedulerObject.GetValue<TimeSpan>("AllowedSyncCycleInterval"),
        CurrentlyEffectiveSyncCycleInterval = schedulerObject.GetValue<TimeSpan>("CurrentlyEffectiveSyncCycleInterval"),
        CustomizedSyncCycleInterval = schedulerObject.GetValue<TimeSpan>("CustomizedSyncCycleInterval"),
        NextSyncCyclePolicyType = schedulerObject.GetValue("NextSyncCyclePolicyType")?.ToString(),
        NextSyncCycleStartTime = schedulerObject.GetValue<DateTime>("NextSyncCycleStartTimeInUTC"),
        PurgeRunHistoryInterval = schedulerObject.GetValue<TimeSpan>("PurgeRunHistoryInterval"),
        SyncCycleEnabled = schedulerObject.GetValue<bool>("SyncCycleEnabled", false),
        MaintenanceEnabled = schedulerObject.GetValue<bool>("MaintenanceEnabled", false),
        StagingModeEnabled = schedulerObject.GetValue<bool>("StagingModeEnabled", false),
        SchedulerSuspended = schedulerObject.GetValue<bool>("SchedulerSuspended", false),
        SyncCycleInProgress = schedulerObject.GetValue<bool>("SyncCycleInProgress", false),
      };
    }

    /// <summary>
    /// Returns true when idle or when the scheduler can't be read. Returns false when busy and not
    /// waiting, or when the wait timeout passes.
    /// </summary>
    private async Task<bool> CheckIdleStateAsync(IRemoteInvoke remoteInvoke, bool wait)
    {
      logger.Info("Checking AD Connect idle state");

      var waitStart = DateTime.UtcNow;
      var idxAttempt = 0;

      while (true)
      {
        var scheduler = GetScheduler(remoteInvoke);

        if (scheduler == null)
        {
          logger.Warn("Failed to get scheduler settings");
          // An unreadable scheduler is treated as idle so the caller goes on to start the sync.
          return true;
        }

        if (!scheduler.SyncCycleInProgress)
        {
          logger.Info($"AD Connect is in the idle state. Next run: {scheduler.NextSyncCycleStartTime} Interval: {scheduler.CurrentlyEffectiveSyncCycleInterval}");
          return true;
        }

        logger.Warn($"AD Connect is busy {idxAttempt}. Next run: {scheduler.NextSyncCycleStartTime} Interval: {scheduler.CurrentlyEffectiveSyncCycleInterval}");

        if (!wait)
          break;

        // The timeout is checked only after a poll, so the scheduler is always queried at least
        // once; with a zero timeout a busy machine breaks out after one poll.
        if ((DateTime.UtcNow - waitStart) > settings.IdleWaitTimeout)
        {
          logger.Warn("Idle state wait timeout is expired.");
          break;
        }

        await Task.Delay(3000);
        idxAttempt = ++idxAttempt;
      }

      return false;
    }

    /// <summary>
    /// Uses connector run status instead of the scheduler. No row means idle, and any returned row
    /// counts as busy; the RunState base object is cast to int for the log.
    /// </summary>
    private async Task<bool> CheckIdleStateLegacyAsync(IRemoteInvoke remoteInvoke, bool wait)
    {
      logger.Info("Checking AD Connect idle state");

      var waitStart = DateTime.UtcNow;
      var idxAttempt = 0;

      while(true)
      {
        var entryObj = remoteInvoke.Execute("Get-ADSyncConnectorRunStatus | select-object RunState")?.FirstOrDefault();

        if (entryObj == null)
        {
          logger.Info("AD Connect is (probably) in the idle state");
          return true;
        }

        var runState = entryObj.GetShellObject("RunState");

        logger.Warn(string.Format("AD Connect is busy {0}. State: {1} ({2})", idxAttempt, runState.ToString(), (int)runState.BaseObject));

        if (!wait)
          break;

        if ((DateTime.UtcNow - waitStart) > settings.IdleWaitTimeout)
        {
          logger.Warn("Idle state wait timeout is expired.");
          break;
        }

        await Task.Delay(3000);
        idxAttempt = ++idxAttempt;
      }

      return false;
    }

    private void RunDeltaPolicy(IRemoteInvoke remoteInvoke)
    {
      try
      {
        remoteInvoke.Execute("Start-ADSyncSyncCycle -PolicyType Delta");
      }
      catch (Exception e)
      {
        logger.Warn("Failed to run AD Connect delta sync", e);

        // Three known busy messages become SyncAlreadyRunsException carrying the host and the
        // original error, which drives the retry loop in RunDeltaPolicyAsync.
        if (e.Message.Contains("Sync is already running")
          || e.Message.Contains(" is busy")
          || e.Message.Contains("already being requested"))
        {
          throw new SyncAlreadyRunsException(remoteInvoke.Host, e);
        }

        // If it is a different exception, we just pass it through.
        throw;
      }
    }

    private async Task<AzureSyncSession> CreateSessionAsync(string machineName, NetworkCredential cred)
    {
      // Both start null so the catch disposes only what was actually created.
      IShellSession shellSession = null;
      IRemoteInvoke invoke = null;

      try
      {
        // Create a new shell session.
        shellSession = await sessionFactory.CreateAsync(null);

        // Open the remote session and import the ADSync module there.
        invoke = shellSession.CreateRemoteInvoke(machineName, cred);
        invoke.Execute("Import-Module ADSync");

        // Ownership of the shell session and the remote invoke passes to the returned
        // AzureSyncSession, which the caller disposes.
        return new AzureSyncSession(shellSession, invoke, machineName);
      }
      catch
      {
        // The remote invoke is disposed before the shell session it came from, the reverse of
        // creation order.
        invoke?.Dispose();
        shellSession?.Dispose();
        throw;
      }
    }

    /// <summary>
    /// Returns the cached session for the host with its UseCount raised by one, or null when none
    /// is cached.
    /// </summary>
    private AzureSyncSession GetCachedSession(string machineName)
    {
      sessionCache.TryGetValue(machineName, out var session);

      if (session != null)
      {
        session.UseCount++;
        return session;
      }

      return null;
    }

    private void FreeSession(AzureSyncSession session)
    {
      try
      {
        // Holding the semaphore keeps the decrement, check and eviction as one step relative to
        // other FreeSession calls.
        locker.Wait();

        session.UseCount--;
        // A session is evicted and disposed only when no longer allocated and outdated; otherwise
        // it stays cached for reuse.
        if (!session.IsAllocated && session.IsOutDated)
        {
          sessionCache.Remove(session.HostName);

          session.Invoke?.Dispose();
          session.ShellSession?.Dispose();
        }
      }
      catch (Exception e)
      {
        logger.Warn("Failed to free Azure Sync session " + session?.HostName, e);
      }
      finally
      {
        locker.Release();
      }
    }
  }
}
