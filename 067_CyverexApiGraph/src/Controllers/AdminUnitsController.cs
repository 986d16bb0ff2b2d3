/*
 * Serves an OData API over policy rules. An admin unit is the first label shared by policy rules,
 * a web query is one such rule, and a web action is any rule whose id appears in a query's
 * ReusableActions. Every endpoint loads the caller's full rule list through the communication
 * manager and narrows it in memory, throwing not-found or multiple-found exceptions wherever a
 * single query, action or search match is required. Read endpoints either preview the query or run
 * the action synchronously, then turn the returned JSON array into CyverexObject items. Post
 * endpoints first validate the model and translate body properties against the action's schema,
 * resolving references through parallel previews. They then execute the action and poll any
 * pending result before mapping it to a WebActionResult.
 */
using Cyverex.Api.Graph.AdminService;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Web.Http;
using Cyverex.Api.Graph.Model;
using Cyverex.Api.Graph.Contracts.Filters;
using Cyverex.Api.Graph.Contracts.Controllers;
using Cyverex.Api.Graph.Communication;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Extensions;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData;
using Cyverex.Api.Graph.Contracts.Exceptions;
using Cyverex.Api.Core.Contracts.Security;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyverex.Api.Graph.Extensions;
using Cyverex.Graph.Common.Diagnostics;

namespace Cyverex.Api.Graph.Controllers
{
    /// <summary>
    /// Requires an authenticated caller, and every action route below is relative to the adminUnits
    /// prefix. No fields are declared here, so each request rebuilds everything it needs from a
    /// fresh rule list.
    /// </summary>
    [Authorize]
    [GraphApiExceptionFilter]
    [ODataRoutePrefix("adminUnits")]
    public sealed class AdminUnitsController : GraphApiController
    {
        #region Constructors

        public AdminUnitsController()
        {
        }

        #endregion Constructors

        #region Methods

        public IHttpActionResult Get()
        {
            // Each action obtains a manager and fetches the complete rule list for AuthInfo, so
            // results reflect the rules visible to that caller when the request is handled.
            var mgr = CommunicationManager.GetCommunicationManager(true);
            // Admin units are derived, not stored: with policy rules whose first labels are
            // "Sales", "SALES" and "HR", the list holds two units, one Sales unit and HR.
            var items = EnumAdminUnits(GetRules(mgr, AuthInfo));
            return Ok(items);
        }

        [ODataRoute("({auKey})")]
        public IHttpActionResult Get([FromODataUri] string auKey)
        {
            var mgr = CommunicationManager.GetCommunicationManager(true);
            // Matching is case-insensitive on the unit name, and EnumAdminUnits has already merged
            // names that differ only in case, so the list holds at most one unit, yet it is
            // returned as a collection.
            var items = EnumAdminUnits(GetRules(mgr, AuthInfo))
                            .Where(t => string.Equals(auKey, t.Name, StringComparison.OrdinalIgnoreCase))
                            .ToList();

            // An unknown unit name surfaces as ObjectNotFoundException carrying the requested key,
            // not as an empty collection.
            if (items.Count == 0)
            {
                throw new ObjectNotFoundException(auKey);
            }

            return Ok(items);
        }

        [HttpGet()]
        [ODataRoute("({auKey})/webQueries")]
        public IHttpActionResult GetWebQueries([FromODataUri] string auKey)
        {
            var mgr = CommunicationManager.GetCommunicationManager(true);
            // Queries of a unit are its policy rules whose first label equals auKey ignoring case;
            // only the rule id, as text, and the rule name are exposed.
            var webQueries = EnumWebQueries(GetRules(mgr, AuthInfo), auKey)
                                    .Select(t =>
                                        new WebQuery
                                        {
                                            Id = t.RuleId.ToString(),
                                            Name = t.Name
                                        });

            var items = webQueries.ToList();

            // Units exist only through the labels of policy rules, so an empty result here means
            // the unit itself is unknown, and the error carries auKey.
            if (items.Count == 0)
            {
                throw new ObjectNotFoundException(auKey);
            }

            return Ok(items);
        }

        [ODataRoute("({auKey})/webQueries({wqKey})")]
        public IHttpActionResult GetWebQuery([FromODataUri] string auKey, [FromODataUri] string wqKey)
        {
            var mgr = CommunicationManager.GetCommunicationManager(true);
            // wqKey may be a rule id or a name; EnumWebQueriesByKey decides which, and a name can
            // match several queries.
            var webQueries = EnumWebQueriesByKey(GetRules(mgr, AuthInfo), auKey, wqKey)
                                    .Select(t =>
                                        new WebQuery
                                        {
                                            Id = t.RuleId.ToString(),
                                            Name = t.Name
                                        });

            var items = webQueries.ToList();

            // Unlike the query listing, a miss here reports wqKey, the key that failed to resolve.
            if (items.Count == 0)
            {
                throw new ObjectNotFoundException(wqKey);
            }

            return Ok(items);
        }

        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet")]
        public IHttpActionResult GetWebQueryResultSet([FromODataUri] string auKey, [FromODataUri] string wqKey)
        {
            var mgr = CommunicationManager.GetCommunicationManager(true);
            // The result set comes from a single query, so both zero and several matches are
            // rejected before any preview runs.
            var matches = EnumWebQueriesByKey(GetRules(mgr, AuthInfo), auKey, wqKey).ToList();
            if (matches.Count == 0)
            {
                throw new ObjectNotFoundException(wqKey);
            }

            if (matches.Count > 1)
            {
                throw new MultipleObjectsFoundException(wqKey);
            }

            var items = new List<Model.QueryResult>();

            // The query's own id serves as both the rule to preview and the view id. The empty
            // search text still yields a CyverexQuickSearch entry, carrying that empty text unless
            // QuickSearchUtils classifies it as a DN or UPN.
            foreach (var obj in PreviewRule(mgr, AuthInfo, matches[0].RuleId, matches[0].RuleId, string.Empty))
            {
                items.Add(
                    new QueryResult
                    {
                        Id = obj.Id,
                        DynamicProperties = obj.DynamicProperties
                    });
            }

            return Ok(items);
        }

        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})")]
        public IHttpActionResult GetWebQueryResultSet([FromODataUri] string auKey, [FromODataUri]string wqKey, [FromODataUri]string searchText)
        {
            var mgr = CommunicationManager.GetCommunicationManager(true);
            // Same resolution as the unfiltered result set. Only the search text differs, and
            // GetNamingParameters decides whether it is sent as a quick search or as a reverse DN
            // or UPN lookup.
            var matches = EnumWebQueriesByKey(GetRules(mgr, AuthInfo), auKey, wqKey).ToList();
            if (matches.Count == 0)
            {
                throw new ObjectNotFoundException(wqKey);
            }

            if (matches.Count > 1)
            {
                throw new MultipleObjectsFoundException(wqKey);
            }

            var items = new List<Model.QueryResult>();

            foreach (var obj in PreviewRule(mgr, AuthInfo, matches[0].RuleId, matches[0].RuleId, searchText))
            {
                items.Add(new QueryResult { Id = obj.Id, DynamicProperties = obj.DynamicProperties });
            }

            return Ok(items);
        }

        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/webActions")]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})/webActions")]
        public IHttpActionResult GetWebActions([FromODataUri]string auKey, [FromODataUri]string wqKey, [FromODataUri]string searchText = null)
        {
            var mgr = CommunicationManager.GetCommunicationManager(true);
            // The full rule list is kept because action ids are looked up among all rules, not
            // only among the unit's policy rules.
            var allRules = GetRules(mgr, AuthInfo);
            var matches = EnumWebQueriesByKey(allRules, auKey, wqKey).ToList();
            // Ambiguity is checked before existence here, but the outcome matches the other
            // endpoints: exactly one query is required.
            if (matches.Count > 1)
            {
                throw new MultipleObjectsFoundException(wqKey);
            }

            // A matched rule that is not a PSQueryPolicyRule is reported as not found, the same as
            // no match, since only that type carries the ReusableActions list read below.
            var match = matches.Count > 0 ? matches[0] as PSQueryPolicyRule : null;

            if (match == null)
            {
                throw new ObjectNotFoundException(wqKey);
            }

            // The action list is not materialized, so it is evaluated while the response is
            // written. An action id without a matching rule is skipped.
            var actions = match.ReusableActions
                .Select(_ => allRules.FirstOrDefault(__ => __.RuleId == _))
                .Where(t => t != null)
                .Select(t =>
                        new WebAction
                        {
                            Id = t.RuleId.ToString(),
                            Name = t.Name
                        });

            return Ok(actions);

        }

        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/webActions({webActionKey})")]
        public IHttpActionResult GetWebActionResultSet([FromODataUri] string auKey, [FromODataUri]string wqKey, [FromODataUri]string webActionKey)
        {
            var mgr = CommunicationManager.GetCommunicationManager(true);
            var allRules = GetRules(mgr, AuthInfo);
            var webQueries = EnumWebQueriesByKey(allRules, auKey, wqKey).ToList();
            if (webQueries.Count > 1)
            {
                throw new MultipleObjectsFoundException(wqKey);
            }

            var webQuery = webQueries.Count > 0 ? webQueries[0] as PSQueryPolicyRule : null;

            if (webQuery == null)
            {
                throw new ObjectNotFoundException(wqKey);
            }

            // The action key is matched only among the actions this query references, so an action
            // rule that exists but is not attached to the query is reported as not found.
            var actionFullMatches = EnumWebActions(webQuery, allRules, webActionKey).ToList();
            if (actionFullMatches.Count > 1)
            {
                throw new MultipleObjectsFoundException(webActionKey);
            }

            if (actionFullMatches.Count == 0)
            {
                throw new ObjectNotFoundException(webActionKey);
            }

            var unusedParameters = new Dictionary<string, string>();
            // Runs the action with sync execution flags, no selected objects and a null
            // GCManagedViewID, passing the query as the view. The returned JSON array, or null,
            // goes through ToObjects, which turns null into an empty list.
            var jArray = GetAdditionalProperties(mgr, AuthInfo, actionFullMatches[0].RuleId, webQuery.RuleId, null, null, unusedParameters);
            var items = ToObjects(jArray);

            return Ok(items);
        }

        [HttpPost]
        [HttpPatch]
        [ODataRoute("({auKey})/webQueries({wqKey})/webAction({webActionKey})")]
        [ODataRoute("({auKey})/webQueries({wqKey})/webActions({webActionKey})")]
        public IHttpActionResult PostWebAction([FromODataUri] string auKey,
                                               [FromODataUri] string wqKey,
                                               [FromODataUri] string webActionKey,
                                               [FromBody] CyverexObject oDataParameters)
        {
            // Model-binding errors on the body become an exception before any rule is loaded or
            // executed.
            EnsureParametersAreValid();

            var mgr = CommunicationManager.GetCommunicationManager(true);
            var allRules = GetRules(mgr, AuthInfo);

            // get web query (short-hand for view)
            var webQueries = EnumWebQueriesByKey(allRules, auKey, wqKey).ToList();
            if (webQueries.Count > 1)
            {
                throw new MultipleObjectsFoundException(wqKey);
            }

            var webQuery = webQueries.Count > 0 ? webQueries[0] as PSQueryPolicyRule : null;

            if (webQuery == null)
            {
                throw new ObjectNotFoundException(wqKey);
            }

            // get web action (short-hand for command)
            var actionFullMatches = EnumWebActions(webQuery, allRules, webActionKey).ToList();
            if (actionFullMatches.Count > 1)
            {
                throw new MultipleObjectsFoundException(webActionKey);
            }

            // The action must also be a PSQueryPolicyRule, since its WebFormDefinition supplies
            // the schema used to translate the body.
            var fullMatch = actionFullMatches.Count > 0 ? actionFullMatches[0] as PSQueryPolicyRule : null;

            if (fullMatch == null)
            {
                throw new ObjectNotFoundException(webActionKey);
            }

            // The action's form schema decides which body properties are references to be
            // resolved. It is read from the matched action rule, not from the query.
            var schema = WebActionSchema.Create(fullMatch.WebFormDefinition.Schema);

            // reject or translate user input
            var jsonPropBag = oDataParameters != null && oDataParameters.DynamicProperties != null ? PreProcessAttributes(oDataParameters.DynamicProperties,
                                                                                                                          schema,
                                                                                                                          mgr,
                                                                                                                          AuthInfo,
                                                                                                                          webQuery.RuleId,
                                                                                                                          fullMatch.RuleId,
                                                                                                                          null) : new Dictionary<string, string>();

            // GCManagedViewID is taken from the body when present and is null otherwise, including
            // when no body was sent at all.
            var result = ExecuteCommand(mgr, AuthInfo, fullMatch.RuleId, webQuery.RuleId, oDataParameters?.GetValue<string>("GCManagedViewID"), jsonPropBag);
            // ProcessResult may block while a pending command is polled, so this response can take
            // tens of seconds; WaitForAsync sets the limit.
            var commandResult = ProcessResult(mgr, AuthInfo, result);

            return Ok(commandResult);
        }

        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})/webAction({webActionKey})")]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})/webActions({webActionKey})")]
        public IHttpActionResult GetContextWebActionResultSet([FromODataUri] string auKey, [FromODataUri] string wqKey, [FromODataUri] string searchText, [FromODataUri]string webActionKey)
        {
            var mgr = CommunicationManager.GetCommunicationManager(true);
            var allRules = GetRules(mgr, AuthInfo);

            var webQueries = EnumWebQueriesByKey(allRules, auKey, wqKey).ToList();
            if (webQueries.Count > 1)
            {
                throw new MultipleObjectsFoundException(wqKey);
            }

            var webQuery = webQueries.Count > 0 ? webQueries[0] as PSQueryPolicyRule : null;

            if (webQuery == null)
            {
                throw new ObjectNotFoundException(wqKey);
            }

            // The search text must identify exactly one object in the query's own preview, and
            // that object's CyverexObjId becomes the selection for the action.
            var matches = PreviewRule(mgr, AuthInfo, webQuery.RuleId, webQuery.RuleId, searchText);

            if (matches == null || matches.Count == 0)
            {
                throw new ObjectNotFoundException(searchText);
            }

            if (matches.Count > 1)
            {
                throw new MultipleObjectsFoundException(searchText);
            }

            var actionFullMatches = EnumWebActions(webQuery, allRules, webActionKey).ToList();
            if (actionFullMatches.Count > 1)
            {
                throw new MultipleObjectsFoundException(webActionKey);
            }

            if (actionFullMatches.Count == 0)
            {
                throw new ObjectNotFoundException(webActionKey);
            }
            
            var unusedParameters = new Dictionary<string, string>();
            // Unlike the variant without a search match, the resolved object's CyverexObjId is
            // passed as the selected ids, so the action computes its data for that object.
            var jArray = GetAdditionalProperties(mgr, AuthInfo, actionFullMatches[0].RuleId, webQuery.RuleId, matches[0].CyverexObjId, null, unusedParameters);
            var items = ToObjects(jArray);

            return Ok(items);
        }

        [HttpPost]
        [HttpPatch]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})/webAction({webActionKey})")]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})/webActions({webActionKey})")]
        public IHttpActionResult PostContextWebAction([FromODataUri] string auKey,
                                                      [FromODataUri] string wqKey,
                                                      [FromODataUri] string searchText,
                                                      [FromODataUri] string webActionKey,
                                                      [FromBody] CyverexObject oDataParameters)
        {
            EnsureParametersAreValid();

            var mgr = CommunicationManager.GetCommunicationManager(true);
            var allRules = GetRules(mgr, AuthInfo);

            // get web query (short-hand for view)
            var webQueries = EnumWebQueriesByKey(allRules, auKey, wqKey).ToList();
            if (webQueries.Count > 1)
            {
                throw new MultipleObjectsFoundException(wqKey);
            }

            var webQuery = webQueries.Count > 0 ? webQueries[0] as PSQueryPolicyRule : null;

            if (webQuery == null)
            {
                throw new ObjectNotFoundException(wqKey);
            }

            // get 1 search match caller intends to work on
            var matches = PreviewRule(mgr, AuthInfo, webQuery.RuleId, webQuery.RuleId, searchText);

            if (matches == null || matches.Count == 0)
            {
                throw new ObjectNotFoundException(searchText);
            }

            if (matches.Count > 1)
            {
                throw new MultipleObjectsFoundException(searchText);
            }

            // get web action (short-hand for command)
            var actionFullMatches = EnumWebActions(webQuery, allRules, webActionKey).ToList();
            if (actionFullMatches.Count > 1)
            {
                throw new MultipleObjectsFoundException(webActionKey);
            }

            var fullMatch = actionFullMatches.Count > 0 ? actionFullMatches[0] as PSQueryPolicyRule : null;

            if (fullMatch == null)
            {
                throw new ObjectNotFoundException(webActionKey);
            }

            // The query id and the action id are passed on, so reference previews run against this
            // query with the action named as the target command.
            var schema = WebActionSchema.Create(fullMatch.WebFormDefinition.Schema);

            // reject or translate user input
            var jsonPropBag = oDataParameters != null && oDataParameters.DynamicProperties != null ? PreProcessAttributes(oDataParameters.DynamicProperties,
                                                                                                                          schema,
                                                                                                                          mgr,
                                                                                                                          AuthInfo,
                                                                                                                          webQuery.RuleId,
                                                                                                                          fullMatch.RuleId,
                                                                                                                          matches[0].CyverexObjId) : new Dictionary<string, string>();

            // Set after preprocessing so the resolved search match overrides any
            // CyverexSelectedObjectsIds the caller supplied in the body.
            jsonPropBag["CyverexSelectedObjectsIds"] = matches[0].CyverexObjId;

            var result = ExecuteCommand(mgr, AuthInfo, fullMatch.RuleId, webQuery.RuleId, oDataParameters?.GetValue<string>("GCManagedViewID"), jsonPropBag);
            var commandResult = ProcessResult(mgr, AuthInfo, result);

            return Ok(commandResult);
        }

        #endregion Methods

        #region Private Methods

        /// <summary>
        /// Collects every model-state error rather than stopping at the first, so a single
        /// exception lists all invalid parameters, each on its own line.
        /// </summary>
        void EnsureParametersAreValid()
        {
            if (ModelState.IsValid)
            {
                return;
            }

            var errorDetailBuilder = new StringBuilder();
            foreach(var modelValue in ModelState)
            {
                if (modelValue.Value.Errors.Count == 0)
                {
                    continue;
                }

                foreach(var modelError in modelValue.Value.Errors)
                {
                    // Falls back to the recorded exception's message when the binder left no error
                    // text.
                    var message = string.IsNullOrWhiteSpace(modelError.ErrorMessage) ? modelError.Exception.Message : modelError.ErrorMessage;
                    errorDetailBuilder.Append(Environment.NewLine + message);
                    Log.TraceWarning("Model error: {0}: {1}", modelValue.Key, message);
                }
            }

            // Each message was prefixed with a newline, so the formatted detail begins with a line
            // break before the first message.
            throw new Exception(string.Format(ErrorStrings.InvalidRequestParameters, errorDetailBuilder.ToString()));
        }

        /// <summary>
        /// There is no caching: each call asks the manager for the full list, and every filter in
        /// this class runs over that in-memory list.
        /// </summary>
        List<PolicyRule> GetRules(CommunicationManager mgr, AuthenticationInfo authInfo)
        {
            return mgr.ListRules(authInfo);
        }

        /// <summary>
        /// Deduplication uses AdminUnitComparer, so label spellings that differ only in case
        /// collapse into one unit.
        /// </summary>
        IEnumerable<AdminUnit> EnumAdminUnits(IEnumerable<PolicyRule> rules)
        {
            // Only POLICYRULE rules count. The first label is both name and id of the unit, and
            // rules whose labels are null or empty, or whose first label is null, yield a null
            // name and are dropped.
            return rules.Where(t => t.Type == RuleTypeHandleEnum.POLICYRULE)
                        .Select(t => new AdminUnit
                            {
                                Name = t.Labels?.FirstOrDefault(),
                                Id = t.Labels?.FirstOrDefault()
                            })
                        .Where(t => t.Name != null)
                        .Distinct(AdminUnitComparer.Instance);
        }

        IEnumerable<PolicyRule> EnumWebQueries(IEnumerable<PolicyRule> allRules, string auKey)
        {
            // Does not check that the unit exists; an unknown auKey simply yields nothing.
            return allRules.Where(t => t.Type == RuleTypeHandleEnum.POLICYRULE)
                           .Where(t => string.Equals(auKey, t.Labels?.FirstOrDefault(), StringComparison.OrdinalIgnoreCase));
        }

        IEnumerable<PolicyRule> EnumWebQueriesByKey(IEnumerable<PolicyRule> allRules, string auKey, string webQueryKey)
        {
            // A key that parses as a GUID is matched only against RuleId, so a query whose name
            // itself parses as a GUID cannot be reached by name. Other keys match the name
            // ignoring case, which can return several queries sharing one name.
            if (Guid.TryParse(webQueryKey, out var key))
            {
                return allRules.Where(t => t.Type == RuleTypeHandleEnum.POLICYRULE)
                               .Where(t => string.Equals(auKey, t.Labels?.FirstOrDefault(), StringComparison.OrdinalIgnoreCase) && t.RuleId == key);
            }

            return allRules.Where(t => t.Type == RuleTypeHandleEnum.POLICYRULE)
                           .Where(t => string.Equals(auKey, t.Labels?.FirstOrDefault(), StringComparison.OrdinalIgnoreCase) && string.Equals(webQueryKey, t.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps the query's reusable action ids to rules. An id with no matching rule yields null,
        /// and such entries are dropped before the key filter below.
        /// </summary>
        IEnumerable<PolicyRule> EnumWebActions(PSQueryPolicyRule webQuery, IEnumerable<PolicyRule> allRules, string webActionKey)
        {
            var actionMatches = webQuery.ReusableActions
                .Select(_ => allRules.FirstOrDefault(__ => __.RuleId == _))
                .Where(_ => _ != null);

            // Mirrors EnumWebQueriesByKey: a GUID key matches only the rule id, and any other key
            // matches the name ignoring case. No rule-type filter applies to actions.
            if(!Guid.TryParse(webActionKey, out var webActionId))
            {
                return actionMatches.Where(_ => string.Equals(_.Name, webActionKey, StringComparison.OrdinalIgnoreCase));
            }

            return actionMatches.Where(_ => _.RuleId.Equals(webActionId));
        }

        /// <summary>
        /// Previews a query rule and returns its rows as objects. Callers use it to list a query's
        /// result set and, with webActionId and referenceAttributeName, to resolve reference values
        /// against target rules.
        /// </summary>
        static List<CyverexObject> PreviewRule(CommunicationManager mgr,
                                                  AuthenticationInfo authInfo,
                                                  Guid ruleId,
                                                  Guid viewId,
                                                  string searchText,
                                                  Guid? webActionId = null,
                                                  string referenceAttributeName = null)
        {
            // These values are built fresh for each call and sent only with this preview. A fixed
            // 20 goes out as CyverexWebMaxResults, and viewId differs from ruleId when a reference
            // is looked up through a target rule.
            var transientExtSetVals = new List<ExtSetVal>
                {
                        new ExtSetVal()
                        {
                            Id = "CyverexWebMaxResults",
                            Val = "20"
                        },
                        new ExtSetVal()
                        {
                            Id = "CyverexWebViewId",
                            Val = viewId.ToString()
                        },
                };

            // Naming entries come before the time-offset entry; the optional target property and
            // command entries are appended last, and only when supplied.
            transientExtSetVals.AddRange(GetNamingParameters(searchText));
            transientExtSetVals.AddRange(GetPredefinedParameters());

            if (!string.IsNullOrWhiteSpace(referenceAttributeName))
            {
                transientExtSetVals.Add(new ExtSetVal() { Id = "CyverexTargetFormPropertyId", Val = referenceAttributeName });
            }

            if(webActionId.HasValue)
            {
                // ToString on the nullable yields the GUID text, because HasValue was just
                // checked.
                transientExtSetVals.Add(new ExtSetVal() { Id = "CyverexTargetFormActionCommandId", Val = webActionId.ToString() });
            }

            // Only the POLICY_REVIEW flag is set for this call, unlike the action paths, which run
            // with sync execution flags.
            PreviewDataResults result = mgr.PreviewQueryRule(authInfo,
                                                             ruleId,
                                                             transientExtSetVals,
                                                             new RuleExecutionContext
                                                             {
                                                                 Flags = ExecutionFlagsEnum.POLICY_REVIEW,
                                                             });

            // Null or empty JsonData gives an empty list. Otherwise the payload must be a JSON
            // array, since the cast to JArray throws for any other top-level value.
            if (!string.IsNullOrEmpty(result.JsonData))
            {
                return ToObjects((JArray)JsonConvert.DeserializeObject(result.JsonData));
            }

            return new List<CyverexObject>();
        }

        /// <summary>
        /// Always emits a CyverexQuickSearch entry, with a null value when the text was recognised
        /// as a DN or UPN. Text that is neither is passed through unchanged as the quick-search
        /// value.
        /// </summary>
        static List<ExtSetVal> GetNamingParameters(string searchText)
        {
            var items = new List<ExtSetVal>();

            var specialLookup = searchText;
            // The DN test runs first, so text that QuickSearchUtils accepts as both a DN and a UPN
            // is sent only as a reverse DN lookup.
            if (QuickSearchUtils.IsDn(searchText))
            {
                specialLookup = null;
                items.Add(new ExtSetVal { Id = "ReverseLookupDNs", Val = searchText });
            }
            else if (QuickSearchUtils.IsUpn(searchText))
            {
                specialLookup = null;
                items.Add(new ExtSetVal { Id = "ReverseLookupUPNs", Val = searchText });
            }

            items.Add(new ExtSetVal { Id = "CyverexQuickSearch", Val = specialLookup });
            return items;
        }

        static IEnumerable<ExtSetVal> GetPredefinedParameters()
        {
            // Sends the local UTC offset of the process in hours, formatted with the current
            // culture: an offset of +05:30 is 330 minutes and becomes 5.5. It is computed on every
            // call, so it follows daylight-saving changes.
            var items = new[] 
            {
                new ExtSetVal() { Id = "CyverexClientTimeOffset", Val = (DateTimeOffset.Now.Offset.TotalMinutes/60d).ToString() }
            };

            return items;
        }

        /// <summary>
        /// Elements of the array that are not JSON objects are skipped, and a null array gives an
        /// empty list.
        /// </summary>
        static List<CyverexObject> ToObjects(JArray jarr)
        {
            var items = new List<CyverexObject>();

            if (jarr == null)
            {
                return items;
            }

            foreach (JObject part in jarr.OfType<JObject>())
            {
                var item = new CyverexObject
                {
                    DynamicProperties = part.ToDictionary()
                };

                // The id is resolved before "id" is removed from the property bag, so that key can
                // still serve as a fallback. Afterwards its value survives only as item.Id.
                item.Id = ResolveObjectId(item.DynamicProperties);
                item.DynamicProperties.Remove("id");

                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Takes the first non-null value in a fixed order: ObjectGUID, ObjectSID, the
        /// principal-name key, distinguishedName, id, then cyverexObjId. For a row holding only
        /// distinguishedName and id, the DN wins. With none present, or a null bag, a new random
        /// GUID is returned, so such a row gets a different id on every request.
        /// </summary>
        static string ResolveObjectId(IDictionary<string, object> dynamicProperties)
        {
            if (dynamicProperties == null)
            {
                return Guid.NewGuid().ToString();
            }

            object val;
            if (dynamicProperties.TryGetValue("ObjectGUID", out val) && val != null)
            {
                return val.ToString();
            }

            if (dynamicProperties.TryGetValue("ObjectSID", out val) && val != null)
            {
                return val.ToString();
            }

            if (dynamicProperties.TryGetValue("UserPrinciplaName", out val) && val != null)
            {
                return val.ToString();
            }

            if (dynamicProperties.TryGetValue("distinguishedName", out val) && val != null)
            {
                return val.ToString();
            }

            if (dynamicProperties.TryGetValue("id", out val) && val != null)
            {
                return val.ToString();
            }

            if (dynamicProperties.TryGetValue("cyverexObjId", out val) && val != null)
            {
                return val.ToString();
            }

            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Runs an action rule synchronously to obtain data for a view, optionally scoped to
        /// selected objects. Fixed entries come first, then the time offset, then the caller's
        /// parameters. A caller key equal to a fixed id is appended as a second entry rather than
        /// replacing the first.
        /// </summary>
        static JArray GetAdditionalProperties(CommunicationManager mgr, AuthenticationInfo authInfo, Guid commandId, Guid viewId, string selectedIds, string gcManagedViewId, Dictionary<string, string> specifiedParameters)
        {
            var transientExtSetVals = new List<ExtSetVal>()
            {
                new ExtSetVal()
                {
                    Id = "CyverexWebViewId",
                    Val = viewId.ToString()
                },
                new ExtSetVal()
                {
                    Id = "GCManagedViewID",
                    Val = gcManagedViewId
                },
                new ExtSetVal()
                {
                    Id = "CyverexSelectedObjectsIds",
                    Val = selectedIds ?? string.Empty  // yes the expectation is empty string
                }
            };

            transientExtSetVals.AddRange(GetPredefinedParameters());

            // Entries with blank keys are dropped; values are passed as given, including null.
            foreach (var kvPair in specifiedParameters)
            {
                if (!string.IsNullOrWhiteSpace(kvPair.Key))
                {
                    transientExtSetVals.Add(new ExtSetVal() { Id = kvPair.Key, Val = kvPair.Value });
                }
            }

            var flags = ExecutionFlagsEnum.EXEC_RULE | ExecutionFlagsEnum.ALLOW_SYNC_EXEC | ExecutionFlagsEnum.SYNC_MODE;
            var result = mgr.RunReusableActionRule(authInfo,
                                                    commandId,
                                                    transientExtSetVals,
                                                    new RuleExecutionContext
                                                    {
                                                        Flags = flags
                                                    });

            // A missing result or missing JSON yields null, which ToObjects turns into an empty
            // list. JSON that is present must be an array, or JArray.Parse throws.
            if (result?.JsonResultData != null)
            {
                return JArray.Parse(result.JsonResultData);
            }

            return null;
        }

        static JArray ValidateCommandProperties(CommunicationManager mgr,
                                                AuthenticationInfo authInfo,
                                                Guid commandId,
                                                Guid viewId,
                                                string selectedIds,
                                                string gcManagedViewId,
                                                Dictionary<string, string> specifiedParameters)
        {
            var transientExtSetVals = new List<ExtSetVal>
            {
                new ExtSetVal
                {
                    Id = "CyverexWebViewId",
                    Val = viewId.ToString()
                },
                new ExtSetVal
                {
                    Id = "GCManagedViewID",
                    Val = gcManagedViewId
                },
                new ExtSetVal
                {
                    Id = "CyverexSelectedObjectsIds",
                    Val = selectedIds ?? string.Empty
                }
            };

            transientExtSetVals.AddRange(GetPredefinedParameters());

            foreach (var kvPair in specifiedParameters)
            {
                if (!string.IsNullOrWhiteSpace(kvPair.Key))
                {
                    transientExtSetVals.Add(new ExtSetVal() { Id = kvPair.Key, Val = kvPair.Value });
                }
            }

            var flags = ExecutionFlagsEnum.PREVIEWCALL; 
            var result = mgr.RunReusableActionRule(authInfo,
                                                    commandId,
                                                    transientExtSetVals,
                                                    new RuleExecutionContext
                                                    {
                                                        Flags = flags
                                                    });

            if (result?.JsonResultData != null)
            {
                return JArray.Parse(result.JsonResultData);
            }

            return null;
        }

        /// <summary>
        /// Unlike the property lookups, this path does not add CyverexSelectedObjectsIds itself;
        /// the selection, if any, has to arrive through specifiedParameters.
        /// </summary>
        static WebCommandResults ExecuteCommand(CommunicationManager mgr,
                                                AuthenticationInfo authInfo,
                                                Guid commandId,
                                                Guid viewId,
                                                string gcManagedViewId,
                                                Dictionary<string, string> specifiedParameters)
        {
            // Builds the same base values as GetAdditionalProperties except the selection entry,
            // then appends the caller's non-blank keys in dictionary order.
            var transientExtSetVals = new List<ExtSetVal>
            {
                new ExtSetVal
                {
                    Id = "CyverexWebViewId",
                    Val = viewId.ToString()
                },
                new ExtSetVal
                {
                    Id = "GCManagedViewID",
                    Val = gcManagedViewId
                }
            };

            transientExtSetVals.AddRange(GetPredefinedParameters());

            foreach (var kvPair in specifiedParameters)
            {
                if (!string.IsNullOrWhiteSpace(kvPair.Key))
                {
                    transientExtSetVals.Add(new ExtSetVal() { Id = kvPair.Key, Val = kvPair.Value });
                }
            }

            // A default approval comment is added only when no entry named UserComment exists in
            // any letter case, so a caller-supplied comment is kept even when its value is empty.
            if (transientExtSetVals.FirstOrDefault(t => string.Equals(t.Id, "UserComment", StringComparison.OrdinalIgnoreCase)) == null)
            {
                transientExtSetVals.Add(new ExtSetVal() { Id = "UserComment", Val = Strings.ApiApprovalComment });
            }

            // Requests synchronous execution but, unlike GetAdditionalProperties, does not set
            // EXEC_RULE. ProcessResult still handles a result flagged OPERATION_PENDING.
            var flags = ExecutionFlagsEnum.SYNC_MODE | ExecutionFlagsEnum.ALLOW_SYNC_EXEC;

            var result = mgr.RunReusableActionRule(authInfo,
                                                   commandId,
                                                   transientExtSetVals,
                                                   new RuleExecutionContext
                                                   {
                                                       Flags = flags,
                                                   });

            // The raw result is returned, possibly null, and ProcessResult interprets it.
            return result;
        }

        /// <summary>
        /// Maps a command result to the API response in stages: a missing result first, then a
        /// pending result polled until finished, then a service-level error, and finally the
        /// per-rule outcomes.
        /// </summary>
        static WebActionResult ProcessResult(CommunicationManager mgr, AuthenticationInfo authInfo, WebCommandResults result)
        {
            if (result == null)
            {
                Log.TraceWarning("[PublicAPI.ProcessResult]: WebCommandResults == null");
                return new WebActionResult
                {
                    IsError = true,
                    ErrorMessage = "Internal server error",
                    Status = WebActionResultStatus.Failed
                };
            }

            // A pending result is replaced by whatever WaitForAsync finds. If polling ends without
            // a finished result it returns null, which the next check reports as a failure.
            if (result.OperationStatus.HasFlag(OperationStatusEnum.OPERATION_PENDING))
            {
                result = WaitForAsync(mgr, authInfo, result);
            }

            if (result == null)
            {
                Log.TraceWarning("[PublicAPI.ProcessResult]: WebCommandResults == null");
                return new WebActionResult
                {
                    IsError = true,
                    ErrorMessage = "Internal server error",
                    Status = WebActionResultStatus.Failed
                };
            }

            // A service-level error returns the service message at once, before any per-rule JSON
            // is read.
            if (result.OperationStatus.HasFlag(OperationStatusEnum.Error))
            {
                return new WebActionResult
                {
                    IsError = true,
                    ErrorMessage = result.Message,
                    Status = WebActionResultStatus.Failed
                };
            }

            // Per-rule results are read from the final result, so after polling they come from the
            // finished operation, not from the pending one.
            var ruleResults = JsonConvert.DeserializeObject<RuleExecutionResult[]>(result.JsonResultData);

            // The flag turns true as soon as any child status equals "failed", ignoring case. With
            // children failed "A", completed, and failed "B", ErrorMessage is "A", a CRLF, then
            // "B", and IsError is true.
            var allFailed = false;
            var errorDetailBuilder = new StringBuilder();
            foreach (var childResult in ruleResults)
            {
                if (string.Equals(childResult.Status, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    if (errorDetailBuilder.Length > 0)
                    {
                        errorDetailBuilder.AppendFormat("\r\n{0}", childResult.Error);
                    }
                    else
                    {
                        errorDetailBuilder.Append(childResult.Error);
                    }

                    allFailed = true;
                }
            }

            // Status comes from the operation flags alone and does not depend on IsError, so a
            // response can report Completed while listing failed rules.
            return new WebActionResult
            {
                IsError = allFailed,
                ErrorMessage = errorDetailBuilder.ToString(),
                Status = GetWebActionResultStatus(result.OperationStatus),
                CommandExecutionResultSet = ruleResults.Select(t => new CommandExecutionResult
                {
                    Operation = t.Operation,
                    RuleName = t.RuleName,
                    Status = t.Status,
                    ErrorMessage = t.Error,
                    DynamicProperties = t.AdditionalData
                }).ToArray()
            };
        }

        /// <summary>
        /// Checks flags in priority order: Error outranks both approval flags, and an operation
        /// flagged for both confirmation and review reports PartialApproval.
        /// </summary>
        static string GetWebActionResultStatus(OperationStatusEnum opStatus)
        {
            if(opStatus.HasFlag(OperationStatusEnum.Error))
            {
                return WebActionResultStatus.Failed;
            }

            if (opStatus.HasFlag(OperationStatusEnum.WEBUI_CONFIRMATION_REQUIRED))
            {
                return WebActionResultStatus.PartialApproval;
            }

            if (opStatus.HasFlag(OperationStatusEnum.WEBUI_REVIEW_REQUIRED))
            {
                return WebActionResultStatus.Approval;
            }

            return WebActionResultStatus.Completed;
        }

        /// <summary>
        /// Polls the async operation by its AsyncId, starting at once and making at most 8 checks,
        /// with a 10 second sleep after every check that does not finish. A finished result returns
        /// immediately. If all 8 checks still pend or return nothing, the request thread has slept
        /// 8 × 10 = 80 seconds and null is returned.
        /// </summary>
        static WebCommandResults WaitForAsync(CommunicationManager mgr, AuthenticationInfo authInfo, WebCommandResults result)
        {
            var asyncId = result.AsyncId;
            WebCommandResults finalResult = null;
            for (var index = 1; index <= 8; index++)
            {
                // Only the first entry returned by CheckAsyncOps is considered.
                var subResult = mgr.CheckAsyncOps(authInfo, asyncId).FirstOrDefault();
                if (subResult != null)
                {
                    if(!subResult.OperationStatus.HasFlag(OperationStatusEnum.OPERATION_PENDING))
                    {
                        finalResult = subResult;
                        break;
                    }

                    Log.TraceInformation("[PublicAPI.WaitForAsync]: SuccessAsync");
                }
                else
                {
                    Log.TraceInformation("[PublicAPI.WaitForAsync]: innerResult == null");
                }

                Thread.Sleep(10000);
            }
            return finalResult;
        }

        /// <summary>
        /// Converts the caller's dynamic properties into the string values the command expects. A
        /// property is treated as a reference only when the action schema lists target rules for
        /// it; each such value is resolved to exactly one object through PreviewRuleRef and is
        /// stored as serialized CyverexObjectRef JSON. Any resolution failure aborts the whole
        /// request, because PreviewRuleRef throws.
        /// </summary>
        static Dictionary<string, string> PreProcessAttributes(IDictionary<string, object> attributes, WebActionSchema schema, CommunicationManager mgr, AuthenticationInfo authInfo, Guid viewId, Guid webActionId, string selectedIds)
        {
            var result = new Dictionary<string, string>();

            var schemaProperties = schema.Properties;
            // for every property, process value
            foreach (var attr in attributes)
            {
                // A property with no schema entry, a null entry or no target rules is copied as a
                // plain value. The later branches apply only to reference properties, checked in
                // order: collection, CyverexReferenceAttributeValue, then single value.
                WebActionPropertySchema attrInfo;
            
                // not a Cyverex reference, as is
                if (!schemaProperties.TryGetValue(attr.Key, out attrInfo) ||
                    attrInfo == null ||
                    attrInfo.TargetRuleIds.Count == 0)
                {
                    // Strings are IEnumerable too, hence the type check. Arrays and lists become
                    // compact JSON, so a list of "a" and "b" becomes ["a","b"], and a null value
                    // stays null.
                    if (attr.Value is System.Collections.IEnumerable &&
                        attr.Value.GetType() != typeof(string))
                    {
                        result[attr.Key] = JsonConvert.SerializeObject(attr.Value, Formatting.None);
                    }
                    else if(attr.Value is DateTime)
                    {
                        // DateTime values use the ToUtcParameterText extension instead of the
                        // default ToString.
                        result[attr.Key] = ((DateTime)attr.Value).ToUtcParameterText();
                    }
                    else
                    {
                        result[attr.Key] = attr.Value?.ToString();
                    }
                }
                else if (attr.Value is System.Collections.IEnumerable &&
                         attr.Value.GetType() != typeof(string))
                {
                    // resolve to object refs
                    var refCollection = new List<CyverexObjectRef>();
                    foreach (var innerValue in (System.Collections.IEnumerable)attr.Value)
                    {
                        // Each collection element is resolved separately through its string form,
                        // and one missing or ambiguous element fails the whole property. The
                        // reference attribute name is passed as null on this path, unlike the
                        // CyverexReferenceAttributeValue path.
                        refCollection.Add(PreviewRuleRef(mgr,
                                                          authInfo,
                                                          attrInfo.TargetRuleIds,
                                                          viewId,
                                                          webActionId,
                                                          null,
                                                          innerValue.ToString()));
                    }

                    // The resolved references are stored under the property key as one JSON array
                    // string.
                    result[attr.Key] = JsonConvert.SerializeObject(refCollection.ToArray());
                }
                else if (attr.Value is CyverexReferenceAttributeValue)
                {
                    // A CyverexReferenceAttributeValue becomes a JSON object holding AddedMembers
                    // and RemovedMembers arrays, and on this path the property key is forwarded as
                    // the reference attribute name.
                    result[attr.Key] = JsonConvert.SerializeObject(ResolveCyverexReferenceAttributeValue(mgr,
                                                                                                      authInfo,
                                                                                                      attrInfo.TargetRuleIds,
                                                                                                      viewId,
                                                                                                      webActionId,
                                                                                                      attr.Key,
                                                                                                      (CyverexReferenceAttributeValue)attr.Value));
                }
                else
                {
                    // resolve to object ref
                    result[attr.Key] = JsonConvert.SerializeObject(PreviewRuleRef(mgr,
                                                                                  authInfo,
                                                                                  attrInfo.TargetRuleIds,
                                                                                  viewId,
                                                                                  webActionId,
                                                                                  null,
                                                                                  attr.Value.ToString()));
                }
            }

            return result;
        }

        /// <summary>
        /// Each list is included only when non-null, so a value with neither list serializes as an
        /// empty JSON object.
        /// </summary>
        static Dictionary<string, object> ResolveCyverexReferenceAttributeValue(CommunicationManager mgr,
                                                                             AuthenticationInfo authInfo, 
                                                                             List<Guid> ruleIds, 
                                                                             Guid viewId, 
                                                                             Guid webActionId, 
                                                                             string referenceAttributeName,
                                                                             CyverexReferenceAttributeValue attrValue)
        {
            var result = new Dictionary<string, object>();
            if (attrValue.AddedMembers != null)
            {
                // Members are resolved with the same target rules and view as single references,
                // and each member must match exactly one object or the whole request fails.
                result["AddedMembers"] = ResolveRefs(mgr, authInfo, ruleIds, viewId, webActionId, referenceAttributeName, attrValue.AddedMembers).ToArray();
            }

            if (attrValue.RemovedMembers != null)
            {
                result["RemovedMembers"] = ResolveRefs(mgr, authInfo, ruleIds, viewId, webActionId, referenceAttributeName, attrValue.RemovedMembers).ToArray();
            }

            return result;
        }

        /// <summary>
        /// Resolves values one by one, in order; the first value that finds no object or several
        /// stops the loop with that exception.
        /// </summary>
        static List<CyverexObjectRef> ResolveRefs(CommunicationManager mgr, 
                                               AuthenticationInfo authInfo,
                                               List<Guid> ruleIds, 
                                               Guid viewId,
                                               Guid webActionId,
                                               string referenceAttributeName,
                                               string[] attributeValues)
        {
            var objectRefs = new List<CyverexObjectRef>();
            foreach (var addedMember in attributeValues)
            {
                objectRefs.Add(PreviewRuleRef(mgr, authInfo, ruleIds, viewId, webActionId, referenceAttributeName, addedMember));
            }

            return objectRefs;
        }

        /// <summary>
        /// Searches every target rule in parallel for the text and requires exactly one object
        /// across all of them. With target rules A and B, one hit in A and none in B succeeds, but
        /// one hit in each fails as multiple, even when both hits are the same object.
        /// </summary>
        static CyverexObjectRef PreviewRuleRef(CommunicationManager mgr,
                                     AuthenticationInfo authInfo,
                                     List<Guid> ruleIds,
                                     Guid viewId,
                                     Guid webActionId,
                                     string referenceAttributeName,
                                     string searchText)
        {
            var cyverexObjects = new ConcurrentBag<CyverexObject>();

            var tasks = new List<Task>();
            foreach (var ruleId in ruleIds)
            {
                // Each rule runs PreviewRule on the thread pool, sharing mgr and authInfo. Results
                // go into a ConcurrentBag, so their order across rules is not fixed, which is why
                // only the count is checked.
                tasks.Add(Task.Run(() =>
                {
                    var objs = PreviewRule(mgr, authInfo, ruleId, viewId, searchText, webActionId, referenceAttributeName);
                    foreach (var obj in objs)
                    {
                        cyverexObjects.Add(obj);
                    }
                }));
            }

            try
            {
                // Task.WaitAll rethrows any preview failure wrapped in an AggregateException, so a
                // failing rule is reported before the count checks run.
                Task.WaitAll(tasks.ToArray());
                // An empty ruleIds list also ends here, as not found.
                if (cyverexObjects.Count == 0)
                {
                    throw new ObjectNotFoundException(searchText);
                }

                if (cyverexObjects.Count > 1)
                {
                    throw new MultipleObjectsFoundException(searchText);
                }
            }
            catch
            {
                throw;
            }

            // Object and DistinguishedName both take the found object's distinguished name, and
            // the reference is always marked enabled.
            var result = cyverexObjects.First();
            return new CyverexObjectRef()
            {
                IsEnabled = true,
                Id = result.Id,
                ObjectId = result.ObjectId,
                CyverexObjId = result.CyverexObjId,
                Object = result.DistinguishedName,
                DistinguishedName = result.DistinguishedName,
                UserPrincipalName = result.UserprincipalName,
                DisplayName = result.DisplayName
            };
        }

        #endregion Private Methods

        #region Nested Types

        /// <summary>
        /// Compares admin units by name alone, ignoring case, which lets Distinct merge label
        /// spellings.
        /// </summary>
        class AdminUnitComparer : IEqualityComparer<AdminUnit>
        {
            /// <summary>
            /// The private constructor leaves Instance as the only way to obtain a comparer.
            /// </summary>
            AdminUnitComparer() { }

            public bool Equals(AdminUnit x, AdminUnit y)
            {
                if (x == null && y == null)
                {
                    return true;
                }
                else if (x == null && y != null)
                {
                    return false;
                }
                else if (x != null && y == null)
                {
                    return false;
                }

                // Both arguments are non-null here. Id is ignored, so units that differ only in Id
                // compare equal.
                return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(AdminUnit obj)
            {
                // Hashes with the same case-insensitive comparer as Equals, which keeps equal
                // units in one bucket. Names reaching Distinct are non-null, because
                // EnumAdminUnits filters nulls out first.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name);
            }

            public static readonly AdminUnitComparer Instance = new AdminUnitComparer();
        }

        /// <summary>
        /// Status texts written into WebActionResult.Status; in this class they are set only by
        /// GetWebActionResultStatus and by the failure paths in ProcessResult.
        /// </summary>
        static class WebActionResultStatus
        {
            public const string Failed = "Failed";
            public const string Completed = "Completed";
            public const string PartialApproval = "PartialApproval";
            public const string Approval = "Approval";
        }

        #endregion 

    }
}
