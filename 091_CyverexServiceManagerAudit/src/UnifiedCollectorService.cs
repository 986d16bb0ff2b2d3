/*
 * Collects Office 365 unified audit logs for a tenant system as a job action. Reading goes through
 * either an Exchange Online reader or a REST management activity reader, chosen by the action
 * configuration. CollectAsync asks the reconcile service whether a reconciliation is due and runs
 * CollectUnifiedLogsAsync from the resulting start time. It records the reconciliation only after
 * collection returns. If the Exchange path fails with either of two Exchange exceptions,
 * collection is run again once through the management activity source, and the exception is kept
 * as a warning. CollectUnifiedLogsAsync resolves the record types and passes a new EventConsumer
 * to the chosen reader.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Audit
{
    [Injectable(typeof(IUnifiedCollectorService))]
    [Injectable(typeof(IEventCollectorService), Name = CollectorNames.UnifiedAuditLog)]
    public class UnifiedCollectorService : IUnifiedCollectorService, IEventCollectorService
    {
        private readonly ILog logger;

        private readonly IRequestService requestService;

        private readonly IUnifiedLogReader unifiedLogRestReader;

        private readonly IExchangeUnifiedLogReader exoLogReader;

        private readonly IReconcileService reconcileService;

        private readonly IDatabaseHealth databaseHealth;

        public UnifiedCollectorService(
            IRequestService requestService,
            IUnifiedLogReader unifiedLogRestReader,
            IExchangeUnifiedLogReader exoLogReader,
            IDatabaseHealth databaseHealth,
            IReconcileService reconcileService,
            ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.reconcileService = reconcileService;
            this.unifiedLogRestReader = unifiedLogRestReader;
            this.exoLogReader = exoLogReader;
            this.databaseHealth = databaseHealth;
        }

        /// <summary>
        /// Passed to the reconcile service, so this collector's reconciliation times are stored and
        /// looked up under the unified type.
        /// </summary>
        public auditLogType Type => auditLogType.unified;

        public async Task<IEnumerable<CollectionResult>> CollectAsync(
            GraphObject system,
            IJobActionContext context,
            IAuditCounters counters)
        {
            // A null or non-tenant system is rejected before any reading, with the system id,
            // which may be null, as the message argument.
            if (system == null || !system.IsOfficeTenant())
            {
                throw new SystemNotFoundException(
                    Errors.Common_UnableDetermineSystemId,
                    new[] { system?.GetId() });
            }

            // Checked before the setting lookup, so a cancelled job stops before any
            // reconciliation query or collection.
            context.ThrowIfCancellationRequested();

            var actionConfig = context.GetConfig<office365UnifiedLogCollectionAction>();
            EnsureArg.IsNotNull(actionConfig, nameof(actionConfig));
            // Null means an ordinary read; a value means a reconciliation read from that time,
            // which is passed unchanged to the reader.
            var fromTime = await reconcileService.GetReconcileTimeAsync(
                system.GetId(),
                Type,
                actionConfig.performReconciliation,
                actionConfig.reconciliationWindow,
                actionConfig.reconciliationPeriod);
            if (fromTime != null)
            {
                await context.Messages.ReportAsync(
                    Messages.Job_UnifiedAuditReconciliation);
                logger.Warn($"Performing {Type} reconciliation. System: {system}");
            }

            var result = new CollectionResult
            {
                SourceName = "Unified",
                EventCount = 0
            };
            try
            {
                result.EventCount = await CollectUnifiedLogsAsync(
                    actionConfig.logSource, context, counters, system, actionConfig, fromTime);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to collect EXO logs", ex);
                // Only these two Exchange failure types lead to the fallback; any other exception,
                // cancellation included, is logged and rethrown.
                if (ex is not ExchangeCmdletFailedException &&
                    ex is not ExchangeLogForbiddenException)
                {
                    throw;
                }

                await context.Messages
                    .ReportWarningAsync(Messages.Audit_ExoEventPowershellCollectionFailed, ex.Message);
                // The fallback reads the management activity log with the same configuration and
                // start time. Its count replaces the first attempt's, and an exception thrown here
                // is not caught.
                result.EventCount = await CollectUnifiedLogsAsync(
                    unifiedLogSource.managementActivityLog, context, counters, system, actionConfig, fromTime);
                result.Warnings.Add(ex);
            }

            // Recorded only after collection, including any fallback, has completed without
            // throwing, so a failed reconciliation run is still due on the next call.
            if (fromTime != null)
            {
                await reconcileService.UpdateLastTimeAsync(system.GetId(), Type);
            }
            return new[] { result };
        }

        /// <summary>
        /// Probes the reader that matches the configured log source. A null or non-tenant system,
        /// or a missing configuration, returns without a check. Any probe failure is wrapped in
        /// UnavailableException carrying the original message.
        /// </summary>
        public async Task CheckAvailabilityAsync(
            GraphObject system,
            IJobActionContext context)
        {
            if (system == null || !system.IsOfficeTenant())
            {
                return;
            }

            var config = context.GetConfig<office365UnifiedLogCollectionAction>();
            if (config == null)
            {
                return;
            }

            try
            {
                if (config.logSource == unifiedLogSource.exchangeOnlineUnifiedLog)
                {
                    await exoLogReader.CheckAvailabilityAsync(system);
                }
                else
                {
                    await unifiedLogRestReader.CheckAvailabilityAsync(system);
                }
            }
            catch (Exception e)
            {
                throw new UnavailableException(string.Format(Errors.Audit_UnifiedLogAvailabilityFailed, e.Message));
            }
        }

        private async Task<int> CollectUnifiedLogsAsync(
            unifiedLogSource logSource,
            IJobActionContext context,
            IAuditCounters counters,
            GraphObject tenant,
            office365UnifiedLogCollectionAction actionConfig,
            DateTime? fromTime)
        {
            // Disposed when the method ends; its elapsed time goes into the final log line.
            using var timer = TimeWatcher.Create().Start();
            // Default record types, used when the configuration lists none.
            var types = new[]
            {
                AuditLogRecordType.AzureActiveDirectoryStsLogon,
                AuditLogRecordType.AzureActiveDirectory,
                AuditLogRecordType.AzureActiveDirectoryAccountLogon,
            };
            // Each configured entry is parsed as an enum name ignoring case, or else as a number.
            // Entries that parse as neither, and entries equal to None, are filtered out. If every
            // entry is filtered out, the list stays empty instead of going back to the defaults.
            if (actionConfig.auditLogRecordTypes?.Any() == true)
            {
                types = actionConfig.auditLogRecordTypes.Select(item =>
                {
                    if (!Enum.TryParse(item, true, out AuditLogRecordType result))
                    {
                        return int.TryParse(item, out var intValue) ? (AuditLogRecordType)intValue : AuditLogRecordType.None;
                    }

                    return result;
                }).Where(item => item != AuditLogRecordType.None).ToArray();
            }

            // The counters receive the final type list before any reader runs.
            counters.SetRecordTypes(types);
            // A new consumer is built on each call, for the first attempt and for the fallback
            // alike, from the same shared services.
            var consumer = new EventConsumer(
                requestService,
                context,
                counters,
                reconcileService,
                databaseHealth,
                logger);
            int count = 0;
            // The Exchange reader also takes page size and client timeout; the REST reader takes
            // only the parallelism degree and the cancellation token.
            if (logSource == unifiedLogSource.exchangeOnlineUnifiedLog)
            {
                logger.Info($"Reading PS unified logs from '{tenant}");
                await context.Messages
                    .ReportAsync(Messages.Audit_CollectingExoUnifiedLogs);
                count = await exoLogReader.GetLogsAsync(
                    tenant,
                    types,
                    consumer,
                    fromTime,
                    actionConfig.parallelismDegree,
                    actionConfig.pageSize,
                    actionConfig.clientTimeout,
                    context.CancellationToken);
            }
            else
            {
                logger.Info($"Reading REST unified logs from '{tenant}");
                await context.Messages
                    .ReportAsync(Messages.Audit_CollectingRestUnifiedLogs);
                count = await unifiedLogRestReader.GetLogsAsync(
                    tenant,
                    types,
                    consumer,
                    fromTime,
                    actionConfig.parallelismDegree,
                    context.CancellationToken);
            }

            logger.Info($"Retrieved unified logs from '{tenant}'. Count: {count} Time: {timer.Elapsed}");
            return count;
        }
    }
}
