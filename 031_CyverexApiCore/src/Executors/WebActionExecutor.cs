/*
 * Runs web-form actions and their helper queries through the communication manager. ExecuteCommand
 * builds a parameter list (view id, managed view id, selection, client time offset, form fields),
 * resolves reference fields to single objects through the web query executor, runs the action
 * rule, and waits by polling when the engine answers asynchronously. The engine's JSON array of
 * per-rule outcomes is then turned into a webActionResult. GetAdditionalProperties runs a command
 * rule as a data query to fetch form items. Instances hold only the two injected services and keep
 * no other state between calls.
 */
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.RuleExecutors;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Model;
using Cyverex.Api.Graph.Contracts.Exceptions;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Cyverex.Api.Core.Executors
{
    internal sealed class WebActionExecutor : IWebActionExecutor
    {
        /// <summary>
        /// Shape of one entry in the engine's JSON result array. Every JSON property not matched by
        /// a named member lands in AdditionalData and is passed on as that entry's
        /// DynamicProperties.
        /// </summary>
        internal sealed class RuleExecutionResult
        {
            public DateTime StartDate { get; set; }

            public DateTime EndDate { get; set; }

            public string Error { get; set; }

            public string RuleName { get; set; }

            public string Status { get; set; }

            public string Operation { get; set; }

            /// <summary>
            /// Json.NET fills this getter-only dictionary in place during deserialization, so it
            /// needs no setter and is never null.
            /// </summary>
            [JsonExtensionData]
            public Dictionary<string, object> AdditionalData => _additionalData;

            private readonly Dictionary<string, object> _additionalData = new Dictionary<string, object>();
        }

        /// <summary>
        /// Status strings returned to API callers. GetWebActionResultStatus picks one from the
        /// engine's flags, and every failure path in this class uses Failed.
        /// </summary>
        private static class WebActionResultStatus
        {
            public const string Failed = "Failed";

            public const string Completed = "Completed";

            public const string PartialApproval = "PartialApproval";

            public const string Approval = "Approval";
        }

        private readonly ICommunicationManager communicationManager;

        private readonly IWebQueryExecutor webQueryExecutor;

        public WebActionExecutor(ICommunicationManager communicationManager,
            IWebQueryExecutor webQueryExecutor)
        {
            this.communicationManager = communicationManager;
            this.webQueryExecutor = webQueryExecutor;
        }

        /// <summary>
        /// Runs the command rule as a data query that also returns schema elements. It returns the
        /// items, or null rather than an empty sequence when the engine gives no reply or no JSON
        /// data. Parameters go in this order: view id, managed view id, selected ids (an empty
        /// string when null), client time offset, then each caller parameter with a non-blank key;
        /// blank keys are dropped silently.
        /// </summary>
        public IQueryable<resultItem> GetAdditionalProperties(AuthenticationInfo authInfo,
            Guid commandId,
            Guid viewId,
            string selectedIds,
            string gcManagedViewId,
            Dictionary<string, string> specifiedParameters)
        {
            List<ExtSetVal> source = new List<ExtSetVal>
            {
                new ExtSetVal() { Id = "CyverexWebViewId", Val = viewId.ToString() },
                new ExtSetVal() { Id = "GCManagedViewID", Val = gcManagedViewId },
                new ExtSetVal() { Id = "CyverexSelectedObjectsIds", Val = selectedIds ?? string.Empty }
            };

            source.AddRange(GetPredefinedParameters());

            foreach (KeyValuePair<string, string> specifiedParameter in specifiedParameters)
            {
                if (!string.IsNullOrWhiteSpace(specifiedParameter.Key))
                {
                    source.Add(new ExtSetVal() { Id = specifiedParameter.Key, Val = specifiedParameter.Value });
                }
            }

            var flags = ExecutionFlagsEnum.DataQuery | ExecutionFlagsEnum.IncludeSchemaElements;
            var result = communicationManager.RunReusableActionRule(authInfo, commandId, source, new RuleExecutionContext() { Flags = flags });

            if (result?.JsonResultData != null)
            {
                // The JSON must be an array, because JArray.Parse throws on any other shape.
                return Utils.ToCyverexAdminItems(JArray.Parse(result.JsonResultData)).AsQueryable();
            }

            return null;
        }

        /// <summary>
        /// Resolves the action rule and turns the caller's dynamic properties into script
        /// parameters following the rule's web-form schema. It then runs the rule as an action and
        /// returns the converted result. Unlike GetAdditionalProperties, a blank selection is left
        /// out rather than sent as an empty string.
        /// </summary>
        public webActionResult ExecuteCommand(AuthenticationInfo authInfo,
            Guid actionId,
            Guid viewId,
            string selectedIds,
            resultItem specifiedParameters)
        {
            var scriptParameters = new List<ExtSetVal>
            {
                new ExtSetVal() { Id = "CyverexWebViewId", Val = viewId.ToString() },
                new ExtSetVal() { Id = "GCManagedViewID", Val = specifiedParameters?.GCManagedViewID }
            };

            if (!string.IsNullOrWhiteSpace(selectedIds))
            {
                scriptParameters.Add(new ExtSetVal() { Id = "CyverexSelectedObjectsIds", Val = selectedIds });
            }

            scriptParameters.AddRange(GetPredefinedParameters());

            // A rule of any other type counts as missing, just like an unknown id; both raise
            // ObjectNotFoundException carrying the action id.
            PSQueryPolicyRule actionRule = communicationManager.GetRule(authInfo, actionId) as PSQueryPolicyRule;

            if (actionRule == null)
            {
                throw new ObjectNotFoundException(actionId.ToString());
            }

            // The schema tells PreProcessAttributes which form properties are references that must
            // be resolved against target rules.
            var webActionSchema = WebActionSchema.Create(actionRule.WebFormDefinition.Schema);

            // A missing item or missing dynamic properties yields no form parameters. Otherwise
            // each property is converted, and reference lookups inside may throw
            // ObjectNotFoundException or MultipleObjectsFoundException, which aborts the command
            // before the rule runs.
            KeyValuePair<string, string>[] cyverexParameters = specifiedParameters == null || specifiedParameters.DynamicProperties == null ?
                new Dictionary<string, string>().ToArray() :
                PreProcessAttributes(specifiedParameters.DynamicProperties, webActionSchema, authInfo, viewId, actionId, null).ToArray();

            foreach (KeyValuePair<string, string> cyverexParameter in cyverexParameters)
            {
                if (!string.IsNullOrWhiteSpace(cyverexParameter.Key))
                {
                    // Entries are appended, not merged, so a form key equal to a built-in id such
                    // as CyverexWebViewId appears in the list twice, with the built-in one first.
                    scriptParameters.Add(new ExtSetVal() { Id = cyverexParameter.Key, Val = cyverexParameter.Value?.ToString() });
                }
            }

            // The default comment is added only when no parameter named UserComment exists in any
            // letter case, so a caller-supplied comment always wins.
            if (scriptParameters.FirstOrDefault(d => string.Equals(d.Id, "UserComment", StringComparison.OrdinalIgnoreCase)) == null)
            {
                scriptParameters.Add(new ExtSetVal() { Id = "UserComment", Val = Strings.ApiApprovalComment });
            }

            var flags = ExecutionFlagsEnum.InvokeActionRule;
            var result = communicationManager.RunReusableActionRule(authInfo, actionId, scriptParameters, new RuleExecutionContext() { Flags = flags });

            return ProcessResult(communicationManager, authInfo, result);
        }

        /// <summary>
        /// Sends the UTC offset of this process's local time zone in hours: +05:30 gives 330 / 60 =
        /// 5.5, and -05:00 gives -5. double.ToString uses the current culture, so the decimal
        /// separator follows it.
        /// </summary>
        private static IEnumerable<ExtSetVal> GetPredefinedParameters()
        {
            return new ExtSetVal[]
            {
                new ExtSetVal() { Id = "CyverexClientTimeOffset", Val = (DateTimeOffset.Now.Offset.TotalMinutes / 60).ToString() }
            };
        }

        /// <summary>
        /// A null reply becomes a Failed result here. A reply flagged SuccessAsync is replaced by
        /// the polled one, and a null from WaitForAsync then falls to ConvertResult's own null
        /// check.
        /// </summary>
        private static webActionResult ProcessResult(ICommunicationManager communicationManager,
            AuthenticationInfo authinfo,
            WebCommandResults result)
        {
            if (result == null)
            {
                Log.TraceWarning("[WebActionExecutor.ProcessResult]: WebCommandResults == null");
                return new webActionResult
                {
                    IsError = true,
                    ErrorMessage = "Internal server error",
                    Status = WebActionResultStatus.Failed
                };
            }

            if (result.OperationStatus.HasFlag(OperationStatusEnum.SuccessAsync))
            {
                result = WaitForAsync(communicationManager, authinfo, result);
            }

            return ConvertResult(result);
        }

        /// <summary>
        /// An engine reply as the API's result: the reply after any wait, or a finished request's stored one.
        /// </summary>
        internal static webActionResult ConvertResult(WebCommandResults result)
        {
            if (result == null)
            {
                Log.TraceWarning("[WebActionExecutor.ProcessResult]: WebCommandResults == null");
                return new webActionResult
                {
                    IsError = true,
                    ErrorMessage = "Internal server error",
                    Status = WebActionResultStatus.Failed
                };
            }

            // The engine's error flag outranks any per-rule data; in that case the JSON is not
            // read at all.
            if (result.OperationStatus.HasFlag(OperationStatusEnum.Error))
            {
                Log.TraceWarning("[WebActionExecutor.ProcessResult]: Error: {0}", result.Message);
                return new webActionResult
                {
                    IsError = true,
                    ErrorMessage = result.Message,
                    Status = WebActionResultStatus.Failed
                };
            }

            // Each array entry is one rule's outcome. IsError comes from these entries, while
            // Status comes from the operation flags, so a reply can be Completed yet carry IsError
            // true when one rule reports failed.
            var executionResult = JsonConvert.DeserializeObject<RuleExecutionResult[]>(result.JsonResultData);
            bool isError = false;
            StringBuilder sb = new StringBuilder();

            foreach (var r in executionResult)
            {
                // Messages from failed rules are joined with CRLF, so errors A then B give A,
                // CRLF, B. Rules with any other status add nothing.
                if (string.Equals(r.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    if (sb.Length > 0)
                    {
                        sb.AppendFormat("\r\n{0}", r.Error);
                    }
                    else
                    {
                        sb.Append(r.Error);
                    }

                    isError = true;
                }
            }

            return new webActionResult
            {
                IsError = isError,
                ErrorMessage = sb.ToString(),
                Status = GetWebActionResultStatus(result.OperationStatus),
                CommandExecutionResultSet = executionResult.Select(d => new commandExecutionResult
                    {
                        Operation = d.Operation,
                        RuleName = d.RuleName,
                        Status = d.Status,
                        ErrorMessage = d.Error,
                        DynamicProperties = d.AdditionalData
                    }).ToArray()
            };
        }

        /// <summary>
        /// Polls up to 8 times, sleeping 10 s after each poll, including the last one, so about 80
        /// s at most on the request thread. The result is null when polling runs out, which
        /// ProcessResult reports as a failure.
        /// </summary>
        private static WebCommandResults WaitForAsync(ICommunicationManager communicationManager,
            AuthenticationInfo authinfo,
            WebCommandResults result)
        {
            string asyncId = result.AsyncId;
            WebCommandResults innerResult = null;
            int retryCount = 1;

            while (retryCount <= 8)
            {
                // Only the first entry returned for the async id is checked. A missing entry, or
                // one still flagged SuccessAsync, means keep waiting; any other status ends the
                // wait at once, errors included.
                innerResult = communicationManager.CheckAsyncOps(authinfo, asyncId).FirstOrDefault();

                if (innerResult != null)
                {
                    if (!innerResult.OperationStatus.HasFlag(OperationStatusEnum.SuccessAsync))
                    {
                        return innerResult;
                    }

                    Log.TraceInformation("[WebActionExecutor.WaitForAsync]: SuccessAsync");
                }
                else
                {
                    Log.TraceInformation("[WebActionExecutor.WaitForAsync]: innerResult == null");
                }

                System.Threading.Thread.Sleep(10000);
                retryCount++;
            }

            return null;
        }

        /// <summary>
        /// Flags are tested in priority order. A status with both PartialApproval and Approval maps
        /// to PartialApproval, Error outranks both, and no matching flag means Completed.
        /// </summary>
        private static string GetWebActionResultStatus(OperationStatusEnum opStatus)
        {
            if (opStatus.HasFlag(OperationStatusEnum.Error))
            {
                return WebActionResultStatus.Failed;
            }

            if (opStatus.HasFlag(OperationStatusEnum.PartialApproval))
            {
                return WebActionResultStatus.PartialApproval;
            }

            if (opStatus.HasFlag(OperationStatusEnum.Approval))
            {
                return WebActionResultStatus.Approval;
            }

            return WebActionResultStatus.Completed;
        }

        /// <summary>
        /// Returns one string per attribute, keyed as given. A property unknown to the schema, or
        /// one with no target rules, passes through as plain text. A property with target rules has
        /// each value resolved to exactly one object and is stored as JSON.
        /// </summary>
        private Dictionary<string, string> PreProcessAttributes(
            IDictionary<string, object> attributes,
            WebActionSchema schema,
            AuthenticationInfo authinfo,
            Guid viewId,
            Guid webActionId,
            string selectedIds)
        {
            Dictionary<string, WebActionPropertySchema> webActionProps = schema.Properties;
            Dictionary<string, string> cyverexScriptParameters = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> parameter in attributes)
            {
                WebActionPropertySchema webActionProp = null;
                if (!webActionProps.TryGetValue(parameter.Key, out webActionProp) ||
                    webActionProp == null || webActionProp.TargetRuleIds.Count == 0)
                {
                    if ((parameter.Value is IEnumerable) && (parameter.Value.GetType() != typeof(string)))
                    {
                        // Strings are themselves IEnumerable of char, hence the type check. A list
                        // of a and b becomes the JSON text ["a","b"], while the string ab stays
                        // ab.
                        cyverexScriptParameters[parameter.Key] = JsonConvert.SerializeObject(parameter.Value, Formatting.None);
                    }
                    else if (parameter.Value is DateTime)
                    {
                        // Dates become ISO-like text with milliseconds and a trailing Z; a local time is
                        // converted to UTC first.
                        cyverexScriptParameters[parameter.Key] = ((DateTime)parameter.Value).ToUtcParameterText();
                    }
                    else
                    {
                        cyverexScriptParameters[parameter.Key] = parameter.Value?.ToString();
                    }

                    continue;
                }
                // Each list element is looked up by its ToString text with no form property id.
                // The result is a JSON array of object references in element order.
                if ((parameter.Value is IEnumerable) && (parameter.Value.GetType() != typeof(string)))
                {
                    List<CyverexObjectRef> converted = new List<CyverexObjectRef>();
                    foreach (object o in (IEnumerable)parameter.Value)
                    {
                        converted.Add(PreviewRuleRef(authinfo, webActionProp.TargetRuleIds, viewId, webActionId, null, o.ToString()));
                    }

                    cyverexScriptParameters[parameter.Key] = JsonConvert.SerializeObject(converted.ToArray());
                }
                else if (parameter.Value is membershipChange)
                {
                    // Membership edits pass the property key as the form property id for each
                    // lookup. They become a JSON object holding only the lists that are not null.
                    cyverexScriptParameters[parameter.Key] = JsonConvert.SerializeObject(
                        ResolveCyverexReferenceAttributeValue(authinfo, webActionProp.TargetRuleIds, viewId, webActionId, parameter.Key, (membershipChange)parameter.Value));
                }
                else
                {
                    cyverexScriptParameters[parameter.Key] = JsonConvert.SerializeObject(
                        PreviewRuleRef(authinfo, webActionProp.TargetRuleIds, viewId, webActionId, null, parameter.Value.ToString()));
                }
            }

            return cyverexScriptParameters;
        }

        /// <summary>
        /// Queries every target rule in parallel, one task per rule id, and requires exactly one
        /// match across all of them. No match throws ObjectNotFoundException, and two or more throw
        /// MultipleObjectsFoundException, both carrying the search text. The same object returned
        /// by two rules counts twice. With an empty rule list no task runs, so the result is
        /// ObjectNotFoundException.
        /// </summary>
        private CyverexObjectRef PreviewRuleRef(AuthenticationInfo authinfo,
            List<Guid> ruleIds,
            Guid viewId,
            Guid webActionId,
            string referenceAttributeName,
            string searchText)
        {
            ConcurrentBag<queryResult> cyverexObjects = new ConcurrentBag<queryResult>();
            List<Task> tasks = new List<Task>();

            foreach (Guid ruleId in ruleIds)
            {
                // The bag is thread-safe, so tasks add matches concurrently. Their order is
                // undefined, which does not matter because only a single match is accepted.
                tasks.Add(Task.Run(() =>
                {
                    foreach (var entry in webQueryExecutor.PreviewWebQuery(authinfo, ruleId, viewId, webActionId, searchText, referenceAttributeName))
                    {
                        cyverexObjects.Add(entry);
                    }
                }));
            }

            try
            {
                // If any task fails, Task.WaitAll throws an AggregateException holding the task
                // errors, and it propagates unchanged.
                Task.WaitAll(tasks.ToArray());
            }
            catch
            {
                throw;
            }

            if (cyverexObjects.Count == 0)
            {
                throw new ObjectNotFoundException(searchText);
            }

            if (cyverexObjects.Count > 1)
            {
                throw new MultipleObjectsFoundException(searchText);
            }

            queryResult o = cyverexObjects.First();

            // Object and DistinguishedName both carry the match's distinguished name, and
            // IsEnabled is always true.
            return new CyverexObjectRef
            {
                IsEnabled = true,
                Id = o.Id,
                ObjectId = o.ObjectId,
                CyverexObjId = o.CyverexObjId,
                Object = o.DistinguishedName,
                DistinguishedName = o.DistinguishedName,
                UserPrincipalName = o.UserprincipalName,
                DisplayName = o.DisplayName
            };
        }

        /// <summary>
        /// The keys AddedMembers, RemovedMembers and TgmMembers appear only for lists that are not
        /// null, and TemporalMembers is stored under TgmMembers. For example, one added member and
        /// no removed members give a single AddedMembers entry holding one reference.
        /// </summary>
        private Dictionary<string, object> ResolveCyverexReferenceAttributeValue(
            AuthenticationInfo authinfo,
            List<Guid> ruleIds,
            Guid viewId,
            Guid webActionId,
            string referenceAttributeName,
            membershipChange attrValue)
        {
            Dictionary<string, object> converted = new Dictionary<string, object>();

            if (attrValue.AddedMembers != null)
            {
                converted["AddedMembers"] = ResolveRefs(authinfo, ruleIds, viewId, webActionId, referenceAttributeName, attrValue.AddedMembers).ToArray();
            }

            if (attrValue.RemovedMembers != null)
            {
                converted["RemovedMembers"] = ResolveRefs(authinfo, ruleIds, viewId, webActionId, referenceAttributeName, attrValue.RemovedMembers).ToArray();
            }

            if (attrValue.TemporalMembers != null)
            {
                converted["TgmMembers"] = ResolveRefs(authinfo, ruleIds, viewId, webActionId, referenceAttributeName, attrValue.TemporalMembers).ToArray();
            }

            return converted;
        }

        /// <summary>
        /// Resolves values in order. The first value that matches nothing, or matches several
        /// objects, throws, and the remaining values are not looked up.
        /// </summary>
        private List<CyverexObjectRef> ResolveRefs(AuthenticationInfo authinfo,
            List<Guid> ruleIds,
            Guid viewId,
            Guid webActionId,
            string referenceAttributeName,
            string[] attributeValues)
        {
            List<CyverexObjectRef> converted = new List<CyverexObjectRef>();

            foreach (string attributeValue in attributeValues)
            {
                converted.Add(PreviewRuleRef(authinfo, ruleIds, viewId, webActionId, referenceAttributeName, attributeValue));
            }

            return converted;
        }
    }
}
