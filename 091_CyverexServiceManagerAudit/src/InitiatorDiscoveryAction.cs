using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Audit;

/// <summary>
/// Represents the action that runs the initiator discovery.
/// </summary>
public sealed class InitiatorDiscoveryAction : IJobAction
{
    /// <summary>
    /// Unlike the collection actions, this action does not check the data collection capacity.
    /// </summary>
    private readonly ILog _logger;
    private readonly AuditSettings _defaultSettings;
    private readonly IAuditService _auditService;
    private readonly IManagementSystems _managementSystems;
    private readonly IFactory<IAuditCounters> _countersFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="InitiatorDiscoveryAction"/> class.
    /// </summary>
    /// <param name="auditService">An <see cref="IAuditService"/> instance.</param>
    /// <param name="managementSystems">An <see cref="IManagementSystems"/> instance that is used to retrieve system details.</param>
    /// <param name="countersFactory">An <see cref="IAuditCounters"/> factory that is used to create instances of <see cref="IAuditCounters"/>.</param>
    /// <param name="settings">A <see cref="AuditSettings"/> that is used to read settings.</param>
    /// <param name="logger">An <see cref="ILog"/> that represents the logging facility of this class.</param>
    public InitiatorDiscoveryAction(IAuditService auditService,
                                    IManagementSystems managementSystems,
                                    IFactory<IAuditCounters> countersFactory,
                                    IOptions<AuditSettings> settings,
                                    ILog logger)
    {
        _auditService = auditService;
        _countersFactory = countersFactory;
        _managementSystems = managementSystems;
        _logger = logger;
        // If the options or their value are null, a default AuditSettings is used, so
        // _defaultSettings is never null.
        _defaultSettings = settings?.Value ?? new AuditSettings();
    }

    /// <inheritdoc />
    public async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        // validate the config is the action we need
        var auditConfig = context.GetConfig<initiatorDiscoveryAction>();
        // Unlike the collection actions, this throws when the config is not an
        // initiatorDiscoveryAction, and it does so before the try block.
        EnsureArg.IsNotNull(auditConfig);

        // execute the action
        _logger.Info($"Starting the initiator discovery action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        // Only the disabled, not-found and capacity exceptions are turned into a result. Every
        // other exception is rethrown to the job.
        try
        {
            // retrieve the system
            var system = await _managementSystems.GetSystemByIdAsync(auditConfig.managedSystemId);
            // This check runs before the counters are created, so a disabled system yields no
            // stats.
            if (system.IsDisabled())
            {
                throw new SystemDisabledException(system.GetName());
            }

            // create the instance of the counters
            var counters = _countersFactory.CreateInstance(context);

            // check if we should use the global settings or the ones specified which might be override the value.
            var windowExpirationPeriod = auditConfig.expirationPeriod == 0 ? _defaultSettings.AuditSkipPeriod : TimeSpan.FromHours(auditConfig.expirationPeriod);

            // start the instance discovery
            await AnalyzeLogsAsync(context, counters, system, windowExpirationPeriod);

            // finish
            _logger.Info("Initiator discovery has completed.");

            // Success is reported whenever the discovery completes without throwing. There is no
            // warning or failure path based on results.
            var result = new auditActionResult
            {
                id = context.ActionId,
                name = auditConfig.name,
                executionResult = executionResult.success,
                errors = null,
                stats = counters.GetStats(),
                idleRun = counters.IsIdleRun
            };

            // done
            return result;
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to perform initiator discovery.", ex);

            // check if we need to return error or throw an exception
            if (ex is SystemDisabledException or SystemNotFoundException or DataCollectionSpaceThresholdException)
            {
                // This result sets no stats or idleRun for these known conditions.
                var result = new auditActionResult
                {
                    id = context.ActionId,
                    name = auditConfig.name,
                    executionResult = executionResult.failure,
                    errors = ex.ToExecutionErrors(),
                };

                // done
                return result;
            }

            // Rethrowing keeps the original stack. The caller decides how unexpected discovery
            // errors are handled.
            throw;
        }
    }

    /// <summary>
    /// For example, an expirationPeriod of 6 in the config becomes a 6-hour window. A value of 0
    /// uses AuditSkipPeriod from the settings.
    /// </summary>
    private async Task AnalyzeLogsAsync(IJobActionContext context, IAuditCounters counters, GraphObject system, TimeSpan expirationPeriod)
    {
        try
        {
            await context.Messages.LogEventAsync(null, null, EventLogId.ProcessingAuditLogs, null, null, system.GetName());
            await _auditService.DiscoverInitiatorsAsync(system.GetId(), counters, expirationPeriod, context);
        }
        catch (Exception ex)
        {
            // The error is reported with the localized processing-failed message, then rethrown so
            // ExecuteAsync can classify it.
            await context.Messages.ReportErrorAsync(Messages.Job_AuditProcessingFailed, ex.Message);
            throw;
        }
    }
}
