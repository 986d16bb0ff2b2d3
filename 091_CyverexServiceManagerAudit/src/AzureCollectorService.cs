/*
 * Collects Azure Active Directory audit events for an Office tenant as a job action. It validates
 * the system, reads the action configuration and asks the reconcile service for an optional start
 * time. It then hands the tenant, the configured sources and that time to the log reader, together
 * with an EventConsumer built from the injected services. A returned time marks a reconciliation
 * run: it is reported as a job message before reading and recorded through the reconcile service
 * afterwards. The reader's count becomes a single "AzureActiveDirectory" result. Availability
 * checks use the same reader, and any failure is rethrown as UnavailableException.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit;
using Cyverex.ServiceManager.Storage.Contracts;
using EnsureThat;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit;

public class AzureCollectorService : IAzureCollectorService
{
    #region Fields

    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IAzureLogReader azureLogReader;
    private readonly IReconcileService reconcileService;
    private readonly IDatabaseHealth databaseHealth;

    #endregion

    #region Constructors

    public AzureCollectorService(IRequestService requestService, IAzureLogReader azureLogReader,
        IReconcileService reconcileService, IDatabaseHealth databaseHealth, ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.azureLogReader = azureLogReader;
        this.reconcileService = reconcileService;
        this.databaseHealth = databaseHealth;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Also passed to the reconcile service, so reconciliation state is looked up and updated per
    /// system id together with this log type.
    /// </summary>
    public auditLogType Type => auditLogType.azure;

    #endregion

    #region Methods

    public async Task<IEnumerable<CollectionResult>> CollectAsync(GraphObject system,
        IJobActionContext context, IAuditCounters counters)
    {
        // The `!= true` comparison rejects both a null system and a system that is not an Office
        // tenant; for a null system the exception carries a null id.
        if (system?.IsOfficeTenant() != true)
        {
            throw new SystemNotFoundException(Errors.Common_UnableDetermineSystemId, system?.GetId());
        }
            
        context.ThrowIfCancellationRequested();

        var actionConfig = context.GetConfig<azureAuditLogCollectionAction>();
        EnsureArg.IsNotNull(actionConfig, nameof(actionConfig));

        // A non-null result marks a reconciliation run. The reader then skips its
        // stop-at-known-event check. Null means a normal incremental run.
        var fromTime = await reconcileService.GetReconcileTimeAsync(system.GetId(), Type,
            actionConfig.performReconciliation, actionConfig.reconciliationWindow,
            actionConfig.reconciliationPeriod);

        if (fromTime.HasValue)
        {
            await context.Messages.ReportAsync(Messages.Job_AzureAuditReconciliation);
            logger.Warn($"Performing {Type} reconciliation. System: {system}");
        }

        counters.SetRecordTypes(AuditLogRecordType.AzureActiveDirectoryAccountLogon);
        // A new consumer is built on every call, so nothing it buffers or counts is carried over
        // between collections.
        var consumer = new EventConsumer(
            this.requestService, 
            context, 
            counters, 
            this.reconcileService, 
            this.databaseHealth,
            this.logger);
        var logCount = await CollectAzureLogsAsync(system, consumer, actionConfig.auditLogSources, fromTime);

        // Runs only after collection finished without throwing, so a failed reconciliation run
        // does not record its completion time.
        if (fromTime.HasValue)
        {
            await reconcileService.UpdateLastTimeAsync(system.GetId(), Type);
        }

        return new[]
        {
            new CollectionResult
            {
                SourceName = "AzureActiveDirectory",
                EventCount = logCount
            }
        };
    }

    public async Task CheckAvailabilityAsync(GraphObject system, IJobActionContext context)
    {
        // Unlike CollectAsync, a null or non-tenant system is skipped silently instead of raising
        // an error.
        if (system?.IsOfficeTenant() != true)
        {
            return;
        }

        try
        {
            await azureLogReader.CheckAvailabilityAsync(system);
        }
        catch (Exception ex)
        {
            // Only the original message text is kept in the new exception; the original exception
            // is not attached as its inner exception.
            throw new UnavailableException(string.Format(Errors.Audit_AzureLogAvailabilityFailed, ex.Message));
        }
    }

    private async Task<int> CollectAzureLogsAsync(GraphObject tenant, IEventConsumer eventConsumer,
        IEnumerable<string> sources, DateTime? fromTime)
    {
        // The timer only feeds the elapsed time in the log line. The finally block disposes it
        // even when the reader throws, and the exception still propagates.
        var timer = TimeWatcher.Create().Start();
        try
        {
            var logCount = await azureLogReader.GetLogsAsync(tenant, eventConsumer, fromTime, sources);
            logger.Info($"Retrieved logs from '{tenant}'. Count: {logCount} Time: {timer.Elapsed}");
            return logCount;
        }
        finally
        {
            timer?.Dispose();
        }
    }

    #endregion
}
