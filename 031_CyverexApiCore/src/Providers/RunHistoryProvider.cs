/*
 * Copies run and error counts onto rules, or onto a history record, from four per-rule
 * dictionaries keyed by Guid. The dictionaries are fetched from the communication manager once, on
 * the first call to either public method, and kept on the instance for every later call. If a rule
 * or id is missing from a dictionary, or a dictionary came back null, the matching property is
 * simply left unset.
 */
using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Model;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class RunHistoryProvider : IRunHistoryProvider
    {
        private readonly ICommunicationManager communicationManager;
        /// <summary>
        /// Guards the one-time load in EnsureLoaded.
        /// </summary>
        private readonly object lockObject = new object();
        private bool loaded;
        private Dictionary<Guid, long> lastRuns;
        private Dictionary<Guid, long> totalRuns;
        private Dictionary<Guid, long> lastErrors;
        private Dictionary<Guid, long> totalErrors;

        public RunHistoryProvider(ICommunicationManager communicationManager)
        {
            this.communicationManager = communicationManager;
        }

        /// <summary>
        /// A null rule, or one whose Id is not a valid Guid, returns before any load, so it never
        /// starts the remote fetch.
        /// </summary>
        public void AddRuleExecutionInfo(AuthenticationInfo authInfo, baseRuleType rule)
        {
            if (rule == null) return;

            var id = rule.Id;
            if (!Guid.TryParse(id, out var guidId)) return;

            this.EnsureLoaded(authInfo);

            if (this.lastRuns?.TryGetValue(guidId, out var countLast30) == true) rule.ExecutionsLast30d = countLast30;

            if (this.totalRuns?.TryGetValue(guidId, out var countTotal) == true) rule.ExecutionsTotal = countTotal;

            if (this.lastErrors?.TryGetValue(guidId, out var errorsLast30) == true) rule.ErrorsLast30d = errorsLast30;

            if (this.totalErrors?.TryGetValue(guidId, out var errorsTotal) == true) rule.ErrorsTotal = errorsTotal;
        }

        /// <summary>
        /// Only run counts are copied here; the two error dictionaries are read by
        /// AddRuleExecutionInfo alone.
        /// </summary>
        public RunHistoryInfo GetHistoryInfo(AuthenticationInfo authInfo, Guid id)
        {
            this.EnsureLoaded(authInfo);

            var retVal = new RunHistoryInfo { Id = id };
            if (this.lastRuns?.TryGetValue(id, out var lastCount) == true) retVal.LastRunCount = lastCount;

            if (this.totalRuns?.TryGetValue(id, out var totalCount) == true) retVal.TotalRunCount = totalCount;
            return retVal;
        }

        /// <summary>
        /// Double-checked lock: the outer test avoids taking the lock once data is loaded, and the
        /// inner test stops a thread that waited on the lock from fetching again. loaded is set
        /// only after all four assignments. The authInfo of whichever caller gets here first is the
        /// one used for the fetch.
        /// </summary>
        private void EnsureLoaded(AuthenticationInfo authInfo)
        {
            if (!this.loaded)
                lock (this.lockObject)
                {
                    if (!this.loaded)
                    {
                        this.lastRuns = this.communicationManager.GetLastRuleUsagePeriodInfo(authInfo);
                        this.totalRuns = this.communicationManager.GetTotalRunsInfo(authInfo);
                        this.lastErrors = this.communicationManager.GetLastRuleErrorsPeriodInfo(authInfo);
                        this.totalErrors = this.communicationManager.GetTotalErrorsInfo(authInfo);
                        this.loaded = true;
                    }
                }
        }
    }
}
