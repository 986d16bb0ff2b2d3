/*
 * Runs the storage health checks: a startup and connection probe, a throttled data-collection
 * space check that throws once usage passes its limit, and a used-space check that raises or
 * suppresses a storage alert. Both limits come from storage settings, read through the request
 * service and cached under one key. Reset clears that cache entry and the throttle timestamp, so
 * the next calls reread the settings and run the collection check at once. Instance fields carry
 * the throttle state from one call to the next.
 */
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;

namespace Cyverex.ServiceManager.Storage;

public class DatabaseHealth : IDatabaseHealth
{
    /// <summary>
    /// Passed as the timeout to the connection check so a health probe fails fast.
    /// </summary>
    private const int FastQueriesTimeout = 5;
    private readonly ILog logger;
    private readonly IDatabaseService databaseService;
    private readonly IDatabaseInitializer databaseInitializer;
    private readonly IDatabaseMetadata databaseMetadata;
    private readonly IRequestService requestService;
    private readonly ICacheService cacheService;
    private readonly IStorageAlerts storageAlerts;
    private TimeSpan ThresholdCheckInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Starting at DateTime.MinValue means the first unforced call always passes the interval test.
    /// </summary>
    private DateTime lastCollectionTresholdCheck = DateTime.MinValue;

    public DatabaseHealth(IDatabaseMetadata databaseMetadata, IDatabaseService databaseService, IDatabaseInitializer databaseInitializer,
        IRequestService requestService, IStorageAlerts storageAlerts, ICacheService cacheService, ILog logger)
    {
        this.logger = logger;
        this.databaseService = databaseService; 
        this.databaseMetadata = databaseMetadata;
        this.databaseInitializer = databaseInitializer;
        this.requestService = requestService;
        this.cacheService = cacheService;
        this.storageAlerts = storageAlerts;
    }

    public async Task CheckHealthAsync()
    {
        // A failure recorded during database startup is rethrown before any probe runs, so callers
        // see the original startup error.
        if (databaseInitializer.StartupFailure != null)
        {
            throw databaseInitializer.StartupFailure;
        }
        await databaseService.CheckConnectionAsync(timeout: FastQueriesTimeout);
        await databaseMetadata.CheckOwnerAsync();
    }

    public async Task CheckCollectionThresholdAsync(bool force)
    {
        // Example: a check at t=0s, then a call at t=20s is skipped (20s is not over 30s) and a
        // call at t=31s runs; force skips the interval test.
        if (force || DateTime.UtcNow - lastCollectionTresholdCheck > ThresholdCheckInterval)
        {
            // The timestamp is set before the queries, so a throwing check still delays the next
            // unforced attempt by the interval.
            lastCollectionTresholdCheck = DateTime.UtcNow;
            var threshold = await GetThresholdAsync();
            // A limit of zero or less turns this check off.
            if (threshold.DataCollection > 0)
            {
                var current = await databaseMetadata.GetUsedSpacePercentageAsync();
                // The comparison is strict, so 80% used with a limit of 80 passes.
                if (current > threshold.DataCollection)
                {
                    logger.Error($"DB health check failed. Used: {current} Threshold: {threshold.DataCollection}");
                    var configSz = await databaseMetadata.GetMaxDatabaseSizeAsync();
                    // The exception message shows the configured maximum database size, not the
                    // percentage.
                    throw new DataCollectionSpaceThresholdException(string.Format(Errors.Storage_CollectionSpaceThreshold, configSz.FormatSize()));
                }
            }
        }
    }

    /// <summary>
    /// Runs on every call with no throttle. It creates the alert when usage is over the limit and
    /// suppresses it otherwise, including when the limit is zero or less.
    /// </summary>
    public async Task<bool> CheckSpaceReachedThresholdAsync()
    {
        bool thresholdExceeded = false;
        var threshold = await GetThresholdAsync();
        if (threshold.UsedSpace > 0)
        {
            var usedPercents = await databaseMetadata.GetUsedSpacePercentageAsync();
            thresholdExceeded = usedPercents > threshold.UsedSpace;
            // The extra size queries run only when debug logging is on, so normal runs make a
            // single metadata call.
            if (logger.IsDebugEnabled)
            {
                var maxSize = await databaseMetadata.GetMaxDatabaseSizeAsync();
                var dbSize = await databaseMetadata.GetDatabaseSizeAsync();
                logger.Debug($"Checking DB space threshold. Limit: {threshold.UsedSpace} Used%: {usedPercents} Max size: {maxSize} Allocated: {dbSize.RowsAllocated} Used: {dbSize.RowsUsed}");
            }
        }

        if (thresholdExceeded)
        {
            await storageAlerts.CreateSizeThresholdAlertAsync();
        }
        else
        {
            await storageAlerts.SuppressSizeThresholdAlertAsync();
        }
        return thresholdExceeded;
    }
    public void Reset()
    {
        // This key must match the one in GetThresholdAsync, or Reset would leave stale limits
        // cached.
        const string cacheKey = "dbThreshold";
        cacheService.Remove(cacheKey);
        lastCollectionTresholdCheck = DateTime.MinValue;
    }
    private async Task<Thresholds> GetThresholdAsync()
    {
        const string cacheKey = "dbThreshold";
        // The factory runs only when the key is missing from the cache, and it fetches just the
        // two threshold properties from storage settings.
        var dbThreshold = await cacheService.GetOrAddAbsoluteAsync(cacheKey, async () =>
        {
            var cfg = await requestService.GetAsync<storageSettings>(GraphPath.StorageSettings, new[] { nameof(storageSettings.dataCollectionUsedSpaceThreshold),
                                                                                                nameof(storageSettings.usedSpaceAlertThreshold)});
            return new Thresholds
            {
                DataCollection = cfg.dataCollectionUsedSpaceThreshold,
                UsedSpace = cfg.usedSpaceAlertThreshold,
            };
        });
        return dbThreshold;
    }

    internal class Thresholds
    {
        internal int DataCollection { get; set; }
        internal int UsedSpace { get; set; }

    }
}
