/*
 * Keeps the statistics service in step with graph changes. After counter entities are created or
 * updated it resets the service, and after managed systems are created, updated or deleted it
 * rebuilds the affected counters. It also handles the rebuild and updateCounters actions itself.
 * Counter entities are matched against the exact set of types in the counter hierarchy, while
 * systems match by inheritance.
 */
namespace Cyverex.ServiceManager.Statistics.Policies {
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Statistics.Contracts.Services;
    using log4net;
    using Microsoft.OData.Edm;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    internal sealed class StatsCounterPolicy : Policy {
        readonly HashSet<IEdmEntityType> counterTypes;
        readonly IEdmEntityType systemType;
        readonly IEdmEntityType dataAggregationRuleType;
        readonly IStatisticsService statsService;

        public StatsCounterPolicy(ILog logger, IStatisticsService statsService, ISchema schema) :
            base(logger, PolicyType.GraphQuery, BuiltinPolicyId.Counters) {
                // The whole hierarchy is loaded once, so Contains below matches any derived
                // counter type without an inheritance check.
                this.counterTypes = schema.GetEntityHierarchy("cyverex.graph.statisticsCounter");
                this.systemType = schema.GetEntityType("cyverex.graph.managedSystem");
                this.dataAggregationRuleType = schema.GetEntityType("cyverex.graph.aggregationRule");
                this.statsService = statsService;
        }

        public override async Task PostModifyAsync(ModifyRequest request) {
            if(request is UpdateEntityRequest entityRequest) {
                // The two checks are independent, so one update may both reset the service and
                // rebuild the license counter.
                if(this.counterTypes.Contains(request.EntityType)) {
                    this.statsService.Reset();
                }
                // system update trigger counter update
                if(request.EntityType.IsOrInheritsFrom(this.systemType)) {
                    // Only an update that sets the disabled value rebuilds the license counter;
                    // other system edits leave it alone.
                    if(entityRequest.Item.IsValueSet("disabled")) {
                        await this.statsService.TryBuildLicenseCounterAsync(true);
                    }
                }
            }
        }

        public override async Task PostDeleteAsync(DeleteRequest request) {
            if(request.EntityType.IsOrInheritsFrom(this.systemType)) {
                await this.statsService.BuildCountersAsync(true);
            }
        }

        public override async Task PostCreateAsync(CreateRequest request) {
            if(counterTypes.Contains(request.EntityType)) {
                this.statsService.Reset();
            }
            // system creation trigger counter update
            else if(request.EntityType.IsOrInheritsFrom(this.systemType)) {
                await this.statsService.TryBuildObjectsCounterAsync(true);
            }
        }

        public override async Task PreExecuteAsync(ActionRequest request) {
            // rebuild counters
            if(this.counterTypes.Contains(request.EntityType) && request.Action.Is("rebuild")) {
                // A multi-target request rebuilds every counter; otherwise only the counter whose
                // key ends the request path is rebuilt. SetHandlerId then records this policy as
                // the handler.
                if(request.IsMultiTarget) {
                    await this.statsService.BuildCountersAsync(false);
                } else {
                    await this.statsService.BuildCounterAsync(request.Path.LastKey, false);
                }
                request.SetHandlerId(Id);
            }
            // Update Counters - we update cache
            else if(request.IsMatch("updateCounters", this.dataAggregationRuleType)) {
                // Matched updateCounters requests on aggregation rules refresh the dashboard
                // counters.
                await this.statsService.TryBuildDashboardCountersAsync(true);
                request.SetHandlerId(Id);
            }
        }
    }
}
