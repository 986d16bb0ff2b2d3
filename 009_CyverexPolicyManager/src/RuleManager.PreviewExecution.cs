/*
 * Builds a preview of what a query rule returns by running its commands in the session's
 * PowerShell runspace. MakePreviewOperation finds the rule, gates it on deprecation, migration,
 * license and extension checks, and then sets runspace variables. The variables cover an optional
 * referenced view, recorded per-rule scopes and picker mode. It runs the rule's pre commands, then
 * its query commands with a row limit. It packs the output either as JSON for internal runtime
 * calls or as a PpObj list. Errors are recorded on the session and rethrown, and a successful run
 * resets the session error.
 */
using System;
using System.Linq;
using Cyverex.PolicyManager.Common;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security;
using System.Collections;
using System.Configuration;
using System.Web;
using System.DirectoryServices;
using System.ServiceProcess;
using System.Management.Automation;
using Cyverex.PolicyManager.Common.Utilities;
using PowerShell = System.Management.Automation.PowerShell;
using Cyverex.PolicyManager.Common.Web;
using Newtonsoft.Json;
using System.Management.Automation.Runspaces;
using Cyverex.Common;
using Cyverex.Common.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.PowerShell;
using Cyverex.PolicyManager.Common.PowerShell.AD;
using Cyverex.PolicyManager.Common.PowerShell.Azure;
using Cyverex.PolicyManager.Common.Scheduler;
using Cyverex.PolicyManager.Common.OnPremExchange;
using Cyverex.PolicyManager.Common.Utilities.FSHandlers;
using Cyverex.PolicyManager.Common.Utilities.Globals;
using Cyverex.PolicyManager.Common.Utilities.SQLite;

namespace Cyverex.PolicyManager
{
	/// <summary>
	/// Rule manager object
	/// </summary>
	internal partial class RuleManager : IDisposable
	{
        /// <summary>
        /// Creates the preview result data
        /// </summary>
        /// <param name="session">PowerShell session</param>
        /// <param name="input">Policy task info</param>
        /// <returns>Preview result data object</returns>
        public static PreviewDataResults MakePreviewOperation(PSGenericSession session, PolicyTaskInfo input)
        {
            // Entry trace; the matching exit trace is written in the finally block, so it appears
            // on success, early return from inside the try, and failure alike.
            PolicyManagerWindowsService.GetLog().Trace("MakePreviewOperation>>");

            // The rule is looked up by id among the stored rules. An unknown id returns the empty
            // result rather than throwing.
            PowerShell powerShellSession = session.GetPowerShell();
            var rules = session.DbManager.GetRulesObj();
            var rule = rules.Find(x => x.RuleId == input.Rule);

            // This object is returned as-is on every early exit. On the success path the same
            // instance is filled in with TotalItems and either Data or JsonData, so despite its
            // name it also carries real results.
            var previewResDataEmpty = new PreviewDataResults { Data = new List<PpObj>(), JsonData = string.Empty, TotalItems = 0 };
            if (rule == null)
                return previewResDataEmpty;

            // retPolicy is null when the rule is not a PSQueryPolicyRule. That case is filtered
            // out at the rule-type check inside the try, so later uses of retPolicy there can rely
            // on it being set.
            var retPolicy = rule as PSQueryPolicyRule;

            // Some rules need their remote session validated before any PowerShell runs.
            // IsLyncSessionCheckRequired decides that from the rule alone.
            if (IsLyncSessionCheckRequired(rule))
                DoLyncSessionValidate(session);

            // The preview row limit resolves in order. It defaults to 300 and is overridden by a
            // non-zero PreviewLimit app setting. It is finally lifted to int.MaxValue for runtime
            // internal calls.
            int previewLimit = 300; //default
            var previewLimitStr = ConfigurationManager.AppSettings["PreviewLimit"];

            PolicyManagerWindowsService.GetLog().Trace("PreviewLimit = {0}", previewLimitStr ?? "");

            try
            {
                // Examples: a setting of "500" gives 500. A setting of "0", an empty value or a
                // missing key keeps 300. A setting of "abc" makes Convert.ToInt32 throw
                // FormatException, which is only logged, so 300 stays.
                if (!string.IsNullOrWhiteSpace(previewLimitStr))
                {
                    var previewLimitNew = Convert.ToInt32(previewLimitStr);
                    if (previewLimitNew != 0)
                    {
                        previewLimit = previewLimitNew;
                    }
                }
            }
            catch (Exception exc)
            {
                PolicyManagerWindowsService.GetLog().Trace(exc, "[MakePreview-Convert.ToInt32(previewLimitstr)]>>");
            }

            if (input.ExecutionContext != null)
            {
                // Internal runtime callers get all rows, which matches the JSON branch later that
                // serialises the full output instead of building the GUI list.
                if (input.ExecutionContext.Flags.HasFlag(ExecutionFlagsEnum.RuntimeInternalCall))
                    previewLimit = int.MaxValue;
            }

            // A GUI-originated run or an encrypted run counts as a fast run. The flag only feeds
            // UsedInRules when collecting the extensions the rule uses.
            var fromGUI = input.ExecutionContext != null && input.ExecutionContext.Flags.HasFlag(ExecutionFlagsEnum.FromGUI);
            bool isEncryptedModeRun;
            isEncryptedModeRun = input.ExecutionContext != null &&
                                 input.ExecutionContext.Flags.HasFlag(ExecutionFlagsEnum.EncryptedRun);
            bool isFastRun = fromGUI || isEncryptedModeRun;

            try
            {
                // Only Query-type rules backed by PSQueryPolicyRule can be previewed. Anything
                // else quietly gets the empty result.
                if (rule.RuleType != RuleTypeEnum.Query || !(rule is PSQueryPolicyRule))
                {
                    return previewResDataEmpty;
                }

                var extensions = session.GetModules();

                // An unactivated trial license blocks every preview before any rule-specific work
                // is done.
                if (session.DbManager.IsTrialLicenseNotActivated())
                {
                    throw new Exception(Resource.LicenseNotActivated);
                }

                var depRules = new List<DeprecatedRule>();
                var depRulesGuidSet = new HashSet<Guid>();
                // Deprecated rules from all loaded modules are gathered twice over. The Guid set
                // gives a fast membership test and the list keeps the full records (Eol, Tips) for
                // the matching rule.
                if (extensions != null && extensions.Count > 0)
                {
                    foreach (var extensionInstance in extensions)
                    {
                        if (extensionInstance.DeprecatedRules != null && extensionInstance.DeprecatedRules.Count > 0)
                        {
                            foreach (var dRule in extensionInstance.DeprecatedRules)
                            {
                                depRulesGuidSet.Add(dRule.RuleId);
                            }

                            depRules.AddRange(extensionInstance.DeprecatedRules);
                        }
                    }
                }

                // The migration and deprecation checks apply only to rules created from a
                // template, i.e. those with a non-empty SourceTemplateRuleId.
                if (retPolicy != null && retPolicy.SourceTemplateRuleId != Guid.Empty)
                {
                    if (retPolicy.Categories != null)
                    {
                        // A rule carrying the "MigratedWithErrors" category is refused with a
                        // migration warning instead of being run.
                        var migratedWithErrorsFlagCategory = retPolicy.Categories.Find(z => z.Name == "MigratedWithErrors");
                        if (migratedWithErrorsFlagCategory != null)
                        {
                            throw new Exception(Resource.Migration_RuleMigratedWithErrorsWarning);
                        }
                    }

                    if (depRulesGuidSet.Contains(retPolicy.SourceTemplateRuleId))
                    {
                        var rr = depRules.Find(r => r.RuleId == retPolicy.SourceTemplateRuleId);
                        if (rr != null)
                        {
                            // The template is obsolete once its Eol date parses to a moment before
                            // now. For example, an Eol of yesterday throws, and if Tips is present
                            // it is formatted into the message. An Eol string that DateTime.Parse
                            // cannot read throws FormatException, which propagates through the
                            // outer catch.
                            if (!string.IsNullOrWhiteSpace(rr.Eol) && DateTime.Parse(rr.Eol) < DateTime.Now)
                            {
                                if (!string.IsNullOrWhiteSpace(rr.Tips))
                                {
                                    throw new Exception(string.Format(Resource.Error_RuleWasObsolete_Format, rr.Tips));
                                }

                                throw new Exception(Resource.Error_RuleWasObsolete);
                            }
                        }
                    }
                }

                // A query rule with no query commands has nothing to preview, so this is an error
                // rather than an empty result.
                if (retPolicy.QueryCommands == null || !retPolicy.QueryCommands.Any())
                {
                    throw new Exception(Resource.Error_QueryCmdletwasntspecified);
                }

                // Picker mode on the web form definition changes the tagging below. It also
                // enables the scope-based view lookup later on.
                var wfdOn = retPolicy.WebFormDefinition != null &&
                            retPolicy.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.PickerMode);

                var ruleId = retPolicy.RuleId;
                var ruleIdStr = ruleId.ToString();
                // ruleIdGCVStr will hold the comma-joined ids of the selected objects. refViewStr
                // keeps the previous rule id when picker mode swaps in a view rule.
                var ruleIdGCVStr = string.Empty;
                // These tags are joined with commas and passed to ConvertOutputToJson. For
                // example, recorded scopes plus a referenced view give "GC,VR", and picker mode
                // with a matched view gives "Pi,VP".
                var varPrefixRules = new List<string>();
                var refViewStr = String.Empty;

                // "GC" is added when scopes are recorded, but only outside picker mode. Picker
                // mode gets "Pi" instead, so the two tags never appear together.
                if ((input.MapRuleToScope) != null && input.MapRuleToScope.Count > 0 && !wfdOn)
                {
                    varPrefixRules.Add("GC");
                }

                if (wfdOn)
                {
                    varPrefixRules.Add("Pi");
                }

                try
                {
                    HashSet<string> usedExtensionsSet;
                    // UsedInRules fills usedExtensionsSet with the ids of the extensions this rule
                    // depends on. Both the license gate and the disabled-extension gate below are
                    // driven by that set.
                    UsedInRules(retPolicy, extensions, isFastRun, out usedExtensionsSet);

                    CPSHost.InitExtEnabledVariable(powerShellSession, session.ExtStatuses);

                    var isFreewareLicense = true;
                    var breakCheckSSuffix = false;
                    // The extra license check is forced when any used extension is outside the
                    // enterprise plan, even if a valid enterprise license exists.
                    foreach (var extException in LicensePlanNames.ExtensionsNotIncludedIntoEnterpriseLicensePlan)
                    {
                        if (usedExtensionsSet.Contains(extException)) breakCheckSSuffix = true;
                    }

                    // isFreewareLicense ends up true only through the freeware/essentials
                    // evaluation below. Every other path sets it false, and only a true value
                    // skips the disabled-extension check that follows.
                    if (!session.HasValidEnterpriseLicense() || breakCheckSSuffix)
                    {
                        if (!rule.EnabledInFreeWareMode)
                        {
                            // License statuses are read under session.Sync so the dictionary is
                            // not read while other code holding that lock changes it.
                            lock (session.Sync)
                            {
                                var licStatus = session.LicensesStatus;

                                // Freeware applies when every license entry whose key lacks "-DG"
                                // is in freeware mode. The rule must also be enabled for freeware,
                                // or be a "PM.Ext.AD" rule that is not a self-service view,
                                // dashboard or self-service action (the change-password action is
                                // allowed) and is either a template-free WebAction or a MultyView.
                                isFreewareLicense = licStatus.Where(x => !x.Key.Contains("-DG")).All(z => z.Value.FreeWareMode) && retPolicy is
                                PSQueryPolicyRule &&
                                (retPolicy.EnabledInFreeWareMode ||
                                  (retPolicy.SourceExtId == "PM.Ext.AD" && !SharedGuids.SSViewsRules.Contains(retPolicy.RuleId) &&
                                  !(SharedGuids.SSActionsRules.Contains(retPolicy.RuleId) && retPolicy.RuleId != SharedGuids.SSChangeMyPassword) &&
                                  !SharedGuids.DashboardRules.Contains(retPolicy.RuleId) &&
                                  ((retPolicy.SourceTemplateRuleId == Guid.Empty && retPolicy.Type == RuleTypeHandleEnum.WebAction) || retPolicy.Type == RuleTypeHandleEnum.MultyView)));

                                // An essentials license also covers rules from the three listed
                                // extensions unless the rule id is in ExcludedFromEssensials,
                                // overriding the freeware result above.
                                if (session.HasValidEssentialsLicense())
                                {
                                    if (retPolicy.SourceExtId == "PM.Ext.AD" || retPolicy.SourceExtId == "PM.Ext.ExchangeOnPrem" || retPolicy.SourceExtId == "PM.Ext.Utils")
                                    {
                                        if (!SharedGuids.ExcludedFromEssensials.Contains(retPolicy.RuleId))
                                        {
                                            isFreewareLicense = true;
                                        }
                                    }
                                }

                                if (!isFreewareLicense)
                                {
                                    Dictionary<string, HashSet<string>> ruleSet;
                                    // When neither freeware nor essentials applies, each extension
                                    // whose commands the rule uses is checked against its own
                                    // license status.
                                    GetLicensedExtensionCommands(extensions, retPolicy, out ruleSet, true);

                                    foreach (var rulePair in ruleSet)
                                    {
                                        // An extension needs its own license when it is outside
                                        // the enterprise plan or when there is no valid enterprise
                                        // license at all.
                                        if (LicensePlanNames.ExtensionsNotIncludedIntoEnterpriseLicensePlan.Contains(rulePair.Key) || !session.HasValidEnterpriseLicense())
                                        {
                                            // While the first trial is still running, the hybrid
                                            // extension is let through even without a hybrid
                                            // license.
                                            if (rulePair.Key == "PM.Ext.MSHybrid" && !session.HasValidHybridLicense() && !session.FirstTrialEnded())
                                            {
                                                continue;
                                            }

                                            // After the first trial has ended, rules listed as
                                            // data-access rules, either directly or through their
                                            // source template, need a valid data-access license.
                                            if (session.FirstTrialEnded())
                                            {
                                                if (rule != null)
                                                {
                                                    if (DataAccessRulesAndCommands.RulesList.Contains(retPolicy.RuleId) || DataAccessRulesAndCommands.RulesList.Contains(retPolicy.SourceTemplateRuleId))
                                                    {
                                                        if (!session.HasValidDataAccessLicense())
                                                        {
                                                            throw new Exception(
                                                                string.Format(Resource.Error_InvalidLicenseDataAccess));
                                                        }
                                                    }
                                                }
                                            }

                                            // An extension with no status entry, or a null one,
                                            // passes without a check. Only an entry explicitly
                                            // marked not Valid raises the license error, naming
                                            // the extension and its license message.
                                            if (licStatus.ContainsKey(rulePair.Key) && licStatus[rulePair.Key] != null)
                                            {
                                                string ext_name = string.Empty;
                                                var extensionObj = extensions.Find(p => string.CompareOrdinal(p.Id, rulePair.Key) == 0);
                                                if (extensionObj != null)
                                                    ext_name = extensionObj.Name;

                                                if (!licStatus[rulePair.Key].Valid)
                                                {
                                                    if (!rule.EnabledInFreeWareMode)
                                                    {
                                                        throw new Exception(string.Format(Resource.Error_InvalidLicense, ext_name, licStatus[rulePair.Key].LicenseMessage));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            isFreewareLicense = false;
                        }
                    }
                    else
                    {
                        isFreewareLicense = false;
                    }


                    if (!isFreewareLicense)
                    {
                        foreach (var ext in extensions)
                        {
                            // A used extension blocks the preview only if it can be disabled, has
                            // a status entry, and that entry is false. An extension absent from
                            // ExtStatuses passes, and the hybrid extension is never blocked here.
                            if (usedExtensionsSet.Contains(ext.Id) && ext.CanBeDisabled &&
                                session.ExtStatuses.ContainsKey(ext.Id) &&
                                session.ExtStatuses[ext.Id] == false && ext.Id != "PM.Ext.MSHybrid")
                            {
                                throw new Exception(string.Format(Resource.Error_ExtensionIsDisabled, ext.Name));
                            }
                        }
                    }

                    // Runspace variables for the rule and the caller's parameters are set up
                    // before any admin-unit, view or scope variables are layered on top.
                    CPSHost.InitVariables(powerShellSession, extensions, session.DbManager, retPolicy, input.Parameters);
                    var cmdLets = session.AllCommandLetsInfos;

                    // A WebAction rule bound to an admin unit gets that unit's form variables. A
                    // dangling AdminUnitId is silently ignored.
                    if (retPolicy != null && retPolicy.Type == RuleTypeHandleEnum.WebAction && retPolicy.AdminUnitId != Guid.Empty)
                    {
                        var currAdminUnit = session.DbManager.GetAdminUnitsObj().Find(z => z.AdminUnitId == retPolicy.AdminUnitId);
                        if (currAdminUnit != null)
                            CPSHost.InitAdminUnitFormVariables(powerShellSession, extensions, currAdminUnit, cmdLets);
                    }

                    // Filled by ProcessCommandsPreview. It is not read again here.
                    bool checkResultsOnEmpty = false;
                    try
                    {
                        PSQueryPolicyRule viewRule = null;

                        // Two optional parameters steer the run. One names a view rule whose form
                        // variables should be loaded, and the other adds the target form property
                        // value as an extra tag.
                        if (input.Parameters != null && input.Parameters.Count > 0)
                        {
                            var refViewRule = input.Parameters.Find(o => o.Id == "CyverexWebViewId");
                            if (refViewRule != null && !string.IsNullOrWhiteSpace(refViewRule.Val))
                            {
                                var allRules = rules;
                                // Guid.Parse throws on a malformed value. The exception goes to
                                // the catch below, which records it on the session and rethrows.
                                var searchWebVwId = Guid.Parse(refViewRule.Val);
                                foreach (var ruleWeb in allRules)
                                {
                                    if (ruleWeb.RuleId == searchWebVwId)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("View Rule :RuleId:{0}", searchWebVwId.ToString());
                                        viewRule = ruleWeb as PSQueryPolicyRule;
                                        break;
                                    }
                                }
                            }

                            var searchPropertyTargetFormRule = input.Parameters.Find(o => o.Id == "CyverexTargetFormPropertyId");
                            if (searchPropertyTargetFormRule != null && !string.IsNullOrWhiteSpace(searchPropertyTargetFormRule.Val))
                            {
                                varPrefixRules.Add(searchPropertyTargetFormRule.Val);
                            }
                        }

                        // When a view rule is referenced, its id replaces the rule id reported in
                        // the JSON output, and "VR" is added to the tags.
                        if (viewRule != null)
                        {
                            ruleId = viewRule.RuleId;
                            ruleIdStr = ruleId.ToString();
                            varPrefixRules.Add("VR");
                            var viewIdR = rules.Find(x => x.RuleId == viewRule.RuleId);
                            if (viewIdR != null)
                            {
                                if (viewIdR.Type == RuleTypeHandleEnum.WebAction)
                                {
                                    if (viewIdR.AdminUnitId != Guid.Empty)
                                    {
                                        var currAdminUnit = session.DbManager.GetAdminUnitsObj().Find(z => z.AdminUnitId == viewIdR.AdminUnitId);
                                        if (currAdminUnit != null)
                                            CPSHost.InitAdminUnitFormVariables(powerShellSession, extensions, currAdminUnit, cmdLets);
                                    }
                                }
                            }
                            PolicyManagerWindowsService.GetLog().Trace(
                                String.Format(
                                    "InitFormVariables (viewRule != null)>> RuleId: {0} | {1}", viewRule.RuleId,
                                    viewRule.Name));
                            // The view's form variables are set up first so that $FormScope
                            // exists. The script then copies it into $FormActionScope1 and calls
                            // LogFormActionScope, after which the variables are set up again.
                            CPSHost.InitFormVariables(powerShellSession, extensions, viewRule, cmdLets, CPSHost.VariableInitType.Output, true, false, false);

                            powerShellSession.AddScript(@"$FormActionScope1=$FormScope;(LogFormActionScope);").Invoke();
                            // Commands is cleared after each ad-hoc script so the next AddScript
                            // starts a fresh pipeline and does not append to the previous one.
                            powerShellSession.Commands.Clear();

                            PolicyManagerWindowsService.GetLog().Trace(
                                String.Format("InitFormVariables>> RuleId: {0} | {1}", viewRule.RuleId, viewRule.Name));
                            CPSHost.InitFormVariables(powerShellSession, extensions, viewRule, cmdLets, CPSHost.VariableInitType.Output, true, false, false);
                        }

                        var hash = new Hashtable();
                        // GlobalHashTable is created only when absent, so a table already in this
                        // runspace survives across previews.
                        if (powerShellSession.Runspace.SessionStateProxy.GetVariable("GlobalHashTable") == null)
                            powerShellSession.Runspace.SessionStateProxy.SetVariable("GlobalHashTable", hash);

                        // These variables are reset to null before each preview so values left in
                        // the runspace by an earlier run are not seen. The scope variables are set
                        // again only if scopes resolve below.
                        powerShellSession.Runspace.SessionStateProxy.SetVariable("AdditionalQueryParameters", null);
                        powerShellSession.Runspace.SessionStateProxy.SetVariable("CyverexOperation", "Preview");

                        powerShellSession.Runspace.SessionStateProxy.SetVariable("CHExecutionOperationContext", input.ExecutionOpContext);

                        powerShellSession.Runspace.SessionStateProxy.SetVariable("GCFormScopes", null);
                        powerShellSession.Runspace.SessionStateProxy.SetVariable("ManagedScopes", null);
                        // Scope sets compare case-insensitively, so "OU=Sales" and "ou=sales"
                        // count as one scope.
                        var additRGFScopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        powerShellSession.Runspace.SessionStateProxy.SetVariable("ManagedScopesAdditional", null);
                        var hashGC = new Hashtable();
                        var managedGC = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        //recorded scopes
                        if (input.MapRuleToScope != null && input.MapRuleToScope.Count > 0)
                        {
                            // Scope setup is best effort. Any exception inside it is logged and
                            // the preview continues with the scope variables left null.
                            try
                            {
                                foreach (var rulePair in input.MapRuleToScope)
                                {
                                    if (!string.IsNullOrWhiteSpace(rulePair.Value))
                                    {
                                        var ruleGCGuidScope = string.Empty;
                                        var scopeToken = rulePair.Value.Trim();
                                        // A token starting with "$" or "($" is evaluated as a
                                        // PowerShell expression. Its first output is kept only if
                                        // it is a non-blank string beginning with CN=, OU= or DC=.
                                        // For example, "OU=Sales,DC=x" is kept as-is, while an
                                        // expression yielding a plain name is dropped.
                                        if ((scopeToken.StartsWith("$")) || (scopeToken.StartsWith("($")))
                                        {
                                            powerShellSession.Commands.Clear();
                                            powerShellSession.AddScript(scopeToken);
                                            var output = powerShellSession.Invoke();
                                            powerShellSession.Commands.Clear();

                                            if (output != null && output.Count > 0 && output[0] != null && output[0].BaseObject != null && output[0].BaseObject is string)
                                            {
                                                var retData = (string)output[0].BaseObject;
                                                if (!string.IsNullOrWhiteSpace(retData))
                                                {
                                                    //simple filtering
                                                    if ((retData.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) || retData.StartsWith("OU=", StringComparison.OrdinalIgnoreCase)
                                                        || retData.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        ruleGCGuidScope = retData;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Literal tokens get the same CN=/OU=/DC= prefix
                                            // filter without being evaluated.
                                            if ((scopeToken.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) || scopeToken.StartsWith("OU=", StringComparison.OrdinalIgnoreCase)
                                                || scopeToken.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                                            {
                                                ruleGCGuidScope = scopeToken;
                                            }
                                        }

                                        if (!string.IsNullOrWhiteSpace(ruleGCGuidScope))
                                        {
                                            // Each resolved scope goes three ways. It goes into
                                            // the rule-id-to-scope table, the managed scope set,
                                            // and the additional scope set that also gathers extra
                                            // scopes declared by the mapped rule.
                                            hashGC.Add(rulePair.Key, ruleGCGuidScope);
                                            managedGC.Add(ruleGCGuidScope);
                                            additRGFScopes.Add(ruleGCGuidScope);

                                            var gcRule = rules.Find(r => r.RuleId == rulePair.Key);

                                            if (gcRule != null && ((PSQueryPolicyRule)gcRule).QueryVarVals != null)
                                            {
                                                var flseScopesVar = ((PSQueryPolicyRule)gcRule).QueryVarVals.Find(a => a.Id == "FormActionScopeAdditional");
                                                if (flseScopesVar != null && !string.IsNullOrWhiteSpace(flseScopesVar.Val))
                                                {
                                                    // The mapped rule's FormActionScopeAdditional value
                                                    // is split into scopes. Escaped "\;" sequences are
                                                    // swapped for a placeholder so the split does not
                                                    // break them, then restored in each piece before
                                                    // trimming.
                                                    var additionalLines = flseScopesVar.Val.Replace("\\;", "^^~~").Split(_splitSemicolonArr, StringSplitOptions.RemoveEmptyEntries);
                                                    foreach (var addLine in additionalLines)
                                                    {
                                                        var currScope = addLine.Replace("^^~~", "\\;").Trim(_trimAdditionalLines);
                                                        additRGFScopes.Add(currScope);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // The scope table is rebuilt by inserting its entries in
                                // descending order of scope string. For example, "OU=Sales,…" is
                                // placed before "OU=IT,…".
                                if (hashGC.Count > 0)
                                {
                                    var sortHashGC = new Hashtable();
                                    var sortedScopesGC = new List<KeyValuePair<Guid, string>>();

                                    if (hashGC != null)
                                    {
                                        foreach (var key in hashGC.Keys)
                                        {
                                            var scopeVal = hashGC[key] as string;
                                            sortedScopesGC.Add(new KeyValuePair<Guid, string>((Guid)key, scopeVal));
                                        }

                                        sortedScopesGC = sortedScopesGC.OrderByDescending(x => x.Value).ToList();
                                        foreach (var sortedScope in sortedScopesGC)
                                        {
                                            sortHashGC.Add(sortedScope.Key, sortedScope.Value);
                                        }

                                        hashGC = sortHashGC;
                                    }

                                    // The scope variables are published only when at least one
                                    // scope resolved. Otherwise they stay null from the reset
                                    // above.
                                    powerShellSession.Runspace.SessionStateProxy.SetVariable("GCFormScopes", hashGC);
                                    powerShellSession.Runspace.SessionStateProxy.SetVariable("ManagedScopes", managedGC);
                                }

                                if (additRGFScopes.Count > 0)
                                {
                                    // All additional scopes reach the script as one
                                    // semicolon-joined string.
                                    powerShellSession.Runspace.SessionStateProxy.SetVariable("ManagedScopesAdditional", String.Join(";", additRGFScopes));
                                }

                                // In picker mode, the first selected object's DN picks which
                                // recorded scope, and so which mapped view rule, applies.
                                if (retPolicy.WebFormDefinition != null &&
                                    retPolicy.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.PickerMode))
                                {
                                    PSQueryPolicyRule viewRulePicker = null;
                                    var viewRulePickerGuid = Guid.Empty;
                                    var currItemDN = string.Empty;

                                    powerShellSession.Commands.Clear();
                                    powerShellSession.AddScript(@"$CyverexSelectedObjectsIds[0].ObjectDN");
                                    var outputPDN = powerShellSession.Invoke();
                                    powerShellSession.Commands.Clear();

                                    if (outputPDN != null && outputPDN[0] != null && outputPDN[0].BaseObject != null &&
                                        outputPDN[0].BaseObject is string)
                                    {
                                        var retData = (string)outputPDN[0].BaseObject;
                                        if (!string.IsNullOrWhiteSpace(retData))
                                        {
                                            currItemDN = retData;
                                            // Hashtable enumeration order is not defined by
                                            // insertion, so the entries are sorted again here. The
                                            // first entry that IsSameDCParts matches against the
                                            // selected DN wins.
                                            foreach (var hkey in hashGC.Cast<DictionaryEntry>().OrderByDescending(x => x.Value).ToList())
                                            {
                                                var tmpCont = hkey.Value as string;
                                                if (IsSameDCParts(currItemDN, tmpCont))
                                                {
                                                    viewRulePickerGuid = (Guid)hkey.Key;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // When no scope matched, viewRulePickerGuid stays Guid.Empty.
                                    // The view switch below happens only if a rule with that id is
                                    // found and is a PSQueryPolicyRule.
                                    viewRulePicker = rules.Find(q => q.RuleId == viewRulePickerGuid) as PSQueryPolicyRule;
                                    if (viewRulePicker != null)
                                    {
                                        // The previous rule id is kept in refViewStr before the
                                        // matched view rule's id takes over as the reported rule
                                        // id.
                                        refViewStr = ruleIdStr;

                                        ruleId = viewRulePickerGuid;
                                        ruleIdStr = ruleId.ToString();
                                        if (viewRulePicker.Type == RuleTypeHandleEnum.WebAction)
                                        {
                                            if (viewRulePicker.AdminUnitId != Guid.Empty)
                                            {
                                                var currAdminUnit = session.DbManager.GetAdminUnitsObj().Find(z => z.AdminUnitId == viewRulePicker.AdminUnitId);
                                                if (currAdminUnit != null)
                                                    CPSHost.InitAdminUnitFormVariables(powerShellSession, extensions, currAdminUnit, cmdLets);
                                            }
                                        }

                                        varPrefixRules.Add("VP");
                                        PolicyManagerWindowsService.GetLog().Trace(
                                            String.Format(
                                                "InitFormVariables>> (viewRulePicker != null) RuleId: {0} | {1}",
                                                viewRulePicker.RuleId, viewRulePicker.Name));
                                        // Same sequence as for a referenced view: form variables
                                        // are set up, $FormScope is captured into
                                        // $FormActionScope1 and logged, then the variables are set
                                        // up again.
                                        CPSHost.InitFormVariables(powerShellSession, extensions, viewRulePicker, cmdLets, CPSHost.VariableInitType.Output, true, false, false);

                                        powerShellSession.AddScript(@"$FormActionScope1 = $FormScope;(LogFormActionScope);")
                                            .Invoke();
                                        powerShellSession.Commands.Clear();

                                        PolicyManagerWindowsService.GetLog().Trace(
                                            String.Format("InitFormVariables>> RuleId: {0} | {1}",
                                                viewRulePicker.RuleId, viewRulePicker.Name));
                                        CPSHost.InitFormVariables(powerShellSession, extensions, viewRulePicker, cmdLets, CPSHost.VariableInitType.Output, true, false, false);
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(exc, "Scopes for GC initialization");
                            }

                        }

                        powerShellSession.Commands.Clear();
                        // The script collects ObjectId from every non-null selected object and
                        // joins them with commas. For example, two selections with ids a and b
                        // yield "a,b", and no selections yield an empty string that leaves
                        // ruleIdGCVStr empty.
                        powerShellSession.AddScript(@"$CyverexSelectedObjectsIds | %{$allObjIds=@()}{if($_ -ne $Null){$allObjIds+=$_.ObjectId}}{[string]::join(',', $allObjIds)}");
                        var output1PDN = powerShellSession.Invoke();
                        powerShellSession.Commands.Clear();

                        if (output1PDN != null && output1PDN[0] != null && output1PDN[0].BaseObject != null &&
                            output1PDN[0].BaseObject is string)
                        {
                            var retData = (string)output1PDN[0].BaseObject;
                            if (!string.IsNullOrWhiteSpace(retData))
                            {
                                ruleIdGCVStr = retData;
                            }
                        }

                        // A target action command id already present in the runspace adds the
                        // "SSAction" tag when it belongs to the self-service action rules. A
                        // malformed id makes Guid.Parse throw.
                        var targetInfoGuidStr = powerShellSession.Runspace.SessionStateProxy.GetVariable("CyverexTargetFormActionCommandId") as string;
                        if (!string.IsNullOrWhiteSpace(targetInfoGuidStr))
                        {
                            var targetGrid = Guid.Parse(targetInfoGuidStr);
                            if (SharedGuids.SSActionsRules.Contains(targetGrid))
                                varPrefixRules.Add("SSAction");
                        }

                        PolicyManagerWindowsService.GetLog().Trace(String.Format("InitFormVariables>> RuleId: {0} | {1}", retPolicy.RuleId, retPolicy.Name));
                        // The previewed rule's own form variables are applied last, after any view
                        // or picker variables, and again after the pre commands.
                        CPSHost.InitFormVariables(powerShellSession, extensions, retPolicy, cmdLets, CPSHost.VariableInitType.Output, false, false, true);

                        var preActionsOutput = new Collection<PSObject>();
                        var outQueryCmdletOut = new Collection<PSObject>();
                        {
                            // ExecutionContextTag is always reset first so a tag from an earlier
                            // run never leaks into a call that has none.
                            powerShellSession.Runspace.SessionStateProxy.SetVariable("ExecutionContextTag", null);
                            if ((input.ExecutionContext != null) && (input.ExecutionContext.Tag != null))
                            {
                                powerShellSession.Runspace.SessionStateProxy.SetVariable("ExecutionContextTag", input.ExecutionContext.Tag);
                            }

                            //run pre actions
                            if (retPolicy.PreCommands != null && retPolicy.PreCommands.Any())
                            {
								PolicyManagerWindowsService.GetLog().Trace("[Preview]Run Pre Actions, Count:{0}>>", retPolicy.PreCommands.Count);
                                // Pre commands write under "PreResults". Their output becomes the
                                // input for the query commands.
                                ProcessCommands(powerShellSession, extensions, retPolicy.PreCommands.ToArray(), "PreResults",
                                    preActionsOutput, out outQueryCmdletOut, cmdLets, false, null);
								PolicyManagerWindowsService.GetLog().Trace("[Preview]Run Pre Actions<<");
							}

                            // With no pre commands, outQueryCmdletOut is still the empty
                            // collection created above, so the query commands receive empty
                            // pre-action input.
                            preActionsOutput = outQueryCmdletOut;
                        }

						PolicyManagerWindowsService.GetLog().Trace(String.Format("InitFormVariables>> RuleId: {0} | {1}", retPolicy.RuleId, retPolicy.Name));
						CPSHost.InitFormVariables(powerShellSession, extensions, retPolicy, cmdLets, CPSHost.VariableInitType.Output, false, false, false);
						{
                            bool needValidateADDomainsController = false;
                            //run query commands                        
                            if (retPolicy.QueryCommands != null && retPolicy.QueryCommands.Any())
							{
								PolicyManagerWindowsService.GetLog().Trace("[Preview]Run Query Actions, Count:{0}>>", retPolicy.QueryCommands.Count);
                                int outDataCount;
                                // Query commands run under "QueryResults" with the resolved
                                // preview limit. They return the output, the total item count, and
                                // whether the domain controllers need checking.
                                ProcessCommandsPreview(powerShellSession, extensions, retPolicy.QueryCommands.ToArray(),
                                    "QueryResults", preActionsOutput, out outQueryCmdletOut, cmdLets, previewLimit,
                                    out checkResultsOnEmpty, out needValidateADDomainsController, out outDataCount);
                                // Domain controllers are checked only when the query asks for it
                                // and the rule actually uses "PM.Ext.AD".
                                if (needValidateADDomainsController && usedExtensionsSet.Contains("PM.Ext.AD"))
                                {
                                    ValidateADDomainControllers(powerShellSession);
                                }
	                            PolicyManagerWindowsService.GetLog().Trace("[Preview]Run Query Actions<<");
	                            // TotalItems comes from the count reported by
	                            // ProcessCommandsPreview, so it may differ from the number of rows
	                            // returned.
	                            previewResDataEmpty.TotalItems = outDataCount;
                                // Internal runtime calls get JSON carrying the id field, the
                                // effective rule id, the selected object ids, the previous view id
                                // and the comma-joined tags. Every other caller gets the PpObj
                                // list.
                                if (input.ExecutionContext != null && input.ExecutionContext.Flags.HasFlag(ExecutionFlagsEnum.RuntimeInternalCall))
                                {
                                    previewResDataEmpty.JsonData = ConvertOutputToJson(powerShellSession, retPolicy.IdField,
                                        outQueryCmdletOut, ruleIdStr, ruleIdGCVStr, refViewStr, string.Join(",", varPrefixRules));
                                }
                                else
                                {
	                                previewResDataEmpty.Data = GetFromOutData(outQueryCmdletOut);
	                            }
                            }
						}
					}
					catch (Exception exc)
					{
                        // On failure the AD domain controllers are rechecked when that extension
                        // is used. The message is then recorded on the session and the session
                        // revalidated before rethrowing.
                        if (usedExtensionsSet.Contains("PM.Ext.AD"))
                        {
                            ValidateADDomainControllers(powerShellSession);
                        }
                        session.RiseError(exc.Message);
                        session.ValidateSession();
						PolicyManagerWindowsService.GetLog().Trace(exc, "[MakePreview]PowerShell Main >>");
						throw;
					}

                    // A successful run clears any error previously recorded on the session and
                    // revalidates it.
                    session.ResetError();
                    session.ValidateSession();
				}
				catch (Exception exc)
				{
					// Each enclosing level logs the exception again and rethrows it unchanged, so
					// one failure appears in the trace at every level.
					PolicyManagerWindowsService.GetLog().Trace(exc, "[MakePreview]PowerShell Main >>");
					throw;
				}
			}
            catch (Exception exc)
            {
                PolicyManagerWindowsService.GetLog().Trace(exc, "[MakePreview]>>");
                throw;
            }
			finally
			{
				// Runs on every exit path, including the early return for non-query rules and all
				// exceptions.
				PolicyManagerWindowsService.GetLog().Trace("MakePreview<<");
			}

			// Reached only on success, returning the filled-in result object.
			return previewResDataEmpty;
        }
    }
}
