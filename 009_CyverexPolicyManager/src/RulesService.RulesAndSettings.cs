/*
 * Serves the rule and settings calls of the service. Most calls first check the caller's role
 * through the per-call ExecutionOperationContext, then hand the work to _ruleManager or its
 * DbManager. They write a trace entry on the way in and out, and some write an event-log record
 * after a successful change. Rule updates rewrite embedded credential XML, including credentials
 * inside forest-mapping lists, before the rule is stored. Settings saves keep the stored password
 * when the client sends back the "********" mask, and clamp the session and run-time limits.
 * GetParameterContent sends a few special parameter names to local handlers and passes every other
 * name to the rule manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.CrossServiceSearch;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Security;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager
{
    partial class RulesService : IWebThemeManager, IRulesManager, ISettingsManager, IDisposable, IRunHistoryManager, IModulesManager, IExtensionsManager, ILicensesInfo, IGroupsManager, IRolesManager, IServiceInfo, IReplication, IActivationManager, IEventSystem, ISessionCallbackControl, IDbManager, IIdentityProvider, IOktaIntegrationProvider, IM365ConfigurationProvider
    {
        /// <summary>
        /// Saves an edited rule. It rewrites credential XML in its command blocks and variable
        /// values, syncs the first label with the rule's admin unit, stores the rule, logs event
        /// 6209 on success and clears the roles cache.
        /// </summary>
        public bool UpdateRule(PolicyRule rule)
        {
            // The access check comes before any logging or changes, so a denied caller leaves the
            // rule and the log untouched.
            if (!CanExecuteRule(rule.RuleId))
                throw new FaultException(Resource.Error_AccessDenied);

            var context = ExecutionOperationContext.GetExecutionOperationContext();
            // Modify info is set from the caller's context before saving, so the stored rule
            // records who changed it.
            SetModifyInfo(rule, context);
            PolicyManagerWindowsService.GetLog().Trace("UpdateRule>>, RuleId:{0}", rule.RuleId.ToString());

            // The rule must be a PSQueryPolicyRule at runtime, or this explicit cast throws before
            // anything is saved.
            var inRule = (PSQueryPolicyRule)rule;

            // Each command block that is present is passed through
            // ConvertXmlPasswordFromPrevVersion and written back onto the rule; null blocks are
            // skipped.
            if (inRule.PreCommands != null)
                inRule.PreCommands = DbManager.ConvertXmlPasswordFromPrevVersion(inRule.PreCommands, true);
            if (inRule.PostCommands != null)
                inRule.PostCommands = DbManager.ConvertXmlPasswordFromPrevVersion(inRule.PostCommands, true);
            if (inRule.ActionCommands != null)
                inRule.ActionCommands = DbManager.ConvertXmlPasswordFromPrevVersion(inRule.ActionCommands, true);
            if (inRule.QueryCommands != null)
                inRule.QueryCommands = DbManager.ConvertXmlPasswordFromPrevVersion(inRule.QueryCommands, true);
            // Web form command blocks are handled the same way, but only when the rule has a web
            // form definition.
            if (inRule.WebFormDefinition != null)
            {
                if (inRule.WebFormDefinition.GetObjectPropertiesCommands != null)
                    inRule.WebFormDefinition.GetObjectPropertiesCommands =
                        DbManager.ConvertXmlPasswordFromPrevVersion(inRule.WebFormDefinition.GetObjectPropertiesCommands, true);

                if (inRule.WebFormDefinition.ValidateCommands != null)
                    inRule.WebFormDefinition.ValidateCommands =
                        DbManager.ConvertXmlPasswordFromPrevVersion(inRule.WebFormDefinition.ValidateCommands, true);
            }

            // A variable value is treated as credentials only if all four tests pass. It must
            // start with the utf-16 XML declaration followed by a Credentials element, end with
            // "/>", and contain the fixed marker value. Any other value is left unchanged.
            if (inRule.ActionVarVals != null)
            {
                foreach (var item in inRule.ActionVarVals)
                {
                    if (!string.IsNullOrWhiteSpace(item.Val) &&
                        item.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                        item.Val.EndsWith("/>") && item.Val.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}"))
                        item.Val = DbManager.ConvertXmlPasswordFromPrevVersion(item.Val, true);
                }
            }

            if (inRule.QueryVarVals != null)
            {
                foreach (var item in inRule.QueryVarVals)
                {
                    if (!string.IsNullOrWhiteSpace(item.Val) &&
                        item.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                        item.Val.EndsWith("/>") && item.Val.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}"))
                        item.Val = DbManager.ConvertXmlPasswordFromPrevVersion(item.Val, true);
                }
            }

            if (inRule.OutputVarVals != null)
            {
                foreach (var item in inRule.OutputVarVals)
                {
                    if (!string.IsNullOrWhiteSpace(item.Val) &&
                        item.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                        item.Val.EndsWith("/>") && item.Val.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}"))
                        item.Val = DbManager.ConvertXmlPasswordFromPrevVersion(item.Val, true);
                }
            }
            
            // Credentials nested inside forest-mapping lists are not reached by the loops above,
            // so they are converted separately for all three variable lists.
            ConvertForestMapping(inRule.ActionVarVals);
            ConvertForestMapping(inRule.QueryVarVals);
            ConvertForestMapping(inRule.OutputVarVals);


            // Both a null and an empty AdminUnitId skip label syncing.
            if (rule.AdminUnitId != null && rule.AdminUnitId != Guid.Empty)
            {
                // If no admin unit has this id, adminUnit is null and the labels are left as they
                // are.
                var adminUnit = _ruleManager.DbManager.GetAdminUnitsObj().Find(i => i.AdminUnitId == rule.AdminUnitId.Value);
                var labelName = "";
                if (rule.Labels != null && rule.Labels.Count > 0)
                    labelName = rule.Labels[0];

                // Only the first label is compared, and the comparison is case-sensitive. For
                // example, labels ["Sales","X"] with admin unit "HR" become ["HR"], so "X" is
                // dropped. Labels ["HR","X"] stay as they are.
                if (adminUnit != null && string.Compare(adminUnit.Name, labelName) != 0)
                    rule.Labels = new List<string> { adminUnit.Name };
            }

            
            // The rule is stored only after every conversion and label change above has been
            // applied.
            var result = _ruleManager.UpdateRule(rule);
            PolicyManagerWindowsService.GetLog().Trace("UpdateRule<<, RuleId:{0}", rule.RuleId.ToString());
            // The event-log entry is written only when the store reports success.
            if (result)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Business Rule was modified.");
                sb.AppendLine(string.Format("{0}: {1}", "Business rule", rule.Name));
                sb.AppendLine(string.Format("{0}: {1}", "Initiator", context.InitiatorName));
                sb.AppendLine(string.Format("{0}: {1}", "Operations", "Modify"));
                PolicyManagerWindowsService.WriteEventLog(sb.ToString(), 6209);
            }

            // The roles cache is cleared whether or not the update succeeded.
            _ruleManager.RolesManager.ClearCache();
            return result;
        }

        /// <summary>
        /// Finds variable values that hold a ForestMappingList and converts marked credentials in
        /// each list item. A value is re-serialized only if at least one item changed.
        /// </summary>
        private void ConvertForestMapping(List<ExtSetVal> variables)
        {
            if (variables == null)
                return;

            foreach (var item in variables)
            {
                // Values are selected only by whether they contain "<ForestMappingList " and end
                // with ">". Full parsing happens in FromXml.
                if (!string.IsNullOrWhiteSpace(item.Val) &&
                    item.Val.IndexOf("<ForestMappingList ") >= 0 &&
                    item.Val.EndsWith(">"))
                {
                    // A parse or conversion error is logged and that value is left unchanged. The
                    // loop then continues with the next variable.
                    try
                    {
                        var changed = false;
                        var cs = ForestMappingItemList.FromXml(item.Val);
                        if (cs.Items != null)
                        {
                            foreach (var cItem in cs.Items)
                            {
                                // This uses the same four-part credentials test as UpdateRule,
                                // applied to each mapping item's Credentials.
                                if (!string.IsNullOrWhiteSpace(cItem.Credentials) &&
                                    cItem.Credentials.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                                    cItem.Credentials.EndsWith("/>") && cItem.Credentials.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}"))
                                {
                                    cItem.Credentials = DbManager.ConvertXmlPasswordFromPrevVersion(cItem.Credentials, true);
                                    changed = true;
                                }
                            }
                        }

                        // Unchanged lists are not rewritten, so their XML text stays exactly as it
                        // was received.
                        if (changed)
                            item.Val = cs.ToXml();
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Error(ex, "ConvertForestMapping failed");
                    }
                }
            }
        }

        /// <summary>
        /// Starts a rule run for the caller, passing the execution context and the caller's
        /// operation context on the PolicyTask. It returns true once ExecutePolicyRule returns.
        /// </summary>
        public bool RunRuleNow(Guid ruleId, RuleExecutionContext context)
        {
            var opContext = ExecutionOperationContext.GetExecutionOperationContext();
            PolicyManagerWindowsService.GetLog().Trace("RunRuleNow>>, RuleId:{0}", ruleId.ToString());
            var initiator = opContext.InitiatorName;
            // Looks up the rule through GetRule. Its behaviour for an unknown id comes from that
            // method.
            var rule = GetRule(ruleId);
            PolicyManagerWindowsService.GetLog().Trace("RunRuleNow>>, RuleId:{0}, Initiator:{1}", ruleId.ToString(), initiator);
            _ruleManager.ExecutePolicyRule(new PolicyTask(rule, false, initiator) { ExecutionContext = context, ExecutionOpContext = opContext });
            PolicyManagerWindowsService.GetLog().Trace("RunRuleNow<<, RuleId:{0}", ruleId.ToString());
            return true;
        }

        /// <summary>
        /// Runs a rule for a report or web form with extra parameters. It first adds the async id
        /// as a parameter if the list has none.
        /// </summary>
        private bool RunRuleNowReport(Guid ruleId, RuleExecutionContext context, List<ExtSetVal> parameters, string asyncId)
        {
            var opContext = ExecutionOperationContext.GetExecutionOperationContext();
            PolicyManagerWindowsService.GetLog().Trace("RunRuleNowReport>>, RuleId:{0}", ruleId.ToString());

            // With a null parameter list no async id is added, and the task gets null Parameters.
            if (parameters != null)
            {
                // An async id already in the list is kept, so a caller-supplied value wins.
                if (parameters.Find(z => z.Id == "CyverexFormAysncId") == null)
                {
                    parameters.Add(new ExtSetVal() { Id = "CyverexFormAysncId", Val = asyncId });
                }
            }

            var initiator = opContext.InitiatorName;
            // Looks the rule up in GetRulesList(true) and throws Error_RuleNotFound if no rule
            // there has the id.
            var rule = _ruleManager.GetRulesList(true).Find(r => r.RuleId == ruleId);
            if (rule == null)
                throw new FaultException(Resource.Error_RuleNotFound);

            PolicyManagerWindowsService.GetLog().Trace("RunRuleNowReport>>, RuleId:{0}, Initiator:{1}", ruleId.ToString(), initiator);

            _ruleManager.ExecutePolicyRule(new PolicyTask(rule, false, initiator) { ExecutionContext = context, ExecutionOpContext = opContext, Parameters = parameters, AsyncId = null });

            PolicyManagerWindowsService.GetLog().Trace("RunRuleNowReport<<, RuleId:{0}", ruleId.ToString());
            return true;
        }

        /// <summary>
        /// Imports rules from XML. Administrators and rules managers may always import. Otherwise
        /// the caller needs ExtensionApiAccess and at least one allowed extension.
        /// </summary>
        public ExtReturnData ImportRules(string xmlData, bool confirm)
        {
            var context = ExecutionOperationContext.GetExecutionOperationContext();
            if (!context.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator) &&
                !context.AccessList.RoleType.HasFlag(RoleTypeEnum.RulesManagers))
            {
                // For example, a caller with only ExtensionApiAccess and an empty
                // AllowedExtensions list is denied. The same caller with one allowed extension
                // passes on to the import.
                if (context.AccessList.RoleType.HasFlag(RoleTypeEnum.ExtensionApiAccess))
                {
                    if (context.AccessList.AllowedExtensions.Count == 0)
                        throw new FaultException(Resource.Error_AccessDenied);
                }
                else
                {
                    throw new FaultException(Resource.Error_AccessDenied);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("ImportRules>>");

            var initiator = context.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("ImportRules>>Initiator:{0}", initiator);

            // The import runs under a PolicyTask with no rule, so the caller's initiator name is
            // carried into the import.
            var res = _ruleManager.ImportRules(xmlData, confirm, new PolicyTask(null, false, initiator), context);
            // The cmdlet information is reset after every import.
            _ruleManager.ResetAllComandLetsInfos();
            PolicyManagerWindowsService.GetLog().Trace("ImportRules<<");
            return res;
        }

        /// <summary>
        /// Exports the given rules. The export is refused entirely if the caller cannot execute any
        /// one of them.
        /// </summary>
        public string ExportRules(string extName, List<Guid> rulesId)
        {
            // An empty list passes this check because Any finds nothing. A null list makes Any
            // throw ArgumentNullException.
            if(rulesId.Any(r => !CanExecuteRule(r)))
                throw new FaultException(Resource.Error_AccessDenied);

		    var context = ExecutionOperationContext.GetExecutionOperationContext();
            PolicyManagerWindowsService.GetLog().Trace("ExportRules>>, RuleIds:{0}", string.Join(",", rulesId.ToList()));
            var initiator = context.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("ExportRules>>Initiator:{0}", initiator);

            var res = _ruleManager.ExportRules(extName, rulesId);
            PolicyManagerWindowsService.GetLog().Trace("ExportRules<<");
            return res;
        }

        /// <summary>
        /// Runs a query rule in preview and returns the objects it would act on.
        /// </summary>
        public PreviewDataResults PreviewRuleNow(Guid ruleId, RuleExecutionContext context)
        {
            // This access check is outside the try, so a denial reaches the client as
            // Error_AccessDenied itself.
            if (!CanExecuteRule(ruleId))
                throw new FaultException(Resource.Error_AccessDenied);

            var operationContext = ExecutionOperationContext.GetExecutionOperationContext();
            try
            {
                PreviewDataResults res;

                res = new PreviewDataResults();
                PolicyManagerWindowsService.GetLog().Trace("PreviewRuleNow>>, RuleId:{0}", ruleId.ToString());
                var initiator = operationContext.InitiatorName;
                // If the rule is not a PSQueryPolicyRule, the as-cast gives null and the task is
                // built with a null rule.
                var rule = GetRule(ruleId) as PSQueryPolicyRule;
                res = _ruleManager.QueryPreviewObjects(new PolicyTask(rule, false, initiator) { ExecutionContext = context });
                PolicyManagerWindowsService.GetLog().Trace("PreviewRuleNow>>, RuleId:{0}, Initiator:{1}", ruleId.ToString(), initiator);
                PolicyManagerWindowsService.GetLog().Trace("PreviewRuleNow<<, RuleId:{0}", ruleId.ToString());
                return res;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a FaultException with only the original message, so
                // the stack trace is not sent to the client.
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Only writes a trace entry; it releases nothing.
        /// </summary>
        public void Dispose()
        {
            PolicyManagerWindowsService.GetLog().Trace("Dispose");
        }

        /// <summary>
        /// Reports whether this is the first run for the given mode. On the first Office 365 run it
        /// also adds the calling principal's Microsoft 365 identity as a global admin.
        /// </summary>
        public bool IsFirstRun(FirstRunEnum mode)
        {
            PolicyManagerWindowsService.GetLog().Trace("IsFirstRun>>");
            var res = _ruleManager.DbManager.IsFirstRun(mode);
            if (res && mode == FirstRunEnum.Office365First)
            {
                // If the context has no admin principal, the null-conditional makes identity null,
                // and that null is passed to AddGlobalAdmin.
                var identity = ExecutionOperationContext.GetExecutionOperationContext().AdminPrincipal?.GetMs365Identity();
                AddGlobalAdmin(identity);
            }
            PolicyManagerWindowsService.GetLog().Trace("IsFirstRun<<");
            return res;
        }

        /// <summary>
        /// Returns content for a named parameter. The names DbEmergencyBackup*, EnvStatistics*,
        /// GetPublishedWebQueries, ResetEnvStatistics* and GetPossibleColumnAttrbutes_* are handled
        /// here. Every other name, and any special name whose handler throws, falls through to
        /// _ruleManager.GetParameterContent.
        /// </summary>
        public string GetParameterContent(string parameterName)
        {
            CheckInitialization();

            try
            {
                // Starting a configuration database backup returns an empty string, not content.
                if (!string.IsNullOrWhiteSpace(parameterName) &&
                    parameterName.StartsWith("DbEmergencyBackup"))
                {
                    _ruleManager.DbManager.DoConfigurationDbBackup();
                    return string.Empty;
                }
                
                // "ResetEnvStatistics" does not start with "EnvStatistics", so the reset branch
                // below is not caught here.
                if (!string.IsNullOrWhiteSpace(parameterName) &&
                         parameterName.StartsWith("EnvStatistics"))
                {
                    try
                    {
                        // Reads one cache record for the archive rule. The result is a key/value
                        // pair whose key is used as the last-updated time.
                        var record = _ruleManager.DbManager.GetSACacheTable(2020202020, SharedGuids.ArchiveRule);
                        if (record.Value != null)
                        {
                            // The key's time is copied into the value before the whole pair is
                            // serialized to JSON.
                            record.Value.LastUpdatedTime = record.Key;
                            return JsonConvert.SerializeObject(record);
                        }
                    }
                    catch
                    {
                        //ignore
                    }

                    // An empty string is returned when the record has no value or the read fails.
                    return string.Empty;
                }
                else if (parameterName == "GetPublishedWebQueries")
                {
                    // Builds a comma-separated list of published web query ids the caller may see.
                    // Administrators see all of them; other callers see only ids listed in their
                    // scope records' WebQueries.
                    var context = ExecutionOperationContext.GetExecutionOperationContext();
                    var roleQueryendableAdminUnits = new List<Guid>();
                    // For administrators this list stays empty, because they are filtered by role
                    // flag further down.
                    if (!context.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator) &&
                        context.AccessList != null && context.AccessList.ScopeRecordsInfo != null)
                    {
                        foreach (var sInfo in context.AccessList.ScopeRecordsInfo)
                        {
                            if (sInfo.WebQueries != null && sInfo.WebQueries.Count > 0)
                            {
                                foreach (var item in sInfo.WebQueries)
                                {
                                    if (!roleQueryendableAdminUnits.Contains(item))
                                        roleQueryendableAdminUnits.Add(item);
                                }
                            }
                        }
                    }

                    var potentialRules = new HashSet<Guid>();
                    try
                    {
                        // Only published PowerShell query rules with at least one published id
                        // contribute. For example, a rule published to {A,B} and a caller whose
                        // scope lists {B} gives "B".
                        foreach (var item in _ruleManager.DbManager.GetRulesObj().OfType<PSQueryPolicyRule>())
                        {
                            if (item.WebFormDefinition != null && item.Type == RuleTypeHandleEnum.PowerShellQuery &&
                                item.WebFormDefinition.PublishInfo != null &&
                                item.WebFormDefinition.PublishInfo.IsPublished &&
                                item.WebFormDefinition.PublishInfo.PublishedGuids != null &&
                                item.WebFormDefinition.PublishInfo.PublishedGuids.Count > 0)
                            {
                                foreach (var guid in item.WebFormDefinition.PublishInfo.PublishedGuids)
                                {
                                    if (context.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator) ||
                                        roleQueryendableAdminUnits.Contains(guid))
                                        potentialRules.Add(guid);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    // The HashSet removes duplicate ids. When nothing matches, the result is an
                    // empty string.
                    var strResult = string.Join(",", potentialRules);
                    if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
                        PolicyManagerWindowsService.GetLog().Trace("GetPublishedWebQueries :{0}>>", strResult);

                    return strResult;
                }
                else if (!string.IsNullOrWhiteSpace(parameterName) &&
                         parameterName.StartsWith("ResetEnvStatistics"))
                {
                    try
                    {
                        // Writes a cache entry dated 60 days back, then runs the archive rule as a
                        // manual test. Any failure is ignored and an empty string is returned.
                        var dtime = DateTime.Now.AddDays(-60);

                        _ruleManager.DbManager.UpdateSACacheTable(Int32.MaxValue,
                            Guid.Parse("ffffffff-eeee-eeee-eeee-ffffffffffff"),
                            new CaheDataRecord { Data1 = dtime.ToString() }, DateTime.Now.AddDays(-60));

                        RunRuleNow(SharedGuids.ArchiveRule, new RuleExecutionContext { Flags = ExecutionFlagsEnum.ManualTest });
                    }
                    catch
                    {
                        // ignored
                    }

                    return string.Empty;
                }
                else if (!string.IsNullOrWhiteSpace(parameterName) &&
                         parameterName.StartsWith("GetPossibleColumnAttrbutes_"))
                {
                    // The name has the form GetPossibleColumnAttrbutes_<rule id>. A missing or
                    // malformed id throws, and the outer catch then sends the name on to the
                    // generic lookup.
                    var sp = parameterName.Split('_');
                    var extRuleId = new Guid(sp[1]);
                    PolicyManagerWindowsService.GetLog().Trace("GetPossibleWebColumnAttributes :{0}>>", extRuleId);
                    // The set is case-insensitive, so attribute names that differ only by case
                    // appear once.
                    var retvals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Property names for the returned object class are merged with the rule
                    // manager's own list, and the result is returned as a JSON array.
                    var retult = _ruleManager.GetPossibleWebColumnAttributes(extRuleId, out var objectClass);
                    if (!string.IsNullOrWhiteSpace(objectClass))
                    {
                        foreach (var item in GetPropertiesList(extRuleId, objectClass, string.Empty))
                            retvals.Add(item);
                    }

                    if (retult != null)
                    {
                        foreach (var item in retult)
                            retvals.Add(item);
                    }

                    PolicyManagerWindowsService.GetLog().Trace("GetParameterContent<<");
                    return JsonConvert.SerializeObject(retvals);
                }
            }
            catch (Exception)
            {
            }

            PolicyManagerWindowsService.GetLog().Trace("GetParameterContent parameterName:{0}>>", parameterName);
            var result = _ruleManager.GetParameterContent(parameterName);
            PolicyManagerWindowsService.GetLog().Trace("GetParameterContent<<");
            return result;
        }
        
        /// <summary>
        /// Saves service settings; only administrators may do this. Masked passwords keep their
        /// stored values, limits are clamped, and event 6211 is logged on success.
        /// </summary>
        public bool SaveSettings(PolicyManagerSettings settings)
        {
            if (!ExecutionOperationContext.GetExecutionOperationContext().AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
                throw new FaultException(Resource.Error_AccessDenied);

            PolicyManagerWindowsService.GetLog().Trace("SaveSettings>>");
            // The stored settings are read first so that a "********" password can be swapped back
            // to the stored value.
            var prev = _ruleManager.DbManager.GetSettings(false);
            // A new password is passed through DiffieHellman.DcDiffieHellman before it is saved.
            // The exact mask keeps the previous password.
            if (string.Compare(settings.AccountPassword, "********", StringComparison.Ordinal) == 0)
                settings.AccountPassword = prev.AccountPassword;
            else
                settings.AccountPassword = DiffieHellman.DcDiffieHellman(settings.AccountPassword);

            var totalSessionCount = SessionsManager.AllExtensionIncludedSession + SessionsManager.AdAndLimitedOffice365Session;
            // MaxLimitedSession is clamped before MaxParallelSession because the parallel limit
            // depends on it. A value outside 1..30 becomes 2.
            if (settings.MaxLimitedSession <= 0 || settings.MaxLimitedSession > 30)
                settings.MaxLimitedSession = 2;
            totalSessionCount = SessionsManager.AllExtensionIncludedSession + settings.MaxLimitedSession;

            // The parallel limit must be between 1 and AllExtensionIncludedSession +
            // MaxLimitedSession. For example, with 4 and 3 the cap is 7, so 9 becomes 2.
            if (settings.MaxParallelSession <= 0 || settings.MaxParallelSession > totalSessionCount)
                settings.MaxParallelSession = 2;

            // MaxRuleRunTime outside 1..240 is reset to 48.
            if (settings.MaxRuleRunTime <= 0 || settings.MaxRuleRunTime > 240)
                settings.MaxRuleRunTime = 48;

            // The new run-time limit is applied to SessionsManager before the settings are saved.
            if(_ruleManager != null)
                SessionsManager.MaxRuleRunTime = settings.MaxRuleRunTime;

            if (string.Compare(settings.SmtpPassword, "********", StringComparison.Ordinal) == 0)
                settings.SmtpPassword = prev.SmtpPassword;
            else
                settings.SmtpPassword = DiffieHellman.DcDiffieHellman(settings.SmtpPassword);

            var result = _ruleManager.DbManager.SaveSettings(settings, false);
            if (result)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Daltator Administration Service configuration was modified with the configuration parameters listed below.");
                sb.AppendLine(string.Format("{0}: {1}", "Settings type", settings.EmailSettingsType));
                sb.AppendLine(string.Format("{0}: {1}", "SMTP Server Name", settings.SmtpServerName));
                sb.AppendLine(string.Format("{0}: {1}", "SMTP Server Port", settings.SmtpPort));
                sb.AppendLine(string.Format("{0}: {1}", "SMTP account name", settings.SmtpAccountName));
                // The event-log text shows the mask in place of the SMTP password.
                sb.AppendLine(string.Format("{0}: {1}", "SMTP password", "********"));
                sb.AppendLine(string.Format("{0}: {1}", "SMTP Enable SSL", settings.SmtpEnableSSL));
                sb.AppendLine(string.Format("{0}: {1}", "SMTP From", settings.SmtpFrom));
                sb.AppendLine(string.Format("{0}: {1}", "SMTP Notify", settings.SmtpNotify));
                sb.AppendLine(string.Format("{0}: {1}", "SMTP Limit", settings.SmtpLimit));
                sb.AppendLine(string.Format("{0}: {1}", "EXO Sender", settings.ExoSenderMailbox));
                sb.AppendLine(string.Format("{0}: {1}", "EXO Notify", settings.ExoDefaultMailbox));                

                PolicyManagerWindowsService.WriteEventLog(sb.ToString(), 6211);
            }

            PolicyManagerWindowsService.GetLog().Trace("SaveSettings<<");
            return result;
        }
        
        /// <summary>
        /// Saves replication settings; only administrators may do this. The connect password
        /// follows the same mask rule as SaveSettings.
        /// </summary>
        public bool SaveReplicationSettings(ReplicationSettings settings)
        {
            if (!ExecutionOperationContext.GetExecutionOperationContext().AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
                throw new FaultException(Resource.Error_AccessDenied);

            PolicyManagerWindowsService.GetLog().Trace("SaveReplicationSettings>>");
            var prev = _ruleManager.DbManager.GetReplicationSettings(false);
            if (string.Compare(settings.ConnectPassword, "********", StringComparison.Ordinal) == 0)
                settings.ConnectPassword = prev.ConnectPassword;
            else
                settings.ConnectPassword = DiffieHellman.DcDiffieHellman(settings.ConnectPassword);


            var result = _ruleManager.DbManager.SaveReplicationSettings(settings, false);

            PolicyManagerWindowsService.GetLog().Trace("SaveReplicationSettings<<");
            return result;
        }

        /// <summary>
        /// Saves web UI settings; only administrators may do this. In one case it also runs a
        /// credentials-only settings check for Office365Ext.
        /// </summary>
        public bool SaveWebSettings(PolicyWebUiSettings settings)
        {
            if (!ExecutionOperationContext.GetExecutionOperationContext().AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
                throw new FaultException(Resource.Error_AccessDenied);

            PolicyManagerWindowsService.GetLog().Trace("SaveWebSettings>>");
            var result = _ruleManager.DbManager.SaveWebSettings(settings);
            PolicyManagerWindowsService.GetLog().Trace("SaveWebSettings<<");

            // The check runs only when GetExtDisabledStatus returns true for "Office365Ext" and
            // authentication is credentials-only.
            if (_ruleManager.DbManager.GetExtDisabledStatus("Office365Ext") &&
                settings.AuthMethod == AuthMethod.CredentialsOnly)
            {
                PolicyManagerWindowsService.GetLog().Trace("SaveWebSettings: Run check settings.");
                try
                {
                    ((ISettingsManager)this).CheckSettings("Office365Ext", "CredOnly");
                }
                catch (Exception x)
                {
                    // A failed check is only logged. The save result returned below does not
                    // depend on it.
                    PolicyManagerWindowsService.GetLog().Warn("CheckSettings Error: {0}", x);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the stored settings of one extension.
        /// </summary>
        List<ExtSetVal> ISettingsManager.GetExtSetting(string extID)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetExtSetting>>");
            var result = _ruleManager.DbManager.GetExtSettings(extID);
            PolicyManagerWindowsService.GetLog().Trace("GetExtSetting<<");
            return result;
        }

        /// <summary>
        /// Compacts the configuration database; only administrators may do this.
        /// </summary>
        bool ISettingsManager.Vacuum()
        {
            if (!ExecutionOperationContext.GetExecutionOperationContext().AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
                throw new FaultException(Resource.Error_AccessDenied);

            return _ruleManager.DbManager.Vacuum(true);
        }
        
        /// <summary>
        /// Returns the configuration database size; only administrators may do this.
        /// </summary>
        long ISettingsManager.GetCurrentDbSize()
        {
            if (!ExecutionOperationContext.GetExecutionOperationContext().AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
                throw new FaultException(Resource.Error_AccessDenied);

            return _ruleManager.DbManager.GetCurrentDbSize();
        }
        

        /// <summary>
        /// Maps each extension id to its status from GetExtStatusInt. A duplicate id just rewrites
        /// the same key, and a null list throws.
        /// </summary>
        Dictionary<string, bool> ISettingsManager.GetExtStatuses(List<string> extIDs)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetExtStatuses>>");
            var ret = new Dictionary<string, bool>();
            foreach (var extID in extIDs)
            {
                ret[extID] = GetExtStatusInt(extID);
            }

            PolicyManagerWindowsService.GetLog().Trace("GetExtStatuses<<");
            return ret;
        }
    }
}
