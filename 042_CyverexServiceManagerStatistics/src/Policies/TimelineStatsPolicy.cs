namespace Cyverex.ServiceManager.Statistics.Policies {
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Resources;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
    using Cyverex.ServiceManager.Statistics.Contracts;
    using Cyverex.ServiceManager.Statistics.Contracts.Services;
    using log4net;
    using Microsoft.OData.Edm;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Answers change, threat and per-system object statistics actions, and refreshes threat
    /// statistics whenever alerts change.
    /// </summary>
    internal sealed class TimelineStatsPolicy : Policy.Contracts.Policy {
        readonly IEdmEntityType alertType;
        readonly IEdmEntityType riskAlertType;
        readonly IChangeStatsService changeStatsService;
        readonly IEnumerable<IThreatStatsService> threatStatsServices;
        readonly IStatisticsService statsService;
        readonly IEdmEntityType rootType;

        public TimelineStatsPolicy(ILog logger, IChangeStatsService changeStatsService, IEnumerable<IThreatStatsService> threatStatsServices,
            IStatisticsService statsService, ISchema schema) :
            base(logger, PolicyType.GraphQuery, BuiltinPolicyId.ChangeStatsAction) {
            this.rootType = schema.GetEntityType("cyverex.graph.statisticsRoot");
            this.alertType = schema.GetEntityType("cyverex.graph.alert");
            this.riskAlertType = schema.GetEntityType("cyverex.graph.riskAlert");
            this.changeStatsService = changeStatsService;
            this.threatStatsServices = threatStatsServices;
            this.statsService = statsService;
        }

        public override async Task PreExecuteAsync(ActionRequest request) {
            // daily stats
            if(request.IsMatch("historyStats", this.rootType)) {
                // Zero days, the default, means the last-hour timeline instead of daily buckets.
                var days = request.GetParameter("days", 0);
                // The time zone is an offset in minutes, for example 120 gives "+02:00" below.
                var zoneOffset = request.GetParameter("timeZone", 0);

                var time = DateTime.UtcNow;
                // Only the offset string is used, so building it from the current UTC ticks just
                // formats the offset; an offset beyond ±14 hours or not in whole minutes throws.
                var dateTimeOffset = new DateTimeOffset(time.Ticks, TimeSpan.FromMinutes(zoneOffset));
                var zone = dateTimeOffset.ToString("zzz");

                IEnumerable<changeTimeLineItem> stats;
                if(days == 0) {
                    stats = await this.changeStatsService.GetLastHourStatsAsync();
                } else {
                    stats = await this.changeStatsService.GetDailyStatsAsync(days, zone);
                }

                // A null result leaves the request without a result but still claims it as
                // handled.
                if(stats != null) {
                    var result = new changeStatsReport { items = stats.ToArray() };
                    request.SetResult(result);
                }
                request.SetHandlerId(Id);
            } else if (request.IsMatch("threatStats", this.rootType)) {
                var days = request.GetParameter("days", 0);
                var zoneOffset = request.GetParameter("timeZone", 0);
                var counterName = request.GetParameter("counterName", "");

                var time = DateTime.UtcNow;
                var dateTimeOffset = new DateTimeOffset(time.Ticks, TimeSpan.FromMinutes(zoneOffset));
                var zone = dateTimeOffset.ToString("zzz");

                // The first service whose counter name matches ignoring case is used; an unknown
                // or empty name yields no result.
                var threatService = this.threatStatsServices
                    .FirstOrDefault(x => x.ThreatsCounterName.Equals(counterName, StringComparison.InvariantCultureIgnoreCase));

                IEnumerable<alertTimeLineItem> alertItems;
                if(threatService != null) {
                    if(days == 0) {
                        alertItems = await threatService.GetLastHourStatsAsync();
                    } else {
                        alertItems = await threatService.GetDailyStatsAsync(days, zone);
                    }
                } else {
                    alertItems = null;
                }

                if(alertItems != null) {
                    var result = new threatStatsReport { items = alertItems.ToArray() };
                    request.SetResult(result);
                }
                request.SetHandlerId(Id);
            } else if (request.EntityType == this.rootType && request.Action.Equals("protectionStats", StringComparison.OrdinalIgnoreCase)) {
                // A missing or non-string systemId is passed on as null.
                request.Parameters.TryGetValue("systemId", out object systemId);
                var systemObjects = await this.statsService.GetSystemObjectsAsync(systemId as string);
                request.SetResult(systemObjects);
                request.SetHandlerId(Id);
            }
        }

        public override Task PostExecuteAsync(ActionRequest request) {
            // Dismissing alerts changes threat statistics, so all threat services refresh.
            return CheckThreatsUpdate(() => request.IsMatch("dismiss", this.alertType) || request.IsMatch("dismissAll", this.alertType));
        }

        public override Task PostCreateAsync(CreateRequest request) {
            return CheckThreatsUpdate(() => request.EntityType == this.alertType || request.EntityType == this.riskAlertType);
        }

        public override Task PostDeleteAsync(DeleteRequest request) {
            return CheckThreatsUpdate(() => request.EntityType == this.alertType || request.EntityType == this.riskAlertType);
        }

        public override Task PostModifyAsync(ModifyRequest request) {
            // Only entity updates count; other modify requests on alerts do not trigger a refresh.
            return CheckThreatsUpdate(() => (request.EntityType == this.alertType || request.EntityType == this.riskAlertType) && request is UpdateEntityRequest);
        }

        public override Task PostBatchAsync(BatchRequest request) {
            return CheckThreatsUpdate(() => request.EntityType == this.alertType || request.EntityType == this.riskAlertType);
        }

        async Task CheckThreatsUpdate(Func<bool> condition)
        {
            if (condition())
            {
                // All threat services refresh concurrently; any failure surfaces through the
                // awaited task.
                await Task.WhenAll(this.threatStatsServices.Select(x => x.UpdateAsync()));
            }
        }
    }
}
