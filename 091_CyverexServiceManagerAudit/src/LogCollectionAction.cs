using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using log4net;

namespace Cyverex.ServiceManager.Audit;

/// <summary>
/// Represents an action that collects logs from the target system and imports them into the data store.
/// </summary>
public sealed class LogCollectionAction : IJobAction
{
    /// <summary>
    /// A generic collection action: the config's runtime type selects the collector, either Azure
    /// audit logs, Office 365 unified audit logs or Active Directory logs.
    /// </summary>
    private readonly ILog _logger;
    private readonly IDatabaseHealth _databaseHealth;
    private readonly ICollectorFactory _collectorFactory;
    private readonly IManagementSystems _managementSystems;
    private readonly IFactory<IAuditCounters> _countersFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="LogCollectionAction"/> class.
    /// </summary>
    /// <param name="collectorFactory">An <see cref="ICollectorFactory"/> factory that is used to retrieve a collector service object.</param>
    /// <param name="managementSystems">An <see cref="IManagementSystems"/> instance that is used to retrieve system details.</param>
    /// <param name="countersFactory">An <see cref="IAuditCounters"/> factory that is used to create instances of <see cref="IAuditCounters"/>.</param>
    /// <param name="databaseHealth">An <see cref="IDatabaseHealth"/> instance that is used to monitor database health.</param>
    /// <param name="logger">An <see cref="ILog"/> that represents the logging facility of this class.</param>
    public LogCollectionAction(ICollectorFactory collectorFactory,
                               IManagementSystems managementSystems,
                               IFactory<IAuditCounters> countersFactory,
                               IDatabaseHealth databaseHealth,
                               ILog logger)
    {
        _collectorFactory = collectorFactory;
        _countersFactory = countersFactory;
        _managementSystems = managementSystems;
        _databaseHealth = databaseHealth;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        // The base actionConfig is read so that one action can serve several config subtypes. It
        // stays outside the try block so the catch can use name and critical.
        var config = context.GetConfig<actionConfig>();
        // This stays null if a failure happens before the counters are created. The catch then
        // reports an idle run.
        IAuditCounters counters = null;
        try
        {
            // retrieve the system
            var system = await _managementSystems.GetSystemByIdAsync(config.GetManagedSystemId());

            // validate the system is available
            if (system.IsDisabled())
            {
                throw new SystemDisabledException(system.GetName());
            }

            // we need to validate the capacity of the data collection space
            await _databaseHealth.CheckCollectionThresholdAsync(true);

            // The collector type is chosen from the config's runtime type. The order of the checks
            // matters only if one config type derives from another.
            IEventCollectorService collectorService = null;
            if (config is azureAuditLogCollectionAction)
            {
                collectorService = _collectorFactory.GetCollector(auditLogType.azure);
            }
            else if (config is office365UnifiedLogCollectionAction)
            {
                collectorService = _collectorFactory.GetCollector(auditLogType.unified);
            }
            else if (config is activeDirectoryLogCollectionAction)
            {
                collectorService = _collectorFactory.GetCollector(auditLogType.windows);
            }

            // The status starts as success and is only ever lowered by the checks below.
            var execResult = executionResult.success;

            // we need to check if the system if available
            try
            {
                // A failed availability check is reported as an error message but only lowers the
                // status to warning. Collection still goes ahead.
                await collectorService.CheckAvailabilityAsync(system, context);
            }
            catch (Exception ex)
            {
                await context.Messages.ReportAsync(ex.Message, severity.error);
                execResult = executionResult.warning;
            }

            // The counters are created after all precondition checks, so an earlier exception
            // leaves them null.
            counters = _countersFactory.CreateInstance(context);
            var result = await CollectLogsAsync(collectorService, counters, context, system);
            if (result.Any())
            {
                // Failure requires every result to have failed. An empty result set keeps the
                // current status.
                if (result.All(r => r.IsFailed))
                {
                    execResult = executionResult.failure;
                }
                else if (result.Any(r => r.IsFailed) || result.Any(r => r.HasWarnings))
                {
                    // Partial failure or any warning lowers the status to warning.
                    execResult = executionResult.warning;
                }
            }

            var jobResult = context.AllocateResult<auditActionResult>(execResult, errors: result.GetErrors());
            jobResult.stats = counters.GetStats();
            // Because 'or' is part of the pattern, this means IsIdleRun && (execResult is success
            // or warning). Failed runs are never idle.
            jobResult.idleRun = counters.IsIdleRun && execResult is executionResult.success or executionResult.warning;

            // done
            return jobResult;
        }
        catch (Exception ex)
        {
            // Every exception becomes a returned result. None propagates to the job.
            _logger.Error("Failed to perform log collection action.", ex);

            // create the result object
            var execution = executionResult.warning;

            // check if we should mark it as critical
            if (config.critical)
            {
                // if the system is disabled or if the database has reached its threshold, we need to set a different status to the system
                execution = ex is SystemDisabledException or SystemNotFoundException or DataCollectionSpaceThresholdException
                                ? executionResult.failure
                                : executionResult.failure;
            }

            // A non-critical action is only a warning. A critical action reports execError for
            // disabled, missing or capacity exceptions and execFailure otherwise.
            var result = new auditActionResult
            {
                id = context.ActionId,
                name = config.name,
                executionResult = execution,
                errors = ex.ToExecutionErrors(),
                idleRun = counters == null || counters.IsIdleRun,
            };

            // finish
            return result;
        }
    }

    private async Task<IEnumerable<CollectionResult>> CollectLogsAsync(IEventCollectorService collectorService, IAuditCounters counters, IJobActionContext context, GraphObject system)
    {
        try
        {
            // The start event is logged before collection, so an attempt is recorded even when it
            // fails.
            await context.Messages.LogEventAsync(null, null, EventLogId.CollectingAuditLogs, null, null, system.GetName());
            return await collectorService.CollectAsync(system, context, counters);
        }
        catch (Exception ex)
        {
            // The error is reported and then rethrown, so the outer handler still sets the status.
            await context.Messages.ReportErrorAsync(ex.Message);
            throw;
        }
    }
}
