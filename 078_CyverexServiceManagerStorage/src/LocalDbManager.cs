/*
 * Manages the SQL Server LocalDB instance named by the configured connection's data source through
 * SqlLocalDbApi. The constructor parses the server name once into Instance and, for the shared
 * form, SharedInstance, and later calls act on these names. Start, stop and the existence and
 * running checks prefer the shared name. Create, delete, GetInstanceInfo() and the upgrade check
 * use the private Instance name, and creation also shares the instance when it is configured as
 * shared. Lookup errors from SqlLocalDbApi become a non-existent InstanceInfo instead of an
 * exception.
 */
namespace Cyverex.ServiceManager.Storage;

using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using MartinCostello.SqlLocalDb;

using System;
using System.Linq;
using System.Threading.Tasks;

public class LocalDbManager : ILocalDbManager
{
    private readonly ILog logger;

    public bool Configured { get; }
    public bool Shared { get; }
    public string Instance { get; }

    public string SharedInstance { get; }

    /// <summary>
    /// When neither name is set, the argument check in GetInstanceInfo throws.
    /// </summary>
    public bool InstanceExists => GetInstanceInfo(SharedInstance ?? Instance).Exists;

    public bool InstanceRunning
    {
        get
        {
            var ii = GetInstanceInfo(SharedInstance ?? Instance);
            return ii.Exists && ii.IsRunning;
        }
    }

    public LocalDbManager(IDatabaseConnectionService connectionService, ILog logger)
    {
        this.logger = logger;
        var svrName = connectionService.GetDataSourceName();
        if (connectionService.IsLocalDB())
        {
            // "(localdb)\.\Shared" splits into three segments with "." second, giving Shared true,
            // SharedInstance ".\Shared" and Instance "Shared". "(localdb)\MSSQLLocalDB" gives two
            // segments, so it is not shared and Instance is "MSSQLLocalDB". A name without a
            // backslash leaves Configured false.
            var segments = svrName.Split(@"\");
            if (segments.Length > 1)
            {
                Shared = segments.Length > 2 && segments[1] == ".";
                if (Shared)
                {
                    SharedInstance = @".\" + segments.Last();
                    var ii = this.GetInstanceInfo(SharedInstance);
                    this.logger.Info($"Shared LocalDB instance is configured. {ii}");
                }

                // In the shared case this is the private name that CreateInstanceAsync creates and
                // then shares under the same name.
                Instance = segments.Last();
                Configured = !string.IsNullOrEmpty(Instance);
            }
        }
        if (Configured)
        {
            this.logger.Info($"LocalDB connection is configured. {GetInstanceInfo()}");
            this.logger.Info("LocalDB instances folder: " + SqlLocalDbApi.GetInstancesFolderPath());
        }
        else
        {
            this.logger.Info("LocalDB connection is not configured. Server: " + svrName);
        }
    }

    public void StartInstance()
    {
        // Prefers the shared name, so a shared configuration starts the instance through its
        // ".\name" form.
        var instName = SharedInstance ?? Instance;
        EnsureThat.EnsureArg.IsNotEmptyOrWhiteSpace(instName);
        using var localDB = new SqlLocalDbApi();
        logger.Info("Starting LocalDb instance: " + instName);
        var instance = localDB.StartInstance(instName);
        logger.Info("The instance has been started: " + instance);
    }

    public void StopInstance()
    {
        var instName = SharedInstance ?? Instance;
        EnsureThat.EnsureArg.IsNotEmptyOrWhiteSpace(instName);
        using var localDB = new SqlLocalDbApi();
        logger.Info("Stopping LocalDb instance: " + instName);
        localDB.StopInstance(instName);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. GetOrCreateInstance reuses an instance that
    /// already exists.
    /// </summary>
    public Task CreateInstanceAsync()
    {
        EnsureThat.EnsureArg.IsNotEmptyOrWhiteSpace(Instance);
        using var lb = new SqlLocalDbApi();
        var ver = lb.Versions.FirstOrDefault();

        logger.Info("Creating the LocalDb instance: " + Instance);
        lb.GetOrCreateInstance(Instance);
        if (Shared)
        {
            logger.Info("Sharing the LocalDb instance: " + Instance);
            lb.ShareInstance(Instance, Instance);
        }
        logger.Info($"LocalDB instance has been created. {GetInstanceInfo()}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// deleteFiles is passed straight to SqlLocalDbApi.DeleteInstance.
    /// </summary>
    public void DeleteInstance(bool deleteFiles = false)
    {
        EnsureThat.EnsureArg.IsNotEmptyOrWhiteSpace(Instance);
        using var lb = new SqlLocalDbApi();
        logger.Info("Deleting the LocalDb instance: " + Instance);
        lb.DeleteInstance(Instance, deleteFiles);
    }

    /// <summary>
    /// Returns true only when the instance exists and an installed LocalDB version has a higher
    /// major version than the instance and is at least 14. For example, an instance on 13.x with 13
    /// and 15 installed qualifies for 15. An instance already on 15 does not. Any exception is
    /// logged and gives false.
    /// </summary>
    public bool IsUpgradeAvailable()
    {
        try
        {
            InstanceInfo instance = GetInstanceInfo();
            if (instance?.Exists != true)
            {
                return false;
            }

            using var lb = new SqlLocalDbApi();
            var versions = lb.GetVersions();
            if (versions != null && versions.Any())
            {
                if (logger.IsInfoEnabled)
                {
                    foreach (var ver in versions)
                    {
                        logger.Info($"Installed LocalDB version: {ver.Version} {ver.Name} {ver.Exists}");
                    }
                }

                // If the instance's LocalDbVersion is null, the lifted comparison is false, so no
                // version qualifies.
                var maxVer = versions
                                    .Where(a => a.Exists && a.Version?.Major > instance.LocalDbVersion?.Major && a.Version?.Major >= 14)
                                    .OrderByDescending(a => a.Version)
                                    .FirstOrDefault();

                if (maxVer is not null)
                {
                    logger.Info($"LocalDB instance upgrade is avail from {instance.LocalDbVersion} to {maxVer.Version}");
                    return true;
                }
            }
            else
            {
                logger.Warn("Unable to get LocalDB versions");
            }
        }
        catch (Exception ex)
        {
            logger.Warn("Unable to check LocalDB upgrade conditions", ex);
        }

        return false;
    }

    public InstanceInfo GetInstanceInfo()
    {
        return GetInstanceInfo(Instance);
    }

    private InstanceInfo GetInstanceInfo(string instanceName)
    {
        // An empty name throws here, before the try block, so it is not turned into a non-existent
        // InstanceInfo.
        EnsureThat.EnsureArg.IsNotEmptyOrWhiteSpace(instanceName);
        try
        {
            using var lb = new SqlLocalDbApi();
            var ii = lb.GetInstanceInfo(instanceName);
            return ConvertInstanceInfo(ii);
        }
        catch (Exception ex)
        {
            this.logger.Warn("Unable to retreieve " + instanceName + " info", ex);
            return new InstanceInfo()
            {
                Name = instanceName,
                Exists = false
            };
        }
    }

    /// <summary>
    /// Maps the library's instance info field for field into the storage contract's InstanceInfo.
    /// </summary>
    private static InstanceInfo ConvertInstanceInfo(ISqlLocalDbInstanceInfo result)
    {
        return new()
        {
            ConfigurationCorrupt = result.ConfigurationCorrupt,
            Exists = result.Exists,
            IsAutomatic = result.IsAutomatic,
            IsRunning = result.IsRunning,
            IsShared = result.IsShared,
            LastStartTimeUtc = result.LastStartTimeUtc,
            LocalDbVersion = result.LocalDbVersion,
            Name = result.Name,
            NamedPipe = result.NamedPipe,
            OwnerSid = result.OwnerSid,
            SharedName = result.SharedName
        };
    }
}
