/*
 * Builds the search-rule and action-command definitions for the quick-search page from the policy
 * rules, module information, extension settings and statuses, rule scopes and license-optimization
 * models returned by CommunicationMgr. The rule list is narrowed by freeware mode, enabled
 * extensions, sign-in method, license flags and web settings. Each remaining web action rule
 * becomes an ActionCommandDef and each remaining query rule a QueryRuleDef. Form, schema and
 * dialog-option texts are held in a dictionary under random GUID keys, the lists are serialized,
 * and each quoted key is then swapped for its raw text so those fragments appear in the output as
 * JSON rather than as strings. Results reach the caller through ViewBag and the out parameters,
 * and the returned pair reports whether loading succeeded.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.DirectoryServices.AccountManagement;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using AAWebUI.Models;
using System.ServiceModel.Security;
using AAWebUI.Infrastructure;
using Cyverex.PolicyManager.Common;
using System.Security.Cryptography;
using Cyverex.PolicyManager.Common.Security;

namespace AAWebUI.Controllers
{
    using Misc = Cyverex.PolicyManager.Common.Misc;

    public partial class QuickSearchController : Controller
    {
        /// <summary>
        /// Returns (true, empty) on success and also when the service denies access; any other
        /// exception returns (false, message). The out parameters carry the per-rule category map,
        /// each query rule's reusable action ids, the admin-unit ids of rules that reached the UI,
        /// the rule ids whose tickets are enabled, and the freeware flag. publishedWQ must not be
        /// null once any query rule reaches the definition stage, because Contains is called on it
        /// there.
        /// </summary>
        private KeyValuePair<bool, string> GetSearchRulesAndCommandsDefinition(Impersonate imp, AuthMethod authMethod, bool showTicketGeneral, out List<Guid> ticketsEnabled, out bool freewareMode, out Dictionary<Guid, string> avaliableRules, out Dictionary<Guid, HashSet<Guid>> avaliableActionRules, out HashSet<Guid> affectedAUIds, HashSet<Guid> publishedWQ)
        {
            // Every out parameter is assigned before the try block, so the caller always gets
            // non-null collections. After an exception they hold whatever had been filled up to
            // the failing step.
            avaliableRules = new Dictionary<Guid, string>();
            avaliableActionRules = new Dictionary<Guid, HashSet<Guid>>();
            affectedAUIds = new HashSet<Guid>();
            ticketsEnabled = new List<Guid>();
            freewareMode = false;
            // Default result is success. Only the general catch at the end changes it to failure.
            var result = new KeyValuePair<bool, string>(true, string.Empty);
           

            try
            {
                var searchRulesList = new List<QueryRuleDef>();
                var actionCommandsList = new List<ActionCommandDef>();

                // Each AppendToLog call writes a labelled UTC timestamp to the web server's
                // request log. Comparing consecutive steps shows how long each service call or
                // build phase took.
                base.Response.AppendToLog("[CyverexInfo]Step1: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                var cm = CommunicationMgr.GetCommunicationManager(true);
                freewareMode = cm.IsFreewareMode();
                var rulesList = cm.GetPolicyRules();
                base.Response.AppendToLog("[CyverexInfo]Step2: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                if (freewareMode)
                {
                    // In freeware mode, only freeware-enabled query and monitored-query rules are
                    // kept, plus AD action rules and untemplated AD query rules that are not self-service views,
                    // self-service actions, dashboard rules or recycle-bin queries. The
                    // change-my-password action is the one self-service action still allowed. This
                    // filter runs before avaliableRules is filled, so the out collections only
                    // reflect the rules that pass it.
                    rulesList = rulesList.Where(r => (r.Type == RuleTypeHandleEnum.PSQuery && r.EnabledInFreeWareMode) ||
                    (r.Type == RuleTypeHandleEnum.MonitoredQueryParams && r.EnabledInFreeWareMode) ||
                    (!Misc.SharedGuids.SSViewsRules.Contains(r.RuleId) &&
                    !Misc.SharedGuids.SSViewsRules.Contains(r.SourceTemplateRuleId) &&
                    (!Misc.SharedGuids.SSActionsRules.Contains(r.RuleId) || r.RuleId == Misc.SharedGuids.SSChangeMyPassword) &&
                    !Misc.SharedGuids.DashboardRules.Contains(r.RuleId) &&
                    !AllRecycleBinWebQueries.Contains(r.RuleId) &&
                    (r.SourceTemplateRuleId == System.Guid.Empty || !AllRecycleBinWebQueries.Contains(r.SourceTemplateRuleId)) &&
                    (r.SourceExtId == "PM.Ext.AD") && (r.SourceTemplateRuleId == System.Guid.Empty || r.Type != RuleTypeHandleEnum.PSQuery))
                    ).ToList();
                }

                base.Response.AppendToLog("[CyverexInfo]Step3: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                // Runs over the already filtered list, so avaliableRules covers rules of every
                // type that passed the freeware filter, not only query rules.
                foreach (var rule in rulesList)
                {
                    var category = string.Empty;

                    // The category is the first label when present and not blank; otherwise it
                    // stays empty. The UI definition below falls back to "Default" in the same
                    // case.
                    if (rule.Labels != null && rule.Labels.Count > 0 && !string.IsNullOrWhiteSpace(rule.Labels[0]))
                        category = rule.Labels[0];

                    // Uses the indexer rather than Add, so a repeated RuleId overwrites the
                    // earlier category instead of throwing.
                    avaliableRules[rule.RuleId] = category;

                    // Only query rules get an entry in avaliableActionRules, and the entry exists
                    // even when the rule has no reusable actions, as an empty set.
                    if (rule.Type == RuleTypeHandleEnum.PSQuery)
                    {
                        avaliableActionRules[rule.RuleId] = new HashSet<Guid>();
                        var commands = ((PSQueryPolicyRule)rule).ReusableActions;

                        if (commands != null && commands.Count > 0)
                        {
                            foreach (Guid ruleid in commands)
                            {
                                // DelimiterId entries are separators in the action list and are
                                // left out of the set. The commands list built for the UI further
                                // down keeps them.
                                if (ruleid != Misc.SharedGuids.DelimiterId)
                                {
                                    avaliableActionRules[rule.RuleId].Add(ruleid);
                                }
                            }
                        }
                    }
                }

                var modulesList = cm.GetModulesInformation();
                base.Response.AppendToLog("[CyverexInfo]Step4: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                // Extension settings are flattened into an Id-to-value map that is later passed to
                // GetSearchRulesColumnsDefinition. A duplicate Id keeps the last value.
                var extListAD = cm.GetExtSettings("PM.Ext.AD");
                Dictionary<string, string> propertiesListAD = new Dictionary<string, string>();
                if (extListAD != null)
                {
                    foreach (var keyValue in extListAD)
                    {
                        propertiesListAD[keyValue.Id] = keyValue.Val;
                    }
                }
                base.Response.AppendToLog("[CyverexInfo]Step5: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                // The status request asks for five fixed keys plus every module id. Only module
                // ids go into enabledExt, while the fixed keys feed the boolean flags below.
                List<string> extensionsStatus = new List<string>(new string[] { "Office365Ext_LyncOnline", "SelfService_EnablePhoneValidation", "GuardianExt", "PM.Ext.AD", "Office365Ext" });
                foreach (var module in modulesList)
                {
                    extensionsStatus.Add(module.Id);
                }

                // A key missing from the returned dictionary counts the same as a false status,
                // because each lookup checks ContainsKey first.
                var extensionsStatusList = cm.GetExtStatuses(extensionsStatus);
                List<string> enabledExt = new List<string>();
                foreach (var module in modulesList)
                {
                    if(extensionsStatusList.ContainsKey(module.Id) && extensionsStatusList[module.Id])
                        enabledExt.Add(module.Id);
                }
                // PM.Ext.Utils always counts as enabled, so query and action rules from that
                // extension pass the enabledExt filters whatever its reported status.
                if (!enabledExt.Contains("PM.Ext.Utils"))
                    enabledExt.Add("PM.Ext.Utils");

                var isLyncOnlineEnabled = (extensionsStatusList.ContainsKey("Office365Ext_LyncOnline") && extensionsStatusList["Office365Ext_LyncOnline"]);
                var isGuardianEnabled = (extensionsStatusList.ContainsKey("GuardianExt") && extensionsStatusList["GuardianExt"]);
                var isAzureADExtEnabled = (extensionsStatusList.ContainsKey("PM.Ext.AD") && extensionsStatusList["PM.Ext.AD"]);
                var isOffice365ExtEnabled = (extensionsStatusList.ContainsKey("Office365Ext") && extensionsStatusList["Office365Ext"]);
                var isPhoneValidationEnabled = (extensionsStatusList.ContainsKey("SelfService_EnablePhoneValidation") && extensionsStatusList["SelfService_EnablePhoneValidation"]);
                // Phone validation is not a module, but when its status is true it is added to the
                // enabled list. This way the client receives it together with the extensions in
                // ViewBag.EnabledExtensions.
                if (isPhoneValidationEnabled)
                    enabledExt.Add("SelfService_EnablePhoneValidation");
               
                // formsList maps a random GUID string to a raw JSON fragment (form, schema or
                // dialog options). The serialized JSON holds only the key, and the key is replaced
                // by the fragment after serialization.
                var formsList = new Dictionary<string, string>();
                List<Guid> adBasedExecSearchRules = new List<Guid>();
                base.Response.AppendToLog("[CyverexInfo]Step6: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                // When the filtered rule list is empty, nothing below runs and none of the ViewBag
                // entries are set by this method.
                if (rulesList.Count > 0)
                {
                    // Help Desk Tickets
                    var resetPassworRule = rulesList.Find(rule => rule.RuleId == Misc.SharedGuids.ResetPasswordRuleId);
                    // Find returns null when the rule is absent, and that null is passed on to
                    // IsTicketEnabled as is.
                    if(IsTicketEnabled(resetPassworRule, showTicketGeneral))
                        ticketsEnabled.Add(Misc.SharedGuids.ResetPasswordRuleId);

                    var addToGroupRule = rulesList.Find(rule => rule.RuleId == Misc.SharedGuids.AddToGroupRuleId);
                    if (IsTicketEnabled(addToGroupRule, showTicketGeneral))
                        ticketsEnabled.Add(Misc.SharedGuids.AddToGroupRuleId);

                    // Query rules are kept only when their source extension is in enabledExt. This
                    // list drives both the scope lookup and the QueryRuleDef loop.
                    var queryRules = rulesList.Where(r => r.Type == RuleTypeHandleEnum.PSQuery && enabledExt.Contains(r.SourceExtId)).ToList();

                    // Scope lookup is limited to AD query rules that have a web form and are not
                    // picker rules (IdFieldOnly flag). Other query rules get no scope from the
                    // service.
                    adBasedExecSearchRules = queryRules.Where(x => x.SourceExtId == "PM.Ext.AD" && ((PSQueryPolicyRule)x).WebFormDefinition != null && !((PSQueryPolicyRule)x).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.IdFieldOnly)).Select(o => o.RuleId).ToList();
                    base.Response.AppendToLog("[CyverexInfo]Step7: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                    List<RuleScopeValue> rulesScopeList = null;
                    // The service is not called for an empty id list; rulesScopeList then stays
                    // null, and the query loop checks for that.
                    if (adBasedExecSearchRules.Count > 0)
                        rulesScopeList = cm.GetRulesScopes(adBasedExecSearchRules);

                    base.Response.AppendToLog("[CyverexInfo]WebQuery-actions-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                    // Self-service actions are allowed for the Native and MFA sign-in methods. For
                    // any other method, a self-service action rule passes only if the user has an
                    // on-premises identity and the rule is one of the actions allowed for hybrid
                    // sign-in. Non-self-service web actions pass for every method. A null
                    // Principal counts as having no on-premises identity.
                    bool ssSupportedByAuthMethod = (authMethod == AuthMethod.Native || authMethod == AuthMethod.MFA);
                    var hasOnPremIdentity = imp.Principal?.HasOnPremIdentity() == true;
                    var webActionRule = rulesList.Where(r => WebRulesHelper.IsWebRule(r) && r.Type != RuleTypeHandleEnum.PSQuery && (enabledExt.Contains(r.SourceExtId) || r.SourceExtId == "PM.Ext.Utils") &&
                    ((ssSupportedByAuthMethod || !WebRulesHelper.IsSSRule(r)) || (hasOnPremIdentity && WebRulesHelper.IsSSAllowedActionForHybridSignIn(r)))).ToList();
                    foreach (var rule in webActionRule)
                    {
                        // A direct cast, so a rule object of another class throws
                        // InvalidCastException, and the outer catch turns that into a failed
                        // result.
                        PSQueryPolicyRule commandAction = (PSQueryPolicyRule)rule;

                        ActionCommandDef actiondef = new ActionCommandDef();
                        // Ids are sent as lower-case GUID strings. The query definitions use the
                        // same format for commandId and commands, so the client can match them as
                        // text.
                        actiondef.id = rule.RuleId.ToString().ToLower();
                        actiondef.name = rule.Name ?? String.Empty;
                        actiondef.description = (rule.Description ?? String.Empty);
                        actiondef.expressiondef = (!string.IsNullOrWhiteSpace(commandAction.CommandEnabledExpression) ? commandAction.CommandEnabledExpression : null);
                        actiondef.visexpressiondef = (!string.IsNullOrWhiteSpace(commandAction.CommandVisibleExpression) ? commandAction.CommandVisibleExpression : null);
                        actiondef.templdef = null;
                        actiondef.schemadef = null;
                        actiondef.formopt = null;
                        actiondef.formdef = null;
                        actiondef.hiddenprop = null;
                        actiondef.readonlyprop = null;
                        actiondef.requiredprop = null;
                        actiondef.minLength = new List<string>();
                        actiondef.maxLength = new List<string>();
                        actiondef.althelp = null;
                        actiondef.parentId = rule.SourceTemplateRuleId.ToString().ToLower();

                        if (commandAction.WebFormDefinition != null)
                        {
                            if(!string.IsNullOrWhiteSpace(commandAction.WebFormDefinition.AltHelpLink))
                                actiondef.althelp = commandAction.WebFormDefinition.AltHelpLink.Replace("\"", "").Replace("'", "").Replace("<", "").Replace(">", "");

                            if (!string.IsNullOrWhiteSpace(commandAction.WebFormDefinition.CommandDialogTemplate))
                                actiondef.templdef = commandAction.WebFormDefinition.CommandDialogTemplate;
                            if (!string.IsNullOrWhiteSpace(commandAction.WebFormDefinition.Form))
                            {
                                // Action commands always get a fresh key, even when the same text
                                // is already in formsList. Query rules below reuse existing keys
                                // instead.
                                var key = System.Guid.NewGuid().ToString();
                                var value = commandAction.WebFormDefinition.Form;
                                formsList.Add(key, value);
                                actiondef.formdef = key;
                            }
                            if (!string.IsNullOrWhiteSpace(commandAction.WebFormDefinition.Schema))
                            {
                                var key = System.Guid.NewGuid().ToString();
                                formsList.Add(key, commandAction.WebFormDefinition.Schema);
                                actiondef.schemadef = key;
                            }
                            if (!string.IsNullOrWhiteSpace(commandAction.WebFormDefinition.DilaogOptions))
                            {
                                var key = System.Guid.NewGuid().ToString();
                                formsList.Add(key, commandAction.WebFormDefinition.DilaogOptions);
                                actiondef.formopt = key;
                            }
                        }
                        actionCommandsList.Add(actiondef);
                    }
                    base.Response.AppendToLog("[CyverexInfo]WebQuery-actions-End: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                    base.Response.AppendToLog("[CyverexInfo]WebQuery-Rules-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                    var webSettings = AppSettings.GetWebSettings();

                    foreach (var rule in queryRules)
                    {
                        PSQueryPolicyRule commandAction = (PSQueryPolicyRule)rule;

                        string scopedn = null;
                        // The scope text is trimmed. A rule with no scope entry, or a call where
                        // no scopes were fetched, keeps scopedn null until the self-service
                        // fallback further down.
                        if(rulesScopeList != null)
                        {
                            var searchScope = rulesScopeList.Find(o => o.RuleId == rule.RuleId);
                            if (searchScope != null)
                                scopedn = searchScope.Scope.Trim();
                        }
                        
                        // Only the rule whose id equals this fixed GUID is affected. It is skipped
                        // unless the Office365Ext_LyncOnline status came back true.
                        bool eDiscoveryEnabled = (Guid.Parse("2b89fe4a-6ca9-4661-9f88-aac61c80172d") == rule.RuleId);

                        if (eDiscoveryEnabled && !isLyncOnlineEnabled)
                            continue;

                        // A query counts as an AD recycle-bin query by its own id or by its
                        // template id. It is dropped unless both the PM.Ext.AD and GuardianExt
                        // statuses are true.
                        if (((AdRecycleBinWebQueries.Contains(rule.RuleId) || (rule.SourceTemplateRuleId != System.Guid.Empty && AdRecycleBinWebQueries.Contains(rule.SourceTemplateRuleId))) && (!isAzureADExtEnabled || !isGuardianEnabled)))
                            continue;

                        /*Remove O365 recyclebin query from UI when license option is not available*/
                        if (((Office365RecycleBinWebQueries.Contains(rule.RuleId) || (rule.SourceTemplateRuleId != System.Guid.Empty && Office365RecycleBinWebQueries.Contains(rule.SourceTemplateRuleId))) && (!isOffice365ExtEnabled || !isGuardianEnabled)))
                            continue;

                        /*Remove Enterprise search option from UI when Enterprise search is disabled in configuration */
                        if (webSettings?.EnableEnterpriseSearch == false)
                        {
                            if (Misc.SharedGuids.EnterpriseSearchRules.Contains(rule.RuleId) || (rule.SourceTemplateRuleId != System.Guid.Empty && Misc.SharedGuids.EnterpriseSearchRules.Contains(rule.SourceTemplateRuleId)))
                            {
                                continue;
                            }
                        }

                        // Either the rule itself or the template it was created from can mark it
                        // as a service-adoption or license-optimization query.
                        bool isServiceAdoptionQuery = (rule.RuleId == Misc.SharedGuids.ServiceAdoptionRuleId || rule.SourceTemplateRuleId == Misc.SharedGuids.ServiceAdoptionRuleId);
                        bool isLicenseOptimizationQuery = (rule.RuleId == Misc.SharedGuids.LicenseOptimizationRuleId || rule.SourceTemplateRuleId == Misc.SharedGuids.LicenseOptimizationRuleId);
                        // A picker rule has a web form flagged IdFieldOnly. With no web form the
                        // rule is never a picker.
                        bool isPickerRule = (rule as PSQueryPolicyRule).WebFormDefinition != null && (rule as PSQueryPolicyRule).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.IdFieldOnly);

                        var labelResult = "Default";
                        if (rule.Labels != null && rule.Labels.Count > 0 && !string.IsNullOrWhiteSpace(rule.Labels[0]))
                            labelResult = rule.Labels[0];

                        var customlabels = new Dictionary<string, string>();
                        var customattributes = new Dictionary<string, string>();

                        //Applicable only when is LicenseOptimizationRuleId or ServiceAdoptionRuleId only.
                        if (isServiceAdoptionQuery || isLicenseOptimizationQuery)
                        {
                            var apmr = (PSQueryPolicyRule)rule;
                            if (apmr.QueryVarVals != null && apmr.QueryVarVals.Count > 0)
                            {
                                foreach (var defLabels in apmr.QueryVarVals)
                                {
                                    // IndexOf with OrdinalIgnoreCase acts as a case-insensitive
                                    // contains, so any id holding "DefLabel" matches. The first
                                    // run of digits in the id picks the field: "DefLabel3" with
                                    // value "Cost Center" stores customlabels["CustomExt3"] =
                                    // "Cost Center". An id with no digits maps to plain
                                    // "CustomExt".
                                    if (defLabels.Id.IndexOf("DefLabel", StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        string i = Regex.Match(defLabels.Id, @"\d+").Value;
                                        string field = $"CustomExt{i}";

                                        if (!string.IsNullOrWhiteSpace(defLabels.Val))
                                        {
                                            customlabels[field] = EncodeEntities(defLabels.Val).Trim();
                                        }
                                    }

                                    if (defLabels.Id.IndexOf("DefAttr", StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        string i = Regex.Match(defLabels.Id, @"\d+").Value;
                                        string field = $"CustomExt{ i }";
                                        
                                        // Attribute values holding "$" are skipped. Otherwise
                                        // "DefAttr3" with value "extensionAttribute7" stores
                                        // customattributes["CustomExt3"] = "extensionAttribute7"
                                        // after entity encoding and trimming.
                                        if (!string.IsNullOrWhiteSpace(defLabels.Val) && defLabels.Val.IndexOf("$", StringComparison.Ordinal) == -1)
                                        {
                                            customattributes[field] = EncodeEntities(defLabels.Val).Trim();
                                        }
                                    }
                                }
                            }
                        }

                        string columnsdef = ((PSQueryPolicyRule)rule).PreviewColumns;

                        // Admin-unit ids are collected only for query rules that made it past the
                        // skip checks above, so affectedAUIds matches what is sent to the UI.
                        if (rule.AdminUnitId != null && rule.AdminUnitId != System.Guid.Empty)
                        {
                            affectedAUIds.Add(rule.AdminUnitId.Value);
                        }

                        // When no scope was found, self-service rules in NotGCSelfServiceRules get
                        // the fixed scope "DC=selfservice". The scope ordering later in the method
                        // then places them among rules that have a scope.
                        if(string.IsNullOrWhiteSpace(scopedn) && Misc.SharedGuids.NotGCSelfServiceRules.Contains(rule.RuleId))
                        {
                            scopedn = "DC=selfservice";
                        }

                        QueryRuleDef searchruledef = new QueryRuleDef
                        {
                            id = rule.SourceExtId,
                            commandId = rule.RuleId.ToString().ToLower(),
                            name = rule.Name,
                            description = rule.Description,
                            commands = new List<string>(),
                            auId = (((PSQueryPolicyRule)rule).AdminUnitId != null && ((PSQueryPolicyRule)rule).AdminUnitId != System.Guid.Empty ? ((PSQueryPolicyRule)rule).AdminUnitId.ToString() : null),
                            idfield = ((PSQueryPolicyRule)rule).IdField,
                            columnsdef = new List<ActionColumnDef>(),
                            filterconfiginfo = new List<FilterAdditionalInfo>(),
                            pickerRule = isPickerRule,
                            previewcolumns = columnsdef,
                            label = labelResult,
                            formopt = null,
                            schemadef = null,
                            formdef = null,
                            althelp = null,
                            icondef = string.Empty,
                            scopedn = scopedn,
                            parentId = rule.SourceTemplateRuleId.ToString().ToLower(),
                            a = IsAutoLoadEnabled(rule),
                            isPubl = publishedWQ.Contains(rule.RuleId)
                        };

                        string customlabelsSendToUi = string.Empty;
                        // Custom attributes drive the filter info. A label is attached only when a
                        // DefLabel with the same digit exists, so a label without a matching
                        // attribute is ignored.
                        if (customattributes.Count > 0)
                        {
                            foreach (var field in customattributes)
                            {
                                var searchfilterinfodef = new FilterAdditionalInfo
                                {
                                    field=field.Key,
                                    tag = field.Value
                                };

                                if (customlabels.ContainsKey(field.Key))
                                    searchfilterinfodef.customlabel = customlabels[field.Key];

                                searchruledef.filterconfiginfo.Add(searchfilterinfodef);
                            }

                            var customlabelsColumns = new List<string>();
                            foreach (var customlabel in searchruledef.filterconfiginfo)
                            {
                                // Continuing the example, tag "extensionAttribute7" gives index
                                // "7" and field "CustomExt3" gives "3". The column entry is
                                // "E7~Cost Center", or "E7~Custom Attribute 3" when no label was
                                // set. Entries are comma-joined in filterconfiginfo order.
                                string index = Regex.Match(customlabel.tag, @"\d+").Value;
                                string customattributeproperty = Regex.Match(customlabel.field, @"\d+").Value;
                                customlabelsColumns.Add(string.Format(@"E{0}~{1}", index, (string.IsNullOrWhiteSpace(customlabel.customlabel) ? "Custom Attribute " + customattributeproperty : customlabel.customlabel)));                                
                            }

                            customlabelsSendToUi = string.Join(",", customlabelsColumns);
                        }

                        // The custom columns go directly before the first "EOLL~E" in the preview
                        // columns, followed by a comma. For example, "Name~Name,EOLL~E..." becomes
                        // "Name~Name,E7~Cost Center,EOLL~E...". When that marker is absent, the
                        // preview columns stay unchanged.
                        if(!string.IsNullOrWhiteSpace(customlabelsSendToUi) && searchruledef.previewcolumns != null)
                        {
                            var index = searchruledef.previewcolumns.IndexOf("EOLL~E");
                            if (index != -1)
                                searchruledef.previewcolumns = searchruledef.previewcolumns.Insert(index, customlabelsSendToUi + ",");
                        }

                        searchruledef.icondef = GetIcon(rule.RuleId, rule.SourceTemplateRuleId);

                        if (commandAction.WebFormDefinition != null)
                        {
                            
                            if (!string.IsNullOrWhiteSpace(commandAction.WebFormDefinition.AltHelpLink))
                                searchruledef.althelp = commandAction.WebFormDefinition.AltHelpLink.Replace("\"", "").Replace("'", "").Replace("<", "").Replace(">", "");

                            if (!string.IsNullOrWhiteSpace(commandAction.WebFormDefinition.DilaogOptions))
                            {
                                var key = System.Guid.NewGuid().ToString();
                                // Reuses the key already mapped to identical text, so each
                                // distinct fragment is stored once. Otherwise a new key is added.
                                if(formsList.Values.Contains(commandAction.WebFormDefinition.DilaogOptions))
                                {
                                    key = formsList.FirstOrDefault(x => x.Value == commandAction.WebFormDefinition.DilaogOptions).Key;
                                }
                                else
                                    formsList.Add(key, commandAction.WebFormDefinition.DilaogOptions);
                                searchruledef.formopt = key;
                            }
                            
                            if (!string.IsNullOrWhiteSpace(commandAction.WebFormDefinition.Schema))
                            {
                                // Variables are gathered in a fixed order (action, query, then
                                // output values), and their replacements are applied to the schema
                                // in that order.
                                var extSetList = new List<ExtSetVal>();

                                if (commandAction.ActionVarVals != null)
                                {
                                    extSetList.AddRange(commandAction.ActionVarVals);
                                }

                                if (commandAction.QueryVarVals != null)
                                {
                                    extSetList.AddRange(commandAction.QueryVarVals);
                                }

                                if (commandAction.OutputVarVals != null)
                                {
                                    extSetList.AddRange(commandAction.OutputVarVals);
                                }

                                string initSchema = commandAction.WebFormDefinition.Schema;
                                foreach(var variable in extSetList)
                                {
                                    // Each variable appears in the schema as "$" followed by its
                                    // Id. A blank value becomes an empty JSON string "". An
                                    // integer or a value already starting with a quote is inserted
                                    // as is: $MaxRows with value 50 becomes 50. Any other value is
                                    // wrapped in double quotes: $Root with value Users becomes
                                    // "Users".
                                    string thisCustomAttribute = string.Format("${0}", variable.Id);
                                    string thisVarVal = variable.Val;

                                    if (string.IsNullOrWhiteSpace(thisVarVal))
                                    {
                                        thisVarVal = "\"\"";
                                        initSchema = initSchema.Replace(thisCustomAttribute, thisVarVal);
                                    }
                                    else if(
                                        int.TryParse(thisVarVal, out int outInt) ||
                                        thisVarVal.StartsWith("\"") || thisVarVal.StartsWith("'")
                                    )
                                    {
                                        initSchema = initSchema.Replace(thisCustomAttribute, thisVarVal);
                                    }
                                    else
                                    {
                                        //string
                                        initSchema = initSchema.Replace(thisCustomAttribute, string.Format("\"{0}\"", thisVarVal));
                                    }
                                }

                                var key = System.Guid.NewGuid().ToString();
                                // Deduplication uses the schema after substitution, so two rules
                                // share a key only when their resolved schemas match exactly.
                                if (formsList.Values.Contains(initSchema))
                                {
                                    key = formsList.FirstOrDefault(x => x.Value == initSchema).Key;
                                }
                                else
                                    formsList.Add(key, initSchema);

                                searchruledef.schemadef = key;
                            }

                            if (!string.IsNullOrWhiteSpace(commandAction.WebFormDefinition.Form))
                            {
                                var key = System.Guid.NewGuid().ToString();
                                if (formsList.Values.Contains(commandAction.WebFormDefinition.Form))
                                {
                                    key = formsList.FirstOrDefault(x => x.Value == commandAction.WebFormDefinition.Form).Key;
                                }
                                else
                                    formsList.Add(key, commandAction.WebFormDefinition.Form);

                                searchruledef.formdef = key;
                            }
                        }

                        if(((PSQueryPolicyRule)rule).ReusableActions != null && ((PSQueryPolicyRule)rule).ReusableActions.Count > 0)
                        {
                            // Reusable actions become lower-case strings in the order stored on
                            // the rule, with no filtering of delimiter entries.
                            foreach(System.Guid command in ((PSQueryPolicyRule)rule).ReusableActions)
                            {
                                searchruledef.commands.Add(command.ToString().ToLower());
                            }
                        }

                        // Must run after the custom columns were inserted, because it receives the
                        // modified previewcolumns string.
                        searchruledef.columnsdef = GetSearchRulesColumnsDefinition(((PSQueryPolicyRule)rule).RuleId, searchruledef.previewcolumns, ((PSQueryPolicyRule)rule).SourceTemplateRuleId, ((PSQueryPolicyRule)rule).QueryVarVals, propertiesListAD);

                        searchRulesList.Add(searchruledef);
                    }
                    base.Response.AppendToLog("[CyverexInfo]WebQuery-Rules-End: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                    base.Response.AppendToLog("[CyverexInfo]WebQuery-Json-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                    // With the default string comparer, null sorts below any text. Descending
                    // order therefore lists rules with a scope first and unscoped rules last, and
                    // the stable sort keeps the original order within equal scopes.
                    searchRulesList = searchRulesList.OrderByDescending(x => x.scopedn).ToList();
                    string json = JsonConvert.SerializeObject(searchRulesList, Formatting.None);
                    // Single quotes are escaped before the fragments are put back, so the raw
                    // form, schema and option texts reach the output without this escaping.
                    string str = json.Replace("'", "\\'");
                    base.Response.AppendToLog("[CyverexInfo]WebQuery-Json-End: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                    base.Response.AppendToLog("[CyverexInfo]Aggregate-Begin: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                    // Each placeholder is serialized as "key" with its double quotes. Replacing
                    // the quoted key with the raw text makes the fragment an object or array in
                    // the JSON instead of a string.
                    str = formsList.Aggregate(str, (current, dic) => current.Replace("\"" + dic.Key + "\"", dic.Value));
                    base.Response.AppendToLog("[CyverexInfo]Aggregate-End: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));
                    if (string.IsNullOrWhiteSpace(str))
                    {
                        str = "[]";
                    }
                    ViewBag.SearchRulesList = str;

                    // Action commands use a different encoding: single quotes are escaped first,
                    // then every double quote becomes a single quote. Placeholders therefore
                    // appear as 'key', and the raw fragments put in their place keep their own
                    // double quotes.
                    string actionCommandSettings = JsonConvert.SerializeObject(actionCommandsList, Formatting.None);
                    string replacedString = actionCommandSettings.Replace("'", "\\'").Replace("\"", "'");
                    replacedString = formsList.Aggregate(replacedString, (current, dic) => current.Replace("'" + dic.Key + "'", dic.Value));

                    ViewBag.ActionCommandsList = replacedString;

                    var LOModels = new List<LicenseOptModelRuleDef>();
                    // A failure while listing the optimization models is only logged. The list
                    // stays empty and serializes to "[]", and the rest of the method still counts
                    // as successful.
                    try
                    {
                        var LOModelsExtSettings = cm.ListOptimizationModels();

                        if (LOModelsExtSettings != null && LOModelsExtSettings.Count > 0)
                        {
                            foreach (var aux in LOModelsExtSettings)
                            {
                                LOModels.Add(new LicenseOptModelRuleDef()
                                {
                                    id = aux.Id,
                                    name = aux.Val
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        base.Response.AppendToLog("[CyverexError] " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ") + " " + ex.Message);
                    }

                    string listOfOScommand = JsonConvert.SerializeObject(LOModels, Formatting.None);
                    // Uses the same quote conversion as the action commands, producing
                    // single-quoted JSON for the view.
                    string listOfOSfilterd = listOfOScommand.Replace("'", "\\'").Replace("\"", "'");

                    ViewBag.LOModelsList = listOfOSfilterd;
                    base.Response.AppendToLog("[CyverexInfo]Models-Json-End: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ"));

                    // enabledExt holds the enabled module ids, PM.Ext.Utils and possibly the
                    // phone-validation key, all sent with the same single-quote conversion.
                    json = JsonConvert.SerializeObject(enabledExt, Formatting.None);
                    ViewBag.EnabledExtensions = json.Replace("'", "\\'").Replace("\"", "'");
                }
            }
            catch (SecurityAccessDeniedException ex)
            {
                base.Response.AppendToLog("[CyverexError] " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ") + " " + ex.Message);
                // Access denial is logged but reported as success with an empty message. Any
                // ViewBag entries not yet set stay unset.
                result = new KeyValuePair<bool,string>(true,string.Empty);
            }
            catch (Exception ex)
            {
                base.Response.AppendToLog("[CyverexError] " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffffZ") + " " + ex.Message);
                // Any other exception is reported as failure carrying the exception message, so
                // the caller can show or log it.
                result = new KeyValuePair<bool, string>(false, ex.Message);
            }
           
            return result;
        }
    }
}
