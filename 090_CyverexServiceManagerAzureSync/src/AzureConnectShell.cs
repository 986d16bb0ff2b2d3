using Cyverex.ServiceManager.AzureSync.Contracts;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.PowerShell.Contracts;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.AzureSync;

/// <summary>
/// PowerShell context with additional metadata.
/// </summary>
internal class AzureConnectShellSession : IDisposable
{
    /// <summary>
    /// Absolute lifetime of a cached session.
    /// </summary>
    private static TimeSpan absoluteTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// PowerShell session wrapper.
    /// </summary>
    internal IShellSession ShellSession { get; private set; }

    /// <summary>
    /// Cached session creation time.
    /// </summary>
    internal DateTime CreationTime { get; }

    /// <summary>
    /// Hosted remote PowerShell.
    /// </summary>
    internal IRemoteInvoke Invoke { get; }

    /// <summary>
    /// Indicates that the session is currently in use.
    /// </summary>
    internal bool IsAllocated => UseCount != 0;

    /// <summary>
    /// Indicates that the session is outdated.
    /// </summary>
    internal bool IsOutDated => DateTime.UtcNow - CreationTime > absoluteTimeout;

    /// <summary>
    /// Count of users which work with cached PowerShell session.
    /// </summary>
    internal int UseCount { get; set; }

    /// <summary>
    /// Target computer name.
    /// </summary>
    internal string HostName { get; }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="shellSession">Shell session wrapper.</param>
    /// <param name="invoke">Remote PowerShell instance.</param>
    /// <param name="hostName">Target computer name.</param>
    internal AzureConnectShellSession(
        IShellSession shellSession,
        IRemoteInvoke invoke,
        string hostName)
    {
        // CreationTime is taken in UTC so IsOutDated, which compares against DateTime.UtcNow,
        // measures the 30 minute lifetime without time zone shifts.
        CreationTime = DateTime.UtcNow;
        ShellSession = shellSession;
        HostName = hostName;
        Invoke = invoke;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Dispose releases the remote invoke and then the shell session it was created from.
        if (ShellSession is not null)
        {
            Invoke?.Dispose();
        }
        ShellSession?.Dispose();
        // Clearing the reference makes a second Dispose call a no-op.
        ShellSession = null;
    }
}

/// <summary>
/// Azure AD connect synchronization service.
/// </summary>
public class AzureConnectShell : IAzureConnectShell
{
    /// <summary>
    /// Logger service.
    /// </summary>
    private readonly ILog logger;

    /// <summary>
    /// Cached sessions storage.
    /// </summary>
    private static Dictionary<string, AzureConnectShellSession> sessionCache =
        [];

    /// <summary>
    /// Session creation locker.
    /// </summary>
    private readonly SemaphoreSlim locker = new(1, 1);

    /// <summary>
    /// PowerShell factory.
    /// </summary>
    private readonly IShellSessionFactory sessionFactory;

    /// <summary>
    /// Service settings.
    /// </summary>
    private readonly AzureSyncSettings settings;

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="sessionFactory">PowerShell factory.</param>
    /// <param name="settings">Service settings.</param>
    /// <param name="logger">Logger service.</param>
    public AzureConnectShell(
        IShellSessionFactory sessionFactory,
        IOptions<AzureSyncSettings>? settings,
        ILog logger)
    {
        this.logger = logger;
        this.sessionFactory = sessionFactory;
        // A missing options wrapper falls back to default settings, so the timeouts below always
        // have a value.
        this.settings = settings?.Value ?? new();
    }

    /// <inheritdoc/>
    public TimeSpan SyncTimeout => settings.SyncWaitTimeout;

    /// <inheritdoc/>
    public async Task<SyncServer?> GetInstanceAsync(
        string host,
        System.Net.NetworkCredential? credential)
    {
        logger.Info("Retrieving Azure AD Connect instance on " +
            host + ". Account: " + credential?.UserName);

        SyncServer instance = new()
        {
            Host = host,
            Credential = credential
        };

        using AzureConnectShellSession session =
            await CreateSessionAsync(host, credential);

        // Query configured connectors
        IEnumerable<IShellObject> connectors =
            session.Invoke.Execute("Get-ADSyncConnector");

        // Only a null result is treated as a missing machine; an empty connector list yields an
        // instance with no connectors.
        if (connectors is null)
        {
            logger.Warn("No connectors found on " + host + ".");
            throw new Common.Contracts.Exceptions.NotFoundException(
                Resources.Errors.Backup_ADConnectMachineNotFound);
        }

        List<SyncConnector> syncConnectorColl = new();

        foreach (IShellObject connector in connectors)
        {
            // ToGraph is called before any GetValue so the property reads below work on the
            // converted object.
            connector.ToGraph();

            SyncConnector syncConnector = new()
            {
                Id = connector.GetValue("Identifier")?.ToString(),
                Type = connector.GetValue<string>("Type", null),
                Name = connector.GetValue<string>("Name", null),
                Subtype = connector.GetValue<string>("Subtype", null),
            };

            logger.Info(
                $"Connector {syncConnector.Name} found on {host}. " +
                $"Id: {syncConnector.Id} " +
                $"Type: {syncConnector.Type}");

            // Query partitions
            List<SyncPartition> syncPartitions = new();

            // The connector identifier is concatenated into the command text as is, so the
            // partition query depends on the identifier forming a valid PowerShell argument.
            var partitions = session.Invoke.Execute(
                "Get-ADSyncConnector -Identifier " +
                syncConnector.Id +
                " | select-object Partitions -ExpandProperty Partitions");

            // Unlike a null connector list, a null result here just yields no partitions.
            foreach (IShellObject partition in partitions ?? [])
            {
                partition.ToGraph();

                SyncPartition syncPartition = new()
                {
                    DN = partition.GetValue<string>("DN", null),
                    Name = partition.GetValue<string>("Name", null),
                };

                syncPartitions.Add(syncPartition);

                logger.Info("Partition " + syncPartition.Name +
                    " was found. DN: " + syncPartition.DN);
            }

            // Partitions are attached per connector, so each connector carries only the partitions
            // returned for its own identifier.
            syncConnector.Partitions = syncPartitions.ToArray();
            syncConnectorColl.Add(syncConnector);
        }

        instance.Connectors = syncConnectorColl.ToArray();
        return instance;
    }

    /// <inheritdoc/>
    public async Task CheckConnectivityAsync(
        string host,
        System.Net.NetworkCredential? credential)
    {
        logger.Info("Checking AD Connect machine: " + host);
        using AzureConnectShellSession session =
            await CreateSessionAsync(host, credential);

        // Reading the scheduler is used as the connectivity probe: session creation, module import
        // and one cmdlet call must all succeed, and any failure propagates to the caller.
        GetScheduler(session.Invoke);
    }

    /// <inheritdoc/>
    public async Task RunDeltaPolicyAsync(
        string machineName,
        System.Net.NetworkCredential? credential,
        bool waitForIdleState)
    {
        logger.Info("AD Connect machine: " + machineName);

        using AzureConnectShellSession session =
            await CreateSessionAsync(machineName, credential);

        // Check idle state
        await CheckIdleStateAsync(session.Invoke, waitForIdleState);

        // Wait for idle state
        DateTime waitStart = DateTime.UtcNow;
        // Attempt counter only feeds the log line, so retries can be told apart in the log.
        int idxAttempt = 0;

        while (true)
        {
            try
            {
                logger.Info(
                    $"Running AD Connect delta sync policy. ({idxAttempt})");

                // A successful start returns immediately; only SyncAlreadyRunsException leads to
                // another attempt, every other exception leaves the loop.
                RunDeltaPolicy(session.Invoke);
                return;
            }
            catch (Contracts.Exceptions.SyncAlreadyRunsException)
            {
                // Without waiting, a busy server is reported to the caller at once as
                // SyncAlreadyRunsException.
                if (!waitForIdleState)
                {
                    throw;
                }

                // The deadline is measured from waitStart, taken after the idle check, so the
                // total wait can reach about twice IdleWaitTimeout plus one delay of 3 seconds.
                // For example, with a 5 minute timeout the idle check may take 5 minutes and the
                // retries another 5.
                if (DateTime.UtcNow - waitStart > settings.IdleWaitTimeout)
                {
                    logger.Warn("Idle state wait timeout is expired.");
                    throw;
                }

                // Delay
                await Task.Delay(3 * 1000);
                // The message is logged after the delay, so it appears once per retry just before
                // the next start attempt.
                logger.Warn(
                    "Sync was already started since the last check");
            }

            idxAttempt++;
        }
    }

    /// <inheritdoc/>
    public async Task<SyncScheduler?> GetSchedulerAsync(
        string host,
        System.Net.NetworkCredential? credential)
    {
        logger.Info("Getting AD Connect scheduler. Machine: " + host);

        using AzureConnectShellSession session =
            await CreateSessionAsync(host, credential);
        return GetScheduler(session.Invoke);
    }

    /// <inheritdoc/>
    public SyncScheduler? GetScheduler(IRemoteInvoke remoteInvoke)
    {
        // Only the first returned object is used; a null or empty result gives null rather than an
        // exception.
        var r = remoteInvoke.Execute("Get-ADSyncScheduler")?.FirstOrDefault();

        if (r is null)
        {
            return null;
        }

        // Each missing property falls back to the default given in GetValue, so absent fields read
        // as zero intervals, DateTime default or false.
        r.ToGraph();

        return new SyncScheduler()
        {
            AllowedSyncCycleInterval =
                r.GetValue<TimeSpan>("AllowedSyncCycleInterval", default),
            CurrentlyEffectiveSyncCycleInterval =
                r.GetValue<TimeSpan>("CurrentlyEffectiveSyncCycleInterval",
                default),
            CustomizedSyncCycleInterval =
                r.GetValue<TimeSpan>("CustomizedSyncCycleInterval",
                default),
            NextSyncCyclePolicyType =
                r.GetValue("NextSyncCyclePolicyType")?.ToString(),
            NextSyncCycleStartTime =
                r.GetValue<DateTime>("NextSyncCycleStartTimeInUTC", default),
            PurgeRunHistoryInterval =
                r.GetValue<TimeSpan>("PurgeRunHistoryInterval", default),
            SyncCycleEnabled = r.GetValue<bool>("SyncCycleEnabled", false),
            MaintenanceEnabled =
                r.GetValue<bool>("MaintenanceEnabled", false),
            StagingModeEnabled =
                r.GetValue<bool>("StagingModeEnabled", false),
            SchedulerSuspended =
                r.GetValue<bool>("SchedulerSuspended", false),
            SyncCycleInProgress =
                r.GetValue<bool>("SyncCycleInProgress", false),
        };
    }

    /// <summary>
    /// Check idle state of Azure AD connect.
    /// </summary>
    /// <param name="remoteInvoke">Opened remote PowerShell.</param>
    /// <param name="wait">
    /// Wait for idle state before sync. True is default value.
    /// </param>
    /// <returns>True if idle state is received, otherwise false.</returns>
    private async Task<bool> CheckIdleStateAsync(
        IRemoteInvoke remoteInvoke,
        bool wait)
    {
        logger.Info("Checking AD Connect idle state");

        DateTime waitStart = DateTime.UtcNow;
        int idxAttempt = 0;

        while (true)
        {
            SyncScheduler? r = GetScheduler(remoteInvoke);

            // A missing scheduler counts as idle so the sync is still attempted rather than
            // blocked.
            if (r is null)
            {
                logger.Warn("Failed to get scheduler settings");
                return true;
            }

            if (!r.SyncCycleInProgress)
            {
                logger.Info(
                    $"AD Connect is in the idle state. " +
                    $"Next run: {r.NextSyncCycleStartTime} " +
                    $"Interval: {r.CurrentlyEffectiveSyncCycleInterval}");

                return true;
            }

            logger.Warn(
                $"AD Connect is busy {idxAttempt}. " +
                $"Next run: {r.NextSyncCycleStartTime} " +
                $"Interval: {r.CurrentlyEffectiveSyncCycleInterval}");

            // With wait false, one busy reading ends the check and false is returned; the caller
            // still tries to start the sync.
            if (!wait)
            {
                // Ignore waiting for idle state
                break;
            }

            // The check runs before the delay, so the last poll can happen up to 3 seconds after
            // the timeout has passed.
            if (DateTime.UtcNow - waitStart > settings.IdleWaitTimeout)
            {
                logger.Warn("Idle state wait timeout is expired.");
                break;
            }

            // Delay
            await Task.Delay(3 * 1000);
            idxAttempt++;
        }

        return false;
    }

    /// <summary>
    /// Check idle state of Azure AD connect.
    /// </summary>
    /// <param name="remoteInvoke">Opened remote PowerShell.</param>
    /// <param name="wait">
    /// Wait for idle state before sync. True is default value.
    /// </param>
    /// <returns>True if idle state is received, otherwise false.</returns>
    private async Task<bool> CheckIdleStateLegacyAsync(
        IRemoteInvoke remoteInvoke,
        bool wait)
    {
        logger.Info("Checking AD Connect idle state");

        DateTime waitStart = DateTime.UtcNow;
        int idxAttempt = 0;

        while (true)
        {
            IShellObject? r = remoteInvoke.Execute(
                "Get-ADSyncConnectorRunStatus | select-object RunState")
                ?.FirstOrDefault();

            if (r is null)
            {
                // Here an empty run status is the only idle signal; any returned row is treated as
                // busy without inspecting the state value.
                logger.Info("AD Connect is (probably) in the idle state");
                return true;
            }

            IShellObject state = r.GetShellObject("RunState");
            // The run state is logged both as text and as its integer value.
            logger.Warn($"AD Connect is busy {idxAttempt}. State: {state} ({(int)state.BaseObject})");

            if (!wait)
            {
                // Ignore waiting for idle state
                break;
            }

            if (DateTime.UtcNow - waitStart > settings.IdleWaitTimeout)
            {
                logger.Warn("Idle state wait timeout is expired.");
                break;
            }

            // Delay
            await Task.Delay(3 * 1000);
            idxAttempt++;
        }

        return false;
    }

    /// <summary>
    /// Run Azure delta sync policy remotely.
    /// </summary>
    /// <param name="remoteInvoke">Remote machine parameters.</param>
    private void RunDeltaPolicy(IRemoteInvoke remoteInvoke)
    {
        try
        {
            remoteInvoke.Execute("Start-ADSyncSyncCycle -PolicyType Delta");
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to run AD Connect delta sync", ex);

            // Busy conditions are recognized only by these message fragments; any other failure is
            // rethrown unchanged, so text changes in the cmdlet output would turn a busy server
            // into a hard error.
            if (ex.Message.Contains("Sync is already running") ||
                ex.Message.Contains(" is busy") ||
                ex.Message.Contains("already being requested"))
            {
                throw new Contracts.Exceptions.SyncAlreadyRunsException(
                    remoteInvoke.Host, ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Create new PowerShell session.
    /// </summary>
    /// <param name="machineName">Target machine name.</param>
    /// <param name="cred">User credential.</param>
    /// <returns>PowerShell session.</returns>
    private async Task<AzureConnectShellSession> CreateSessionAsync(
        string machineName,
        System.Net.NetworkCredential? cred)
    {
        // Both handles start null so the catch block can dispose whatever was created before the
        // failure.
        IShellSession? shellSession = null;
        IRemoteInvoke? invoke = null;

        try
        {
            // Create new shell session
            shellSession = await sessionFactory.CreateAsync(null);
            invoke = shellSession.CreateRemoteInvoke(
                machineName,
                cred,
                null);

            // Import AD module, suppress all output
            invoke.Execute("Import-Module ADSync");
            // Ownership of both handles passes to the returned session only after the module
            // import succeeded.
            return new AzureConnectShellSession(
                    shellSession,
                    invoke,
                    machineName);
        }
        catch
        {
            // Close on error
            invoke?.Dispose();
            // The remote invoke is disposed before the shell session it was created from.
            shellSession?.Dispose();
            // The original exception is rethrown after cleanup so callers see the real cause.
            throw;
        }
    }

    /// <summary>
    /// Get cached remote Azure AD connect session by machine name.
    /// </summary>
    /// <param name="machineName">Target computer name.</param>
    /// <returns>Remote PowerShell session.</returns>
    private AzureConnectShellSession? GetCachedSession(string machineName)
    {
        // If there is one already exists, use it
        sessionCache.TryGetValue(machineName, out AzureConnectShellSession? session);

        // Each hit increments UseCount, so every successful call must be paired with one
        // FreeSession call or the session never counts as unused.
        if (session is not null)
        {
            session.UseCount++;
            return session;
        }
        return null;
    }

    /// <summary>
    /// Free cached session after use.
    /// </summary>
    /// <param name="session">Cached session.</param>
    private void FreeSession(AzureConnectShellSession session)
    {
        // Wait is called inside the try, so if it throws, finally still calls Release without
        // holding the lock.
        try
        {
            // Free the session
            locker.Wait();

            // The counter is changed under the lock so concurrent frees do not lose decrements.
            session.UseCount--;

            // Must be outdated and unused
            if (!session.IsAllocated &&
                session.IsOutDated)
            {
                // A session is removed and disposed only when no user holds it and it is older
                // than 30 minutes; an unused fresh session stays cached.
                sessionCache.Remove(session.HostName);
                session.Invoke?.Dispose();
                session.ShellSession?.Dispose();
            }
        }
        catch (Exception ex)
        {
            logger.Warn(
                "Failed to free Azure Sync session " +
                session?.HostName,
                ex);
        }
        finally
        {
            // Unlock operation
            locker.Release();
        }
    }
}
