/*
 * Returns the performance counters for an execution record at a request path, or an empty sequence
 * when no record exists there. If the record's entity type has a job manager, its own preserved
 * counters are used, falling back to live database and remote request counters for its id.
 * Otherwise the record's child action records are searched, and the preserved or live counters of
 * each one whose object type is an action type are merged into one result.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;

namespace Cyverex.ServiceManager.Statistics
{
    internal sealed class ExecutionRecordCountersService : IExecutionRecordCountersService
    {
        private readonly IPerfCounterService perfCounterService;
        private readonly IRequestService requestService;
        private readonly IJobManagerFactory jobManagerFactory;
        private readonly ISchema schema;

        public ExecutionRecordCountersService(ILog logger, ISchema schema, IJobManagerFactory jobManagerFactory,
            IRequestService requestService, IPerfCounterService perfCounterService)
        {
            this.schema = schema;
            this.perfCounterService = perfCounterService;
            this.jobManagerFactory = jobManagerFactory;
            this.requestService = requestService;
        }

        public async Task<IEnumerable<performanceCounterData>> GetRecordCountersAsync(IRequestPath recordPath)
        {
            var execRecord = await requestService.TryGetAsync(recordPath.ToString(true));
            if (execRecord == null)
                return Enumerable.Empty<performanceCounterData>();

            var counters = Enumerable.Empty<performanceCounterData>();
            // A job manager for this entity type means the record itself owns the counters, so its
            // children are not searched.
            if (jobManagerFactory.GetByActionType(recordPath.EntityType) != null)
            {
                counters = execRecord.GetAsGraphCollection<performanceCounterData>("preservedPerformanceCounters", schema);
                // A null or empty preserved collection both fall through to the live counters.
                if (counters?.Any() == true)
                    return counters; // record has saved statistics, i.e. it is a historical record

                // Live counters are looked up by the record id and limited to the two per-job
                // request counter types.
                return perfCounterService.GetContextCounters(execRecord.GetId(), performanceCounterType.databaseRequestsByJob,
                    performanceCounterType.remoteRequestsByJob);
            }

            // The search path is the record path followed by "childItems". When it finds no
            // children, the empty sequence from above is returned.
            var actionRecords = await requestService.SearchAllAsync<actionRecord>(
                GraphPath.Build(recordPath.ToString(true), "childItems"));
            if (actionRecords?.Any() == true)
            {
                foreach (var actionRecord in actionRecords)
                {
                    // Child records whose object type is not an action type add nothing to the
                    // result.
                    if (jobManagerFactory.IsActionType(schema.GetEntityType(actionRecord.objectType)))
                    {
                        IEnumerable<performanceCounterData> actionCounters = actionRecord.preservedPerformanceCounters;
                        if (actionCounters?.Any() != true)
                            actionCounters = perfCounterService.GetContextCounters(actionRecord.id,
                                performanceCounterType.databaseRequestsByJob, performanceCounterType.remoteRequestsByJob);

                        // Each action's counters are folded into the running result, which starts
                        // empty.
                        counters = counters.MergeCounters(actionCounters);
                    }
                }
            }
            return counters;
        }
    }
}
