/*
 * At initialization, ensures a default database storage record exists. It reads the current
 * connection info, copies its retriable-error rules and timeouts into a storage model, and creates
 * that model only when GetConfigStorageAsync finds none. The record is typed as local or SQL
 * storage depending on the connection. Any exception is logged as a warning rather than rethrown,
 * so startup carries on without the record.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Extensions;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;
using Resources = Cyverex.ServiceManager.Resources.Messages;

namespace Cyverex.ServiceManager.Storage.Management;

public partial class StorageMgmtInitTask : IInitializationTask
{
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IDatabaseConnectionService databaseConnectionService;

    public StorageMgmtInitTask(IRequestService requestService, IDatabaseConnectionService databaseConnectionService, ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.databaseConnectionService = databaseConnectionService;
    }

    public Task InitializeAsync() => CreateConfigStorageAsync();

    private async Task CreateConfigStorageAsync()
    {
        try
        {
            // Retrieve legacy settings
            var settings = await GetLegacySettingsAsync();

            // Create a storage settings
            var connectionInfo = databaseConnectionService.GetConnectionInfo();
            // The null-conditionals leave retryErrors null when there are no settings or no retry
            // list; each rule is copied field by field into the storage model type.
            var retryErrors = connectionInfo.Settings?.RetryErrors?.Select(b => new storageRetriableError
            {
                errorCode = b.ErrorCode,
                maxRetries = b.MaxRetries,
                retryDelay = b.RetryDelay
            })?.ToArray();
            // Falling back to a new settings object keeps the timeout reads below from throwing
            // when Settings is null.
            var dbsettings = connectionInfo.Settings ?? new();
            var dbstorage = await GetConfigStorageAsync();

            // Creating only when no storage is found keeps repeated startups from adding duplicate
            // records.
            if (dbstorage is null)
            {
                var value = new databaseStorage
                {
                    name = Resources.Messages.Storage_DefaultStorageName,
                    commandTimeout = dbsettings.CommandTimeout,
                    maintenanceLockTimeout = dbsettings.MaintenanceLockTimeout,
                    maintenanceCommandTimeout = dbsettings.MaintenanceCommandTimeout,
                    connectionTimeout = connectionInfo.ConnectionBuilder.ConnectTimeout,
                    retriableErrors = retryErrors
                };

                // A LocalDB connection gets the local storage type; every other connection gets
                // the SQL type.
                if (connectionInfo.ConnectionBuilder.IsLocalDb())
                {
                    value.SetObjectType("cyverex.graph.localDatabaseStorage");
                }
                else
                {
                    value.SetObjectType("cyverex.graph.sqlDatabaseStorage");
                }

                // The creation runs under system flow, and the returned item is discarded.
                _ = await requestService.CreateAsync(GraphPath.Storages, value, ExecutionFlow.System);
            }
        }
        catch (Exception e)
        {
            // Failures in the lookups are caught here as well, not just failures in the create
            // call.
            logger.Warn("Failed to create storage settings:", e);
        }
    }

    private async Task<storageSettings> GetLegacySettingsAsync()
    {
        // Reads a service settings item by fixed path and id; a missing item gives null, which
        // then propagates through the conversion below.
        var item = await requestService.TryGetAsync(new[]
        {
            GraphPath.ServiceSettings,
            "094781F7-355B-4B95-8452-716CB95380B0"
        }, flow: ExecutionFlow.System);

        var settings = item?.ToDerivedType<storageSettings>();

        return settings;
    }
}
