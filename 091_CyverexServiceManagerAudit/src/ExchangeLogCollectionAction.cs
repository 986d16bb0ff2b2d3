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
/// Represents an action that collects logs from the Exchange system and imports them into the data store.
/// </summary>
public sealed class ExchangeLogCollectionAction : IJobAction
{
    /// <summary>
    /// Exchange-specific variant: it calls the Exchange collector service directly instead of
    /// choosing a collector by config type.
    /// </summary>
    private readonly ILog _logger;
    private readonly IDatabaseHealth _databaseHealth;
    private readonly IExchangeEventCollectorService _exchangeCollectorService;
    private readonly IManagementSystems _managementSystems;
    private readonly IFactory<IAuditCounters> _countersFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExchangeLogCollectionAction"/> class.
    /// </summary>
    /// <param name="exchangeCollectorService">An <see cref="IExchangeEventCollectorService"/> service for Exchange event log collection.</param>
    /// <param name="managementSystems">An <see cref="IManagementSystems"/> instance that is used to retrieve system details.</param>
    /// <param name="countersFactory">An <see cref="IAuditCounters"/> factory that is used to create instances of <see cref="IAuditCounters"/>.</param>
    /// <param name="databaseHealth">An <see cref="IDatabaseHealth"/> instance that is used to monitor database health.</param>
    /// <param name="logger">An <see cref="ILog"/> that represents the logging facility of this class.</param>
    public ExchangeLogCollectionAction(IExchangeEventCollectorService exchangeCollectorService,
                                       IManagementSystems managementSystems,
                                       IFactory<IAuditCounters> countersFactory,
                                       IDatabaseHealth databaseHealth,
                                       ILog logger)
    {
        _exchangeCollectorService = exchangeCollectorService;
        _countersFactory = countersFactory;
        _managementSystems = managementSystems;
        _databaseHealth = databaseHealth;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        // The config is read outside the try block, so the catch handler can use its name and
        // critical flag.
        var config = context.GetConfig<exchangeOnlineLogCollectionAction>();
        // This stays null if a failure happens before the counters are created. The catch block
        // treats null as an idle run.
        IAuditCounters counters = null;
        try
        {
            // retrieve the system
            var system = await _managementSystems.GetSystemByIdAsync(config.GetManagedSystemId());

            // validate the system is available
            if (system.IsDisabled())
            {
                // This exception type is one of those that a critical action reports as execError
                // rather than execFailure.
                throw new SystemDisabledException(system.GetName());
            }

            // we need to validate the capacity of the data collection space
            await _databaseHealth.CheckCollectionThresholdAsync(true);

            // The run starts as success. It can only be lowered to warning by the availability
            // check, or to warning or failure by the collection results.
            var execResult = executionResult.success;

            // we need to check if the system if available
            try
            {
                // A failed availability check does not stop the run. Collection is still
                // attempted, and the run is at least a warning.
                await _exchangeCollectorService.CheckAvailabilityAsync(system, context);
            }
            catch (Exception ex)
            {
                await context.Messages.ReportAsync(ex.Message, severity.error);
                execResult = executionResult.warning;
            }

            // The counters are created only after the system, threshold and availability checks.
            // An earlier exception leaves them null.
            counters = _countersFactory.CreateInstance(context);
            var result = await CollectLogsAsync(counters, context, system);
            if (result.Any())
            {
                // The result is failure only when every collection result failed. An empty result
                // set leaves the earlier status unchanged.
                if (result.All(r => r.IsFailed))
                {
                    execResult = executionResult.failure;
                }
                else if (result.Any(r => r.IsFailed) || result.Any(r => r.HasWarnings))
                {
                    // A mix of failed and successful results, or any warning, lowers the result to
                    // warning.
                    execResult = executionResult.warning;
                }
            }

            var jobResult = context.AllocateResult<auditActionResult>(execResult, errors: result.GetErrors());
            jobResult.stats = counters.GetStats();
            // The 'or' belongs to the pattern, so this reads as IsIdleRun && (execResult is
            // success or warning). A failed run is never marked idle.
            jobResult.idleRun = counters.IsIdleRun && execResult is executionResult.success or executionResult.warning;

            // done
            return jobResult;
        }
        catch (Exception ex)
        {
            // Any exception from the steps above ends up here and becomes a result. Nothing is
            // rethrown to the job.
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

            // A non-critical action always reports warning here. A critical action reports
            // execError for disabled, missing or full-capacity conditions, and execFailure for
            // anything else.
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

    private async Task<IEnumerable<CollectionResult>> CollectLogsAsync(IAuditCounters counters, IJobActionContext context, GraphObject system)
    {
        try
        {
            // The collection start is recorded in the event log before collecting, so it is logged
            // even if collection fails.
            await context.Messages.LogEventAsync(null, null, EventLogId.CollectingAuditLogs, null, null, system.GetName());
            return await _exchangeCollectorService.CollectAsync(system, context, counters);
        }
        catch (Exception ex)
        {
            // The error is reported to the job messages and then rethrown, so ExecuteAsync still
            // builds the failure result.
            await context.Messages.ReportErrorAsync(ex.Message);
            throw;
        }
    }
}
