/*
 * Runs a query rule in autocomplete mode and turns its JSON reply into queryResult items. Both
 * overloads send a result cap, a view id, the search parameters and the local UTC offset in hours.
 * The second overload also names the form action and, when given, the form property, and it sends
 * the real view id where the first sends the rule id. WebActionExecutor calls the second overload
 * through IWebQueryExecutor to resolve each reference value on a web form.
 */
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.RuleExecutors;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.Core.Executors
{
    internal sealed class WebQueryExecutor : IWebQueryExecutor
    {
        /// <summary>
        /// Sent as CyverexWebMaxResults on every query from both overloads.
        /// </summary>
        private const int DefaultPageSize = 20;

        private readonly ICommunicationManager communicationManager;

        public WebQueryExecutor(ICommunicationManager communicationManager)
        {
            this.communicationManager = communicationManager;
        }

        public IQueryable<queryResult> PreviewWebQuery(AuthenticationInfo authInfo,
            Guid ruleId,
            string searchText)
        {
            var scriptParameters = new List<ExtSetVal>
            {
                new ExtSetVal() { Id = "CyverexWebMaxResults", Val = DefaultPageSize.ToString() },
                new ExtSetVal() { Id = "CyverexWebViewId", Val = ruleId.ToString() }
            };

            scriptParameters.AddRange(GetSearchParameters(searchText));
            scriptParameters.AddRange(GetPredefinedParameters());

            var context = new RuleExecutionContext() { Flags = ExecutionFlagsEnum.GetAutoCompleteItems };
            var results = communicationManager.PreviewQueryRule(authInfo, ruleId, scriptParameters, context);

            // An empty or null JSON reply gives an empty sequence, not null. Non-empty JSON must
            // be an array, or the cast throws InvalidCastException.
            if (!string.IsNullOrEmpty(results.JsonData))
            {
                return Utils.ToQueryResults((JArray)JsonConvert.DeserializeObject(results.JsonData)).AsQueryable();
            }

            return new List<queryResult>().AsQueryable();
        }

        public IQueryable<queryResult> PreviewWebQuery(AuthenticationInfo authInfo,
            Guid ruleId,
            Guid viewId,
            Guid webActionId,
            string searchText,
            string referenceAttributeName)
        {
            var scriptParameters = new List<ExtSetVal>
            {
                new ExtSetVal() { Id = "CyverexWebMaxResults", Val = DefaultPageSize.ToString() },
                new ExtSetVal() { Id = "CyverexWebViewId", Val = viewId.ToString() }
            };

            scriptParameters.AddRange(GetSearchParameters(searchText));
            scriptParameters.AddRange(GetPredefinedParameters());

            // Blank names are left out, so lookups for plain list values carry no form property
            // id.
            if (!string.IsNullOrWhiteSpace(referenceAttributeName))
            {
                scriptParameters.Add(new ExtSetVal() { Id = "CyverexTargetFormPropertyId", Val = referenceAttributeName });
            }

            // The action id is always sent, so the rule can tell which form is asking.
            scriptParameters.Add(new ExtSetVal() { Id = "CyverexTargetFormActionCommandId", Val = webActionId.ToString() });
            var context = new RuleExecutionContext() { Flags = ExecutionFlagsEnum.GetAutoCompleteItems };
            var results = communicationManager.PreviewQueryRule(authInfo, ruleId, scriptParameters, context);

            if (!string.IsNullOrEmpty(results.JsonData))
            {
                return Utils.ToQueryResults((JArray)JsonConvert.DeserializeObject(results.JsonData)).AsQueryable();
            }

            return new List<queryResult>().AsQueryable();
        }

        /// <summary>
        /// DNs and UPNs are sent as reverse lookups and clear the quick-search text. Other text is
        /// searched as typed. CyverexQuickSearch is always sent, possibly with a null value.
        /// </summary>
        private static List<ExtSetVal> GetSearchParameters(string searchText)
        {
            List<ExtSetVal> scriptParameters = new List<ExtSetVal>();

            var sTxt = searchText;

            // The DN test runs first, so text that passes both tests is sent only as a DN lookup.
            if (QuickSearchUtils.IsDn(searchText))
            {
                sTxt = null;
                scriptParameters.Add(new ExtSetVal() { Id = "ReverseLookupDNs", Val = searchText });
            }
            else if (QuickSearchUtils.IsUpn(searchText))
            {
                sTxt = null;
                scriptParameters.Add(new ExtSetVal() { Id = "ReverseLookupUPNs", Val = searchText });
            }

            scriptParameters.Add(new ExtSetVal() { Id = "CyverexQuickSearch", Val = sTxt });

            return scriptParameters;
        }

        /// <summary>
        /// Builds the same offset parameter as WebActionExecutor: the local zone's UTC offset in
        /// hours, so -03:00 gives -3.
        /// </summary>
        private static IEnumerable<ExtSetVal> GetPredefinedParameters()
        {
            return new ExtSetVal[]
            {
                new ExtSetVal() { Id = "CyverexClientTimeOffset", Val = (DateTimeOffset.Now.Offset.TotalMinutes / 60).ToString() }
            };
        }
    }
}
