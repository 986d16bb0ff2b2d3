/*
 * Collects Exchange Online audit events for an Office tenant and checks whether the configured log
 * source can be reached. CollectAsync validates the tenant and asks the reconcile service for an
 * optional start time. It then hands off to CollectExchangeLogsAsync, which picks one of three
 * readers by log source and feeds the records into a new EventConsumer. If the configured source
 * fails with a cmdlet or forbidden error, collection runs once more through the REST unified log
 * reader, and the error is kept as a warning. The reconcile time is recorded only after collection
 * returns without an unhandled exception.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Exceptions;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit;
using Cyverex.ServiceManager.Storage.Contracts;
using EnsureThat;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit
{
    public class ExchangeEventCollectorService : IExchangeEventCollectorService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IUnifiedLogReader unifiedLogRestReader;
        private readonly IExchangeUnifiedLogReader exoUnifiedLogReader;
        private readonly IExchangeAdminLogReader adminLogReader;
        private readonly IReconcileService reconcileService;
        private readonly IDatabaseHealth databaseHealth;

        public ExchangeEventCollectorService(
            IRequestService requestService,
            IUnifiedLogReader unifiedLogRestReader,
            IExchangeUnifiedLogReader exoUnifiedLogReader,
            IExchangeAdminLogReader adminLogReader,
            IDatabaseHealth databaseHealth,
            IReconcileService reconcileService,
            ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.reconcileService = reconcileService;
            this.unifiedLogRestReader = unifiedLogRestReader;
            this.exoUnifiedLogReader = exoUnifiedLogReader;
            this.adminLogReader = adminLogReader;
            this.databaseHealth = databaseHealth;
        }

        /// <summary>
        /// This value is the key passed to the reconcile service, both when reading and when
        /// updating the reconciliation time.
        /// </summary>
        public auditLogType Type => auditLogType.exchange;

        /// <summary>
        /// Returns a single-element array holding one result for the whole tenant, whichever reader
        /// produced the count.
        /// </summary>
        public async Task<IEnumerable<CollectionResult>> CollectAsync(GraphObject system, IJobActionContext context, IAuditCounters counters)
        {
            // This guard also runs when system is null, and then no id is available for the error.
            if (system == null || !system.IsOfficeTenant())
                throw new SystemNotFoundException(Errors.Common_UnableDetermineSystemId, new[] { system?.GetId() });

            // Cancellation is checked before any reconcile lookup or reader call starts.
            context.ThrowIfCancellationRequested();
            var actionConfig = context.GetConfig<exchangeOnlineLogCollectionAction>();
            // A missing exchangeOnlineLogCollectionAction config fails here, before the reconcile
            // service is contacted.
            EnsureArg.IsNotNull(actionConfig, nameof(actionConfig));
            // A value means a reconciliation run is due. Readers receive this value unchanged as
            // their start time, including when it is null.
            DateTime? fromTime = await reconcileService.GetReconcileTimeAsync(
                system.GetId(),
                Type,
                actionConfig.performReconciliation,
                actionConfig.reconciliationWindow, 
                actionConfig.reconciliationPeriod);

            if (fromTime.HasValue)
            {
                await context.Messages.ReportAsync(Messages.Audit_ExchangeLogsReconciliation);
                logger.Warn($"Performing {Type} reconciliation. System: {system}");
            }

            var result = new CollectionResult
            {
                SourceName = "ExchangeOnline",
                EventCount = 0
            };
            try
            {
                result.EventCount = await CollectExchangeLogsAsync(actionConfig.logSource, context, counters, system, actionConfig, fromTime);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to collect EXO logs", ex);
                // Only these two exception types lead to the fallback. Any other exception is
                // rethrown, so UpdateLastTimeAsync is skipped and the reconcile state stays
                // unchanged.
                if (!(ex is ExchangeCmdletFailedException || ex is ExchangeLogForbiddenException))
                    throw;

                await context.Messages.ReportWarningAsync(Messages.Audit_ExoEventPowershellCollectionFailed, ex.Message);
                // The fallback always uses the management activity reader with the same fromTime.
                // If this call also throws, the exception leaves the method and nothing is added
                // to Warnings.
                result.EventCount = await CollectExchangeLogsAsync(exchangeOnlineLogSource.managementActivityLog, context, counters, system, actionConfig, fromTime);
                result.Warnings.Add(ex);
            }

            if (fromTime.HasValue)
            {
                // This runs only when a reconciliation time was used, so the last reconcile time
                // moves forward only after a reconciled collection.
                await reconcileService.UpdateLastTimeAsync(system.GetId(), Type);
            }
            return new[] { result };
        }

        public async Task CheckAvailabilityAsync(GraphObject system, IJobActionContext context)
        {
            // Unlike CollectAsync, a null or non-tenant system, or a missing config, returns
            // quietly instead of throwing.
            if (system == null || !system.IsOfficeTenant()) return;

            var actionConfig = context.GetConfig<exchangeOnlineLogCollectionAction>();
            if (actionConfig == null) return;
            try
            {
                ICloudLogReader logReader = null;
                // Each log source maps to the same reader that CollectExchangeLogsAsync uses for
                // it, so the check exercises the reader that collection will use.
                if (actionConfig.logSource == exchangeOnlineLogSource.adminAuditLog)
                    logReader = adminLogReader;
                else if (actionConfig.logSource == exchangeOnlineLogSource.exchangeOnlineUnifiedLog)
                    logReader = exoUnifiedLogReader;
                else if (actionConfig.logSource == exchangeOnlineLogSource.managementActivityLog)
                    logReader = unifiedLogRestReader;
                await logReader.CheckAvailabilityAsync(system);
            }
            catch (Exception ex)
            {
                // Any failure in the check is reported as UnavailableException. Only the original
                // message is carried over; the original exception is not attached.
                throw new UnavailableException(string.Format(Errors.Audit_ExchangeOnlineLogAvailabilityFailed, ex.Message));
            }
        }

        private async Task<int> CollectExchangeLogsAsync(
            exchangeOnlineLogSource logSource, IJobActionContext context, IAuditCounters counters,
            GraphObject tenant, exchangeOnlineLogCollectionAction actionconfig, DateTime? fromTime)
        {
            // The timer is disposed when the method exits; its elapsed time is logged at the end.
            using var timer = TimeWatcher.Create().Start();
            var recordTypes = new[] { AuditLogRecordType.ExchangeAdmin };
            // Only ExchangeAdmin records are requested, and the counters are told the same record
            // types before any reader runs.
            counters.SetRecordTypes(new[] { AuditLogRecordType.ExchangeAdmin });
            // A new consumer is created on each call, so the fallback collection in CollectAsync
            // gets a fresh consumer and does not reuse the failed attempt's state.
            var consumer = new EventConsumer(requestService, context, counters, reconcileService, databaseHealth, logger);
            int totalCollected = 0;
            // Any source other than the admin audit log or the EXO unified log falls through to
            // the REST reader in the else branch.
            if (logSource == exchangeOnlineLogSource.adminAuditLog)
            {
                logger.Info($"Reading EXO admin logs from '{tenant}");
                await context.Messages.ReportAsync(Messages.Audit_CollectingExoAdminLogs);
                totalCollected = await adminLogReader.GetLogsAsync(tenant,
                    consumer,
                    fromTime,
                    actionconfig.parallelismDegree,
                    actionconfig.pageSize,
                    actionconfig.clientTimeout,
                    context.CancellationToken);
            }
            else if (logSource == exchangeOnlineLogSource.exchangeOnlineUnifiedLog)
            {
                logger.Info($"Reading EXO PS unified logs from '{tenant}");
                await context.Messages.ReportAsync(Messages.Audit_CollectingExoUnifiedLogs);
                // The PowerShell unified reader gets page size and client timeout. The REST reader
                // below gets only the degree of parallelism.
                totalCollected = await exoUnifiedLogReader.GetLogsAsync(tenant,
                    recordTypes,
                    consumer,
                    fromTime,
                    actionconfig.parallelismDegree,
                    actionconfig.pageSize,
                    actionconfig.clientTimeout,
                    context.CancellationToken);
            }
            else
            {
                logger.Info($"Reading EXO REST unified logs from '{tenant}");
                await context.Messages.ReportAsync(Messages.Audit_CollectingRestUnifiedLogs);
                totalCollected = await unifiedLogRestReader.GetLogsAsync(tenant,
                    recordTypes,
                    consumer,
                    fromTime,
                    actionconfig.parallelismDegree,
                    context.CancellationToken);
            }
            // The count logged and returned is exactly what the chosen reader reported.
            logger.Info($"Retrieved EXO logs from '{tenant}'. Count: {totalCollected} Time: {timer.Elapsed}");
            return totalCollected;
        }
    }
}
