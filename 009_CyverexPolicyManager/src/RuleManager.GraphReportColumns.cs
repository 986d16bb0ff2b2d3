/*
 * Builds the list of column names for a Microsoft Graph report chosen in a property picker. It
 * reads the selected report id from the picker context's variable values, then runs a PowerShell
 * command in a freshly prepared session. Results are cached per report key in a shared dictionary
 * guarded by a lock, so repeated requests skip the session. When a rule id is given, the session
 * first receives the rule's form variables and the current command's variables. Exceptions are
 * logged and the method returns whatever list it has built so far.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Model;
using Misc = Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager
{
    partial class RuleManager : IDisposable
    {
        public List<string> GetMSGraphReportColumns(Guid ruleId,
             Misc.PropertyPickerInfo info,
            Common.Model.CommandPickerParameterContext context)
        {
            // A null context or info yields an empty list instead of an exception.
            if (context == null || info == null) return new List<string>();

            // The report variable is matched by the picker's MSGraphReport id, first in the query
            // values, then the action values, then the output values. The first match wins, and a
            // null collection is skipped.
            var varVal =
                context.QueryVarVals?.FirstOrDefault(a => a.Id == info.MSGraphReport) ??
                context.ActionVarVals?.FirstOrDefault(a => a.Id == info.MSGraphReport) ??
                context.OutputVarVals?.FirstOrDefault(a => a.Id == info.MSGraphReport);
            if((varVal == null || string.IsNullOrWhiteSpace(varVal.Val))) return new List<string>();
            string reportId = null;
            try
            {
                // The stored value is parsed as XML for a GroupObjectHolder. A parse failure is
                // traced and leaves reportId null, which the next check turns into an empty list.
                reportId = GroupObjectHolder.FromXml(varVal.Val).Id;
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "[GetMSGraphReportColumns]Main >>");
             
            }
            if (string.IsNullOrWhiteSpace(reportId)) return new List<string>();
            // The cache key is the report id prefixed with "/beta", so one report id always maps
            // to one cache entry.
            var url = "/beta" + reportId;

            List<string> cached = null;
            lock (MSGraphReportColumnListPickerCacheLock)
            {
                MSGraphReportColumnListPickerCache.TryGetValue(url, out cached);
            }
            // The cached list instance itself is returned, so a caller that changes it also
            // changes the cache.
            if (cached != null) return cached;

            var results = new List<string>();

            var si = new Common.InitSessionInfo()
            {
                ListOfExtension = new List<string>() { "Office365Ext" },
                SessionFlags = Common.SessionFlagsEnum.ImportAllPossibleModules
            };
            using (var shell = new PSGenericSession()
            {
                DbManager = DbManager,
                RuleManagerInstance = this
            })
            {
                // Session setup and invocation run under this lock, so code locking the same
                // object runs one thread at a time here.
                lock (AllComandLetsInfosRaw)
                {
                    try
                    {
                        shell.PrepareSession(si);
                        var powerShell = shell.GetPowerShell();
                        var modules = GetModules();
                        var realModule = modules.Where(m => m.Id == "Office365Ext").ToList();

                        CPSHost.InitScripts(powerShell, realModule, out var funcList);
                        CPSHost.InitVariables(powerShell, realModule, DbManager, null, null);

                        // Only the column-names source type invokes the command. Any other type
                        // clears the initial variables and returns the empty list.
                        if (info.SourceType ==
                            Common.Misc.PropertyPickerInfoType.MSGraphReportColumnNames)
                        {
                            var globalColumnQuerySource = AllComandLetsInfos;

                            // Guid.Empty means there is no rule, so only the report id reaches the
                            // command, with no rule or command variables.
                            if (ruleId != Guid.Empty)
                            {
                                Common.PoShCommand queryCommand = null;

                                if (context != null && !string.IsNullOrWhiteSpace(context.CommandId))
                                {
                                    foreach (var ext in modules)
                                    {
                                        // The command id is compared case-insensitively across
                                        // every module, and the first hit stops the search.
                                        queryCommand =
                                            ext.Commands.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, context.CommandId));

                                        if (queryCommand != null) break;
                                    }
                                }


                                var allRules = this.GetRulesList(true);
                                // The rule is looked up in the rules list first, then in the
                                // groups list. It is null unless the match implements
                                // IRuleWithVars.
                                var targetRule =
                                    allRules.Find(z => z.RuleId == ruleId) as IRuleWithVars ??
                                    this.GetGroupsList().Find(z => z.RuleId == ruleId) as IRuleWithVars;


                                if (targetRule!=null)
                                {
                                    // Only FormId comes from the rule. The variable values come
                                    // from the caller's context.
                                    var form = new RuleWithVars()
                                    {
                                        FormId = targetRule.FormId,
                                        QueryVarVals = context.QueryVarVals,
                                        ActionVarVals = context.ActionVarVals,
                                        OutputVarVals = context.OutputVarVals,
                                    };

                                    CPSHost.InitFormVariables(powerShell, realModule
                                        , form, globalColumnQuerySource, CPSHost.VariableInitType.Output, false, true, false);

                                    // Clearing after each initialization step leaves only the
                                    // report-column command queued when Invoke runs.
                                    powerShell.Commands.Clear();
                                }

                                if (queryCommand != null)
                                {
                                    CPSHost.InitCommandVariables(powerShell, realModule, queryCommand, context.CommandVarVals, globalColumnQuerySource);
                                    powerShell.Commands.Clear();
                                }
                            }

                            powerShell.Commands.Clear();

                            powerShell.Commands.AddCommand("GetMsGraphReportColumns").AddArgument(reportId);

                            var PowerShellResults = powerShell.Invoke();


                            // A null result returns the empty list without caching it.
                            if (PowerShellResults == null) return results;
                            results.AddRange(
                                PowerShellResults.Where(a => a != null)
                                    .Select(a => a.ToString()));

                            // Only a completed invocation is cached, under the same lock used for
                            // the read. Concurrent callers may both compute, and the last write
                            // wins.
                            lock (MSGraphReportColumnListPickerCacheLock)
                            {
                                MSGraphReportColumnListPickerCache[url] = results;
                            }

                            return results;
                        }
                        else
                        {
                            shell.ClearInitialVaraibles();
                        }

                    }
                    catch (Exception e)
                    {
                        // A failure during setup or invocation is traced, and the returned list is
                        // not cached.
                        PolicyManagerWindowsService.GetLog().Trace(e, "[GetMSGraphReportColumns]Main >>");
                    }
                }
            }

            return results;

        }
    }

}
