/*
 * Previews a query rule for an object picker. Caller name/value parameters are turned into
 * ExtSetVal entries, and the communication manager runs the rule with the request-rule flag. The
 * returned JSON array is converted into queryResult rows, shaped by the rule's web form schema
 * when it has one. An empty result gives an empty queryable.
 */
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.Core.Contracts.RuleExecutors;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.WebActionSchemes;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Api.Core.Executors
{
    internal sealed class ObjectPickerExecutor : IObjectPickerExecutor
    {
        readonly ICommunicationManager communicationManager;

        public ObjectPickerExecutor(ICommunicationManager communicationManager)
        {
            this.communicationManager = communicationManager;
        }

        public async Task<IQueryable<queryResult>> PreviewAsync(AuthenticationInfo authInfo, PSQueryPolicyRule rule, string searchText, IEnumerable<nameValuePair> parameters, CancellationToken cancellationToken)
        {
            // A null parameter list becomes an empty list, so the call always receives a
            // collection.
            var extSetVals = parameters == null ? [] : parameters.Select(d => new ExtSetVal
            {
                Id = d.Name,
                Val = d.Value
            }).ToList();

            var previewDataResults = await communicationManager.PreviewQueryRuleAsync(
                authInfo,
                rule.RuleId,
                extSetVals,
                new RuleExecutionContext { Flags = ExecutionFlagsEnum.RequestRuleFlag },
                cancellationToken);

            if (!string.IsNullOrEmpty(previewDataResults.JsonData))
            {
                // The cast requires the JSON to be a top-level array; any other shape throws
                // InvalidCastException.
                var jArray = (JArray)JsonConvert.DeserializeObject(previewDataResults.JsonData);
                // A missing or blank schema passes null, so rows are converted without a schema.
                var webActionSchema = string.IsNullOrWhiteSpace(rule.WebFormDefinition?.Schema) ? null : WebActionSchema.Create(rule.WebFormDefinition.Schema);
                return Utils.ToQueryResults(jArray, webActionSchema).AsQueryable();
            }
            else
            {
                return new List<queryResult>().AsQueryable();
            }
        }
    }
}
