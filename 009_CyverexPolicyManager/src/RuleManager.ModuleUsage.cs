/*
 * Rebuilds the scheduling planner from enabled, scheduled query rules and groups, and provides
 * static helpers that scan a rule's command collections for licensed extension commands, extension
 * IDs and PowerShell module names. It also imports those modules into a PowerShell session and
 * resolves chains of post-run rules recursively with cycle detection. Web commands run either
 * synchronously or in the background. Background results go into AsyncWebResults under
 * _syncAsyncWebOp; CheckAsyncOps hands each one out once and RemoveExpiredAsyncOp drops any left
 * after two hours. FromPolicyRunContext turns a run context into the PolicyTaskInfo passed to the
 * session manager's DoJob.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Xml;
using Cyverex.PolicyManager.Common;
using System.Security;
using Cyverex.PolicyManager.Utils;
using System.Diagnostics;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        #region public methods
        /// <summary>
        /// Returns without changes until the service is initialized. The replication role is read
        /// before taking SyncObj, so the database call is not made while the lock is held.
        /// </summary>
        public void UpdatePlanner()
        {
            if (!IsServiceInitialized) return;

            PolicyManagerWindowsService.GetLog().Trace("UpdatePlanner>>");
            PolicyManagerWindowsService.GetLog().Trace("Add task(s) to planer.");

            var replicationRole = DbManager.GetReplicationRole();

            lock (SyncObj)
            {
                
                // The planner is emptied and refilled inside the lock, so rules that were deleted,
                // disabled or unscheduled drop out, and code that also locks SyncObj never sees a
                // half-built planner.
                this._planner.Clear();
                var rulesList = GetRulesList(true);
                // Only enabled rules of type RuleQuery that have a schedule are candidates; other
                // rule types are never planned here.
                var withSchedule = rulesList.Where(z => z.Type == RuleTypeHandleEnum.RuleQuery && z.Schedule != null && z.Enabled).ToList();

                var skipRules = new List<Guid>();
                // On a subscriber, skipRules collects the rules that must not be planned locally.
                // On any other role it stays empty and every candidate is planned.
                if (replicationRole == ReplicationRoleEnum.Subscriber)
                {
                    // The category check is exact and case-sensitive on the name "Replication",
                    // and only scheduled candidates are looked at.
                    skipRules = withSchedule.Where(r => r.Categories != null && r.Categories.Find(x => x.Name == "Replication") != null).Select(z => z.RuleId).ToList(); //Replica rules always on Master

                    // The post-run scan walks every rule in the list, not only the scheduled ones,
                    // because a scheduled rule can be reached as the target of an unscheduled
                    // PowerShell rule.
                    foreach (var rule in rulesList)
                    {
                        var powerShellRule = rule as PSQueryPolicyRule;
                        if (powerShellRule != null && powerShellRule.Type == RuleTypeHandleEnum.PowerShellRule)
                        {
                            var postRunRules = new ArrayList();
                            var includePostRules = new HashSet<Guid>();
                            // Seeding the set with the source rule's own Id lets AddPostRules
                            // report a chain that leads back to this rule as cycling instead of
                            // recursing forever; the cycling flag is not used further here.
                            includePostRules.Add(rule.RuleId);
                            var cyclingFound = false;
                            AddPostRules(rule, rulesList, ref includePostRules, ref postRunRules, true, ref cyclingFound);
                            if (postRunRules.Count > 0)
                            {
                                foreach (PostRunItem erpItem in postRunRules)
                                {
                                    // Any rule reachable as a post-run target of a PowerShell rule
                                    // is kept out of the subscriber's schedule; Contains keeps the
                                    // list free of duplicates.
                                    if (!skipRules.Contains(erpItem.Rule.RuleId)) skipRules.Add(erpItem.Rule.RuleId);
                                }
                            }
                        }
                    }
                }

                PolicyManagerWindowsService.GetLog().Trace("Add rule(s) to planer. Count:  {0}",  withSchedule.Count());
                foreach (var policyRule in withSchedule)
                {
                    if (replicationRole == ReplicationRoleEnum.Subscriber && skipRules.Contains(policyRule.RuleId))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[Rule Skiped on Subscriber] Id:{0}, Name:{1}, Description:{2}, Enabled:{3}",
                           policyRule.RuleId.ToString(), policyRule.Name, policyRule.Description, policyRule.Enabled);
                    }
                    else
                    {
                        // Each planned rule becomes a PolicyTask tagged with the policy-service
                        // initiator.
                        this._planner.AddObject(new PolicyTask(policyRule, true, Resource.Initiator_PolicyService));
                        PolicyManagerWindowsService.GetLog().Trace("[Rule] Id:{0}, Name:{1}, Description:{2}, Enabled:{3}",
                        policyRule.RuleId.ToString(), policyRule.Name, policyRule.Description, policyRule.Enabled);
                    }
                }

                // Groups are planned whenever they are enabled and scheduled; the subscriber skip
                // list is not applied to them.
                var withScheduleGroups = GetGroupsList().Where(z => z.Schedule != null && z.Enabled).ToList();
                PolicyManagerWindowsService.GetLog().Trace("Add group(s) to planer. Count: {0}", withScheduleGroups.Count());
                foreach (var policyPolicy in withScheduleGroups)
                {
                    this._planner.AddObject(new PolicyTask(policyPolicy, true, Resource.Initiator_PolicyService));
                    PolicyManagerWindowsService.GetLog().Trace("[Group] Id:{0}, Name:{1}, Description:{2}, Enabled:{3}",
                        policyPolicy.RuleId.ToString(), policyPolicy.Name, policyPolicy.Description, policyPolicy.Enabled);
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("UpdatePlanner<<");
        }

        /// <summary>
        /// Saves the group as XML, then rebuilds the whole planner so a changed schedule or enabled
        /// flag takes effect. The rebuild runs even when the database update returns false, and
        /// that result is passed back unchanged.
        /// </summary>
        public bool UpdateGroup(PolicyRule policyRule)
        {
            var res =_dbManager.UpdateGroup(policyRule.RuleId.ToString(), policyRule.ToXml(false));
            UpdatePlanner();
            return res;
        }
        #endregion public methods

        #region private methods
        /// <summary>
        /// Any result other than Completed or Failed maps to the not-configured text.
        /// </summary>
        private static string MailEnumToString(MailSendResultEnum result)
        {
            if (result == MailSendResultEnum.Completed)
            {
                return Resource.MailEnum_Completed;
            }

            if (result == MailSendResultEnum.Failed)
            {
                return Resource.MailEnum_Failed;
            }
            return Resource.MailEnum_Notconfigured;
        }

        /// <summary>
        /// Builds a map from extension module ID to the set of command IDs a rule uses that are not
        /// enabled in freeware mode. Preview mode checks only query and pre commands; otherwise
        /// action, post and both web form collections are checked too. If an exception occurs it is
        /// logged, and the map keeps whatever was gathered before the failure. For example, two
        /// query commands both using module "A" command "c1" plus one using "c2" give {A: {c1, c2}}
        /// when neither command is freeware-enabled.
        /// </summary>
        static public void GetLicensedExtensionCommands(List<PmExtension> pmExtModules, PSQueryPolicyRule retPolicy, out Dictionary<string, HashSet<string>> usedExtensions, bool preview = false)
        {
            usedExtensions = new Dictionary<string, HashSet<string>>() ;
            
            PolicyManagerWindowsService.GetLog().Trace("GetLicensedExtensionCommands>>");
            try
            {
                List<CmdLetCommand[]> cmdCommands;
                if (preview)
                {
                    cmdCommands = new List<CmdLetCommand[]>();
                    // Null collections become empty arrays, so the loop below never needs a null
                    // check on a collection.
                    cmdCommands.Add(retPolicy.QueryCommands != null ? retPolicy.QueryCommands.ToArray() : new CmdLetCommand[0]);
                    cmdCommands.Add(retPolicy.PreCommands != null ? retPolicy.PreCommands.ToArray() : new CmdLetCommand[0]);
                }
                else
                {
                    cmdCommands = new List<CmdLetCommand[]>();
                    cmdCommands.Add(retPolicy.QueryCommands != null ? retPolicy.QueryCommands.ToArray() : new CmdLetCommand[0]);
                    cmdCommands.Add(retPolicy.ActionCommands != null ? retPolicy.ActionCommands.ToArray() : new CmdLetCommand[0]);
                    cmdCommands.Add(retPolicy.PreCommands != null ? retPolicy.PreCommands.ToArray() : new CmdLetCommand[0]);
                    cmdCommands.Add(retPolicy.PostCommands != null ? retPolicy.PostCommands.ToArray() : new CmdLetCommand[0]);
                    cmdCommands.Add(retPolicy.WebFormDefinition != null && retPolicy.WebFormDefinition.GetObjectPropertiesCommands != null ? retPolicy.WebFormDefinition.GetObjectPropertiesCommands.ToArray() : new CmdLetCommand[0]);
                    cmdCommands.Add(retPolicy.WebFormDefinition != null && retPolicy.WebFormDefinition.ValidateCommands != null ? retPolicy.WebFormDefinition.ValidateCommands.ToArray() : new CmdLetCommand[0]);
                }

                foreach (CmdLetCommand[] cmdColl in cmdCommands)
                {
                    if (cmdColl != null && cmdColl.Length > 0)
                    {
                        foreach (var cmd in cmdColl)
                        {
                            // Commands without an extension module ID are plain PowerShell
                            // commands and are never counted.
                            if (!String.IsNullOrWhiteSpace(cmd.ExtModuleID))
                            {
                                // Module and command IDs are matched ordinally, so case must match
                                // exactly; the first matching module wins.
                                var module = pmExtModules.Find(e => string.CompareOrdinal(e.Id, cmd.ExtModuleID) == 0);
                                if (module != null && module.Commands != null && module.Commands.Count > 0)
                                {
                                    // A command flagged EnabledInFreeWareMode is left out of the
                                    // map.
                                    var command = module.Commands.Find(com => string.CompareOrdinal(com.Id, cmd.ExtCommandID) == 0 && com.EnabledInFreeWareMode == false);
                                    if (command != null)
                                    {
                                        // The set for a module is created on first use; the
                                        // HashSet absorbs repeated uses of the same command.
                                        if (!usedExtensions.ContainsKey(cmd.ExtModuleID))
                                        {
                                            usedExtensions[cmd.ExtModuleID] = new HashSet<string>();
                                        }
                                        usedExtensions[cmd.ExtModuleID].Add(cmd.ExtCommandID);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetLicensedExtensionCommands>>");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetLicensedExtensionCommands<<");
        }

        /// <summary>
        /// OrderBy is stable, so names of equal length keep their input order. Example: {"AB", "A",
        /// "ABC"} yields "A", "AB", "ABC".
        /// </summary>
        static IEnumerable<string> SortByLength(IEnumerable<string> e)
        {
            return e.OrderBy(s => s.Length);
        }

        /// <summary>
        /// Collects the PowerShell module names used by all policies into a case-insensitive set,
        /// so "ActiveDirectory" and "activedirectory" count once. Query rules are scanned directly;
        /// group rules are first wrapped in a temporary query rule; other policy types are skipped.
        /// An exception is logged, and the set keeps what was gathered up to that point.
        /// </summary>
        static public void UsedAllPsModules(List<PolicyRule> allPolicies, out HashSet<string> modules)
        {
            modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                
                foreach (var p in allPolicies)
                {
                    var retPolicy = p as PSQueryPolicyRule;
                    if (retPolicy == null)
                    {
                        var policyGroup = p as PSGroupPolicyRule;
                        if (policyGroup == null) continue;

                        // For a group, only membership rules of type Delegate or LadpQuery
                        // contribute query commands. A command carrying the group's
                        // TargetExtension as its extension ID is appended so all commands go
                        // through the same scan as a query rule.
                        List<CmdLetCommand> rr = new List<CmdLetCommand>();
                        foreach (var msRule in policyGroup.MembershipRules)
                        {
                            if(msRule.Type == MembershipTypenum.Delegate || msRule.Type == MembershipTypenum.LadpQuery)
                                rr.AddRange(msRule.RuleQueryCommands);
                        }
                        var cmd = new CmdLetCommand()
                        {
                            ExtModuleID =  policyGroup.TargetExtension
                        };
                        rr.Add(cmd);

                        retPolicy = new PSQueryPolicyRule()
                        {
                            QueryCommands = new List<CmdLetCommand>(rr)
                        };
                    }


                    foreach (CmdLetCommand[] cmdColl in new List<CmdLetCommand[]> { retPolicy.QueryCommands != null ? retPolicy.QueryCommands.ToArray() : new CmdLetCommand[0],
                retPolicy.ActionCommands != null ? retPolicy.ActionCommands.ToArray() : new CmdLetCommand[0],
                retPolicy.PreCommands != null ? retPolicy.PreCommands.ToArray() : new CmdLetCommand[0],
                retPolicy.PostCommands != null ? retPolicy.PostCommands.ToArray() : new CmdLetCommand[0],
                retPolicy.WebFormDefinition != null && retPolicy.WebFormDefinition.GetObjectPropertiesCommands != null ? retPolicy.WebFormDefinition.GetObjectPropertiesCommands.ToArray() : new CmdLetCommand[0],
                retPolicy.WebFormDefinition != null && retPolicy.WebFormDefinition.ValidateCommands != null ? retPolicy.WebFormDefinition.ValidateCommands.ToArray() : new CmdLetCommand[0]})
                    {
                        if (cmdColl != null && cmdColl.Length > 0)
                        {
                            foreach (var cmd in cmdColl)
                            {
                                // Module names starting with "tmp_" are left out, along with empty
                                // or whitespace names.
                                if (!String.IsNullOrWhiteSpace(cmd.Module) && !cmd.Module.StartsWith("tmp_"))
                                {
                                    modules.Add(cmd.Module);
                                }
                            }
                        }
                    }
                }

                if (modules.Count > 0)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[UsedAllPsModules]Required modules:{0}", String.Join(",", modules.ToArray()));
                }

                
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UsedAllPsModules>>");
            }

            
        }

        /// <summary>
        /// Collects the distinct extension module IDs referenced by the rule's query, action, pre
        /// and post commands. The two web form collections are included only when includeWebSection
        /// is true. Unlike the methods above, there is no try/catch, so an exception reaches the
        /// caller.
        /// </summary>
        static public void UsedInRules(PSQueryPolicyRule retPolicy, List<PmExtension> pmExtModules, bool includeWebSection, out HashSet<string> usedExtensions)
        {
            usedExtensions = new HashSet<string>();

            foreach (CmdLetCommand[] cmdColl in new List<CmdLetCommand[]> { retPolicy.QueryCommands != null ? retPolicy.QueryCommands.ToArray() : new CmdLetCommand[0],
                retPolicy.ActionCommands != null ? retPolicy.ActionCommands.ToArray() : new CmdLetCommand[0],
                retPolicy.PreCommands != null ? retPolicy.PreCommands.ToArray() : new CmdLetCommand[0],
                retPolicy.PostCommands != null ? retPolicy.PostCommands.ToArray() : new CmdLetCommand[0],
                includeWebSection && retPolicy.WebFormDefinition != null && retPolicy.WebFormDefinition.GetObjectPropertiesCommands != null ? retPolicy.WebFormDefinition.GetObjectPropertiesCommands.ToArray() : new CmdLetCommand[0],
                includeWebSection && retPolicy.WebFormDefinition != null && retPolicy.WebFormDefinition.ValidateCommands != null ? retPolicy.WebFormDefinition.ValidateCommands.ToArray() : new CmdLetCommand[0]})
            {
                if (cmdColl != null && cmdColl.Length > 0)
                {
                    foreach (var cmd in cmdColl)
                    {
                        if (!String.IsNullOrWhiteSpace(cmd.ExtModuleID))
                        {
                            usedExtensions.Add(cmd.ExtModuleID);
                        }
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("UsedInRules<<");
        }

        /// <summary>
        /// Prepares a PowerShell session by allowing script execution for the current process, then
        /// imports each module in order of name length. Modules listed in ExcludeImportModules are
        /// skipped. Import errors are only logged: a failing module never stops the ones after it,
        /// and the method never throws to its caller.
        /// </summary>
        static public void ImportModules(PowerShell ps, HashSet<string> modules)
        {
            PolicyManagerWindowsService.GetLog().Trace("ImportModules>>");

            try
            {
                if (modules.Count > 0)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Required modules:{0}", String.Join(",", modules.ToArray()));
                }

                ps.AddScript("Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process -Force").Invoke();
                // The pending Set-ExecutionPolicy command is cleared so a later Invoke does not
                // run it again.
                ps.Commands.Clear();

                foreach (var mdl in SortByLength(modules))
                {
                    try
                    {
                        if (ExcludeImportModules.Contains<string>(mdl))
                        {
                            PolicyManagerWindowsService.GetLog().Trace("ImportModule:{0} - Ignore", mdl);
                            continue;
                        }

                        PolicyManagerWindowsService.GetLog().Trace("ImportModule:{0}", mdl);

                        // Commands and the error stream are reset before each import, so the
                        // errors read afterwards belong only to this module.
                        ps.Commands.Clear();
                        if (ps.Streams.Error != null)
                        {
                            ps.Streams.Error.Clear();
                        }
                        ps.AddCommand("Import-Module");
                        ps.AddArgument(mdl);
                        ps.Invoke();

                        // Import-Module failures usually appear as records in the error stream
                        // rather than as exceptions, so the stream is checked after each call.
                        var err = ps.Streams.Error;
                        if (err != null && err.Count > 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (var e in err)
                            {
                                sb.AppendLine(e.ToString());
                            }
                            PolicyManagerWindowsService.GetLog().Trace("ImportModule:{0} - Error:{1}", mdl, sb.ToString());
                        }
                        else
                        {
                            PolicyManagerWindowsService.GetLog().Trace("ImportModule:{0} - No Error", mdl);
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "ImportModule");
                    }
                }
                
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "ImportModules>>");
            }

            PolicyManagerWindowsService.GetLog().Trace("ImportModules<<");
        }

        /// <summary>
        /// Appends to postRunRules, depth first, the rules named by a PowerShell rule's
        /// RelatedRulesToRun. Each entry's CyverexRunRuleId parameter holds XML whose
        /// RunRuleSection element carries the target rule's GUID in an Id attribute. The caller's
        /// alreadyAdded set is only read: work goes into two copies. cycligCheck is the snapshot
        /// used to detect cycles, and workingOnlyCopy grows and is handed to deeper calls. Trace:
        /// caller seeds {A}; A names B, B is not in {A}, so B is added and the call recurses with
        /// {A, B}; B names A, A is found, cyclingFound becomes true and A is skipped.
        /// </summary>
        static public void AddPostRules(PolicyRule srcRule, List<Cyverex.PolicyManager.Common.PolicyRule> allRules,
            ref HashSet<Guid> alreadyAdded, ref ArrayList postRunRules, bool isRecursive, ref bool cyclingFound)
        {
            HashSet<Guid> cycligCheck = new HashSet<Guid>(alreadyAdded);
            HashSet<Guid> workingOnlyCopy = new HashSet<Guid>(alreadyAdded);

            // Rules that are not PowerShell rules have no post-run rules and add nothing.
            if (srcRule.RuleType == Cyverex.PolicyManager.Common.RuleTypeEnum.PowerShell)
            {
                var retPolicy = srcRule as PSQueryPolicyRule;
                if (retPolicy == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("srcRule as PSQueryPolicyRule == null");
                    return;
                }

                if (retPolicy.RelatedRulesToRun != null && retPolicy.RelatedRulesToRun.Any())
                {
                    foreach (var cmd in retPolicy.RelatedRulesToRun)
                    {
                        // Errors are caught per entry, so malformed XML or an Id that Guid.Parse
                        // rejects only skips that entry and the rest still run.
                        try
                        {
                            PolicyManagerWindowsService.GetLog().Trace("cmd.ID:{0}", cmd.ExtCommandID);
                            var bhv = BehaviorManager.GetBehavior(cmd);

                            // Entries without parameters, or without a non-blank run-rule
                            // parameter (name matched case-insensitively), are skipped.
                            if (cmd.Parameters == null || cmd.Parameters.Count == 0) continue;

                            var runRuleId = cmd.Parameters.Find(f => String.Compare(f.ParamName, CyverexRunRuleId, StringComparison.OrdinalIgnoreCase) == 0);
                            if (runRuleId == null || String.IsNullOrWhiteSpace(runRuleId.Value)) continue;

                            using (var cmdreader = XmlReader.Create(new System.IO.StringReader(runRuleId.Value)))
                            {
                                // The reader moves to the first RunRuleSection element, positions
                                // on its Id attribute and reads that attribute's text.
                                cmdreader.ReadToFollowing("RunRuleSection");
                                cmdreader.MoveToAttribute("Id");
                                string ruleIdValue = cmdreader.ReadContentAsString();

                                PolicyManagerWindowsService.GetLog().Trace("RuleID: {0}", ruleIdValue);
                                Guid ruleID = Guid.Parse(ruleIdValue);
                                // Only IDs already present on entry count as a cycle. An ID added
                                // earlier in this same loop is not in this snapshot.
                                if (cycligCheck.Contains(ruleID))
                                {
                                    cyclingFound = true;
                                    PolicyManagerWindowsService.GetLog().Error("Cycling Found - RuleID: {0}", ruleID);
                                    continue;
                                }

                                // A target ID that matches no known rule is logged and skipped
                                // rather than treated as an error.
                                var pRule = allRules.Where(f => f.RuleId == ruleID).FirstOrDefault();
                                if (pRule == null)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("pRule == null ID:{0}", ruleIdValue);
                                    continue;
                                }

                                workingOnlyCopy.Add(ruleID);
                                // The behavior taken from the command travels with the rule. With
                                // isRecursive, the target's own post-run rules are appended right
                                // after it, so the list reads in depth-first order.
                                postRunRules.Add(new PostRunItem { Rule = pRule, Behaviour = bhv });
                                if (isRecursive)
                                {
                                    AddPostRules(pRule, allRules, ref workingOnlyCopy, ref postRunRules, true, ref cyclingFound);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "AddPostRules|");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the run context's task into a PolicyTaskInfo for DoJob. The access list is
        /// rebuilt from its individual fields. Attribute policies are serialized to XML only when
        /// addAttributePolicyForACheck is true.
        /// </summary>
        public static PolicyTaskInfo FromPolicyRunContext(PolicyRunContext context, bool addAttributePolicyForACheck = false)
        {
            RolesAccessList rali = null;
            if (context.Task.ExecutionOpContext != null && context.Task.ExecutionOpContext.AccessList != null)
            {
                rali = new RolesAccessList()
                {
                    RoleType = context.Task.ExecutionOpContext.AccessList.RoleType,
                    AllowedExtensions = context.Task.ExecutionOpContext.AccessList.AllowedExtensions,
                    AllowedRules = context.Task.ExecutionOpContext.AccessList.AllowedRules,
                    AllowedRulesRestrcitions = context.Task.ExecutionOpContext.AccessList.AllowedRulesRestrcitions,
                    ScopeRecordsInfo = context.Task.ExecutionOpContext.AccessList.ScopeRecordsInfo
                };

                if (addAttributePolicyForACheck && context.Task.ExecutionOpContext.AccessList.AttributePolicies != null)
                {
                    rali.AttributePolicyForAccessCheck = context.Task.ExecutionOpContext.AccessList.AttributePolicies.ToXml(false);
                }
            }

            // The initiator's IP address is replaced by the "WebClientIpAddress" task parameter
            // when that parameter is present.
            string ipAddress = string.Empty;
            if (context.Task != null && context.Task.ExecutionOpContext != null)
            {
                ipAddress = context.Task.ExecutionOpContext.InitiatorIpAddress;

                if (context.Task.Parameters != null && context.Task.Parameters.Count > 0)
                {
                    var val = context.Task.Parameters.Find(z => z.Id == "WebClientIpAddress");
                    if (val != null)
                    {
                        ipAddress = val.Val;
                    }
                }
            }

            return new PolicyTaskInfo()
            {
                ExecutionRunId = context.ExecutionRunId,
                AsyncId = context.Task.AsyncId,
                ParamGuid = (context.Task.Param != null && context.Task.Param is Guid && ((Guid)context.Task.Param) != Guid.Empty ? (Guid)context.Task.Param : Guid.Empty),
                ParamList = (context.Task.Param != null && context.Task.Param is List<CmdLetCommand> && ((List<CmdLetCommand>)context.Task.Param).Any() ? (List<CmdLetCommand>)context.Task.Param : null),
                Initiator = context.Task.Initiator,
                OnSchedule = context.Task.OnSchedule,
                Parameters = context.Task.Parameters,
                ExecutionContext = context.Task.ExecutionContext,
                ExecutionOpContext = context.Task.ExecutionOpContext == null ? null : new ExecutionOperationContextInfo()
                {
                    InitiatorSid = context.Task.ExecutionOpContext.InitiatorSid,
                    InitiatorObjectId = context.Task.ExecutionOpContext.InitiatorObjectId,
                    AccessList = rali,
                    InitiatorName = context.Task.ExecutionOpContext.InitiatorName,
                    InitiatorIpAddress = ipAddress,
                    SignInMethod = context.Task.ExecutionOpContext.GetSignInMethod(),
                    
                },
                MapRuleToScope = context.Task.MapRuleToScope,
                Rule = context.Task.Rule == null ? Guid.Empty : context.Task.Rule.RuleId
            };
        }
        /// <summary>
        /// Thread entry point for a background web command. The input must be a PolicyRunContext.
        /// The outcome, success or error, is stored as an AsyncWebResult under the task's AsyncId,
        /// where CheckAsyncOps can collect it.
        /// </summary>
        private static void MainWebCommandExecutionProcessVoid(object input)
        {
            PolicyRunContext rc = (PolicyRunContext)input;
            Guid aId = Guid.Parse(rc.Task.AsyncId);

            try
            {
                var awr = new AsyncWebResult() { StartedAt = DateTime.Now, AsyncId = rc.Task.AsyncId};
                try
                {
                    var sar = rc.RuleManager.PsSessionManager.DoJob(ActionCommandEnum.WebCommand, FromPolicyRunContext(rc));
                    // A missing result, or a result without WebCommandResults, is stored as an
                    // error with an empty JSON array, so a poller always gets a reply for its ID.
                    awr.OpResult = sar != null && sar.WebCommandResults != null
                        ? sar.WebCommandResults
                        : new WebCommandResults { AsyncId = rc.Task.AsyncId, Message = "Error", OperationStatus = OperationStatusEnum.Error, JsonResultData = "[]" };
                }
                catch (Exception ex)
                {
                    // An exception is written to the event log with ID 6204 and stored as an error
                    // result that carries the exception message.
                    PolicyManagerWindowsService.WriteEventLog("Cayosoft Administration Service encountered a system error.\nError message:\n{0}", 6204, EventLogEntryType.Error, ex.Message);
                    PolicyManagerWindowsService.GetLog().Trace(ex, "MainWebCommandExecutionProcessVoid<<");
                    awr.OpResult = new WebCommandResults { AsyncId = rc.Task.AsyncId, Message = ex.Message, OperationStatus = OperationStatusEnum.Error, JsonResultData = "[]" };
                }

                awr.FinishedAt = DateTime.Now;

                // The shared result list is only changed under _syncAsyncWebOp. Expired results
                // are pruned after each addition.
                lock (_syncAsyncWebOp)
                {
                    rc.RuleManager.AsyncWebResults.Add(awr);
                }
                rc.RuleManager.RemoveExpiredAsyncOp();
            }
            finally
            {
                // The run ID is removed from CurrentRunningRulesInfo in finally, so it is cleared
                // whether the job succeeded or failed.
                lock (CurrentRunningRulesInfo)
                {
                    if (CurrentRunningRulesInfo.ContainsKey(rc.ExecutionRunId))
                    {
                        CurrentRunningRulesInfo.Remove(rc.ExecutionRunId);
                    }
                }
            }
        }

        /// <summary>
        /// Drops stored results that finished two or more hours ago. Example: a result finished at
        /// 10:00 is removed by any call made at 12:00 or later.
        /// </summary>
        public void RemoveExpiredAsyncOp()
        {
            var dtCheck = DateTime.Now.AddHours(-2);
            lock (_syncAsyncWebOp)
            {
                AsyncWebResults.RemoveAll(ao => ao.FinishedAt <= dtCheck);
            }
        }

        /// <summary>
        /// Takes IDs separated by _splitAsync, strips surrounding double quotes and matches them
        /// case-insensitively. Each found result is returned and removed, so it is handed out only
        /// once. Unknown or not-yet-finished IDs are left out of the list. Blank input returns null
        /// rather than an empty list.
        /// </summary>
        public List<WebCommandResults> CheckAsyncOps(string asyncIds)
        {
            if (String.IsNullOrWhiteSpace(asyncIds)) return null;

            var arrIds = asyncIds.Split(_splitAsync);
            List<WebCommandResults> retVal = new List<WebCommandResults>();
            lock (_syncAsyncWebOp)
            {
                foreach (var asId in arrIds)
                {
                    var pId = asId.Trim(new char[] { '"' });
                    var ar = AsyncWebResults.Find(z => String.Compare(z.AsyncId, pId, StringComparison.OrdinalIgnoreCase) == 0);

                    if (ar != null)
                    {
                        // The stored AsyncId is copied onto the result so the caller can match
                        // each returned result to its request.
                        ar.OpResult.AsyncId = ar.AsyncId;
                        retVal.Add(ar.OpResult);
                        AsyncWebResults.Remove(ar);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Runs a web command synchronously and returns its result. Unlike the background variant,
        /// exceptions from DoJob reach the caller, and the fallback error result carries no
        /// AsyncId.
        /// </summary>
        private static WebCommandResults MainWebCommandExecutionProcess(object input)
        {
            PolicyRunContext rc = (PolicyRunContext)input;
            var res = rc.RuleManager.PsSessionManager.DoJob(ActionCommandEnum.WebCommand, FromPolicyRunContext(rc));
            if (res != null && res.WebCommandResults != null)
            {
                return res.WebCommandResults;
            }

            return new WebCommandResults { Message = "Error", OperationStatus = OperationStatusEnum.Error, JsonResultData = "[]" };
        }
        #endregion private methods

    }
}
