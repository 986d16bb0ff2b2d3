/*
 * Saves batches of audit log events to the remote store and skips those the reconcile service
 * already marks as saved. After a save, or after a batch whose failures were all conflicts, it
 * marks the events saved, so later batches and IsExcluded pass over them. Save errors are logged
 * and swallowed, but the cancellation and threshold checks sit outside the try and their
 * exceptions reach the caller. The accepted count, zero on any failure, is reported to the
 * counters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Audit
{
    public class EventConsumer : IEventConsumer, IEventFilter
    {
        private readonly IAuditCounters counters;
        private readonly IDatabaseHealth databaseHealth;
        private readonly IJobActionContext context;
        private readonly ILog logger;
        private readonly IReconcileService reconcileService;
        private readonly IRequestService requestService;

        public EventConsumer(
            IRequestService requestService,
            IJobActionContext context,
            IAuditCounters counters,
            IReconcileService reconcileService,
            IDatabaseHealth databaseHealth,
            ILog logger)
        {
            this.logger = logger;
            this.context = context;
            this.requestService = requestService;
            this.counters = counters;
            this.reconcileService = reconcileService;
            this.databaseHealth = databaseHealth;
        }

        public async Task<int> AcceptAsync(IEnumerable<auditLogEvent> events)
        {
            this.context.ThrowIfCancellationRequested();

            events = this.reconcileService.FilterSaved(events);

            if (!events.Any())
            {
                return 0;
            }

            // Block new events if threshold is exceeded
            await this.databaseHealth.CheckCollectionThresholdAsync(false);

            var accepted = 0;
            try
            {
                await this.requestService.BatchCreateNoResponseAsync(GraphPath.AuditLog, events,
                    ExecutionFlow.Remote);

                // Events are marked saved, and counted, only after the create call returns without
                // an exception.
                this.reconcileService.SetSaved(events);
                accepted = events.Count();
            }
            catch (BatchFailedException e)
            {
                // If every nested failure is a conflict, the events already exist, so they are
                // marked saved but accepted stays 0. A missing nested list falls through to the
                // warning.
                if (e.NestedExceptions != null
                    && e.NestedExceptions.All(item => item is ConflictException))
                {
                    this.reconcileService.SetSaved(events);
                }
                else
                {
                    this.logger.Warn("Unable to save log events", e);
                }
            }
            catch (ConflictException)
            {
                // Already saved
            }
            catch (System.Exception e)
            {
                this.logger.Warn("Failed to save log events", e);
            }

            if (events.Any())
            {
                // Reports even after a failed save, with 0. The first event's recordType stands
                // for the whole batch.
                await this.counters.ReportEventsAsync(events.First().recordType, accepted);
            }

            return accepted;
        }

        public bool IsExcluded(string sourceId, int recordType, string nativeEventId)
        {
            return this.reconcileService.IsSaved(sourceId, recordType, nativeEventId);
        }
    }
}
