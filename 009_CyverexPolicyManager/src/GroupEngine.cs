/*
 * Runs group-membership rules in a PowerShell runspace and records each run as a RunHistoryRecord.
 * GroupMainExecutionProcess and the preview entry points pass work to the session manager's DoJob,
 * and GroupMainExecutionProcessOperation picks the restricted-group, family-group or dynamic-group
 * path. Dynamic and restricted runs follow the same steps: check the licence and disabled
 * extensions, seed runspace variables, build the desired or eligible member set with
 * BuildMembershipList, read current membership, apply the difference through extension functions
 * named in session.FixedNames, run post actions and save the record. Preview methods reuse the
 * builder without changing any group. One PowerShell object serves every call, so Commands is
 * cleared before each command added here.
 */
using System;
using System.Diagnostics;
using System.Text;
using Cyverex.PolicyManager.Common;
using System.Collections;
using System.Collections.Generic;
using Cyverex.PolicyManager.Groups;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using CPSPsHost = Cyverex.PolicyManager.CPSHost;


namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Holds only static members and keeps no instance state. Shared values live in the static
    /// tables below, in the PowerShell runspace passed from call to call, or in RuleManager's
    /// shared collections.
    /// </summary>
    internal class GroupEngine
    {
        /// <summary>
        /// Takes an untyped argument and casts it to PolicyRunContext before the try, so a wrong
        /// argument type throws without reaching the finally block. The work runs through DoJob
        /// with the GroupMainExecutionProcessOperation action. Failures are reported and traced
        /// here and are not rethrown to the caller.
        /// </summary>
        public static void GroupMainExecutionProcess(object input)
        {
            PolicyManagerWindowsService.GetLog().Trace("GroupMainExecutionProcess>>");
            var runContext = (PolicyRunContext)input;
            try
            {
                // Power Shell Session
                runContext.RuleManager.PsSessionManager.DoJob(ActionCommandEnum.GroupMainExecutionProcessOperation, RuleManager.FromPolicyRunContext(runContext));
            }
            catch (Exception e)
            {
                // Only the exception message goes into the event entry (ID 6204); the full
                // exception, with its stack, goes to the trace log on the next call.
                PolicyManagerWindowsService.WriteEventLog(
                    "Daltator Administration Service encountered a system error.\n" +
                    "Error message:\n" + "{0}",
                    6204, EventLogEntryType.Error, e.Message);

                PolicyManagerWindowsService.GetLog().Trace(e, "GroupMainExecutionProcess<<");
            }
            finally
            {
                // The run ID is removed under the same lock other code takes on
                // CurrentRunningRulesInfo. This marks the run as finished whether DoJob succeeded
                // or threw, and an ID that is already gone is tolerated.
                lock (RuleManager.CurrentRunningRulesInfo)
                {
                    if (RuleManager.CurrentRunningRulesInfo.ContainsKey(runContext.ExecutionRunId))
                        RuleManager.CurrentRunningRulesInfo.Remove(runContext.ExecutionRunId);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("GroupMainExecutionProcess<<");
        }

        /// <summary>
        /// Parameter names copied into the run-history snapshot of query rules
        /// (DgConfigurationInfo); any other parameter is left out. The lookup uses LINQ Contains on
        /// an array, which compares with default, case-sensitive string equality, so "searchbase"
        /// would not match.
        /// </summary>
        static string[] SupportedRhParams = new string[] { "SearchBase", "Filter", "Server", "LDAPFilter", "TimeSpan", "Identity", "Recursive" };
        /// <summary>
        /// Subset of SupportedRhParams whose values GetRhParamValue passes through
        /// EvaluateExpression before recording. The history then shows the evaluated value instead
        /// of the raw parameter text. The match is case-sensitive, as above.
        /// </summary>
        static string[] EvaluateRhParams = new string[] { "SearchBase", "Filter", "Server" };

        /// <summary>
        /// Scope Run History Support
        /// 
        /// Cmdlet = parameters[]
        /// </summary>
        private static Dictionary<string, string[]> ScopeCommandsMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "AD.GetADUserDG", new[] {"SearchBase","Identity"} },
            { "AD.GetExpiringUser", new[] {"SearchBase"}  },
            { "AD.GetADUserPwdNReq", new[] {"SearchBase"}  },
            { "AD.GetADUsers.Subordinates", new[] {"Identity"}  },
            { "AD.GetUserWithExpiredPwd", new[] {"SearchBase","Identity"} },

            { "AD.GetADGroupDG", new[] {"SearchBase"} },
            { "AD.GetADDistributionGroup", new[] {"SearchBase"}  },
            { "AD.GetADSecurityGroup", new[] {"SearchBase"}  },
            { "AD.GetADGroup.Members", new[] {"Identity"}  },
            { "AD.GetADGroup.MembersLargegroups", new[] {"InputObject"}  },

            { "AD.GetADContactDG", new[] {"SearchBase"} },
            { "AD.GetADComputerDG", new[] {"SearchBase"} },
            { "AD.GetADObjectDG", new[] {"SearchBase"} },
            { "AD.GetADObjectByCSVDG", new[] {"Scope"} },
            { "AD.GetADObjectBySQLTableDG", new[] {"Scope"} },
            { "AD.GetADObjectByOracleTableDG", new[] {"Scope"} },

            { "Office365Ext.GetADGroupMembersWhereDG", new[] {"InputObject"} },
        };

        /// <summary>
        /// Returns the text to record for one query parameter. For SearchBase, Filter or Server the
        /// value is evaluated in the given runspace, so the result depends on variables set there
        /// at dump time. Every other name is returned unchanged. Example: an Identity value is
        /// stored verbatim, while a Server value is stored as whatever EvaluateExpression yields.
        /// </summary>
        public static string GetRhParamValue(PowerShell ps, string paramName, string paramValue)
        {
            if (EvaluateRhParams.Contains(paramName))
            {
                return CPSPsHost.EvaluateExpression(ps, paramValue);
            }

            return paramValue;
        }

        /// <summary>
        /// Picks the run path for one rule. The rule is looked up by ID, and the mode flags are
        /// read only when it is a PSGroupPolicyRule. Restriction mode is tested first, so a rule
        /// with both RestrictionRuleMode and FamilyGroupsRuleMode set runs as a restricted group. A
        /// missing rule, or one of another class, falls through to the dynamic-group path, which
        /// then throws or records the error.
        /// </summary>
        public static RunHistoryRecord GroupMainExecutionProcessOperation(PSGenericSession session, PolicyTaskInfo input)
        {
            var group = session.DbManager.GetGroupsObj().Find(x => x.RuleId == input.Rule) as PSGroupPolicyRule;

            if (group != null)
            {
                if (group.RestrictionRuleMode)
                    return GroupMainExecutionProcessOperationRestrict(session, input);

                if (group.FamilyGroupsRuleMode)
                    return FamilyGroups.GroupEngineFGs.GroupMainExecutionProcessOperationFamily(session, input, group);
            }

            return GroupMainExecutionProcessOperationDG(session, input);
        }

        /// <summary>
        /// Runs one dynamic-group rule and returns the saved RunHistoryRecord. A rule missing from
        /// the database throws before any record exists. After the record is built, failures in the
        /// main block are caught and stored as an Error result, and the record is saved either way.
        /// The order is fixed: validation and licensing, runspace setup, desired versus current
        /// membership, applying the difference, optional note and info updates, post actions, then
        /// persistence and the completion event.
        /// </summary>
        public static RunHistoryRecord GroupMainExecutionProcessOperationDG(PSGenericSession session, PolicyTaskInfo input)
        {
            PolicyManagerWindowsService.GetLog().Trace("GroupMainExecutionProcessOperationDG>>");

            RunHistoryRecord rhr = null;
            var ps = session.GetPowerShell();
            // Stays false until GetModules has returned inside the try. Together with extensions
            // it decides later whether post actions run. Post actions therefore still run after a
            // membership failure, but not when the rule type check or module loading failed.
            var licenseValid = false;
            var extensions = default(List<PmExtension>);

            var retPolicy = default(PolicyRule);

            // Looks up the rule by ID in the groups collection, accepting any PolicyRule; the
            // rule-type and class checks follow inside the try, where their failures become an
            // Error record.
            retPolicy = session.DbManager.GetGroupsObj().Find(x => x.RuleId == input.Rule);
            if (retPolicy == null)
                throw new Exception("Group not found");

            // The record starts with zero counters and empty lists so every later step can append
            // without null checks. IsGPR true and IsResG false mark it as a dynamic-group record,
            // unlike the restricted-group record built further down.
            rhr = new RunHistoryRecord
            {
                RecordId = Guid.NewGuid(),
                StartDateUtc = DateTime.UtcNow,
                Initiator = input.Initiator,
                ExecutionType = input.OnSchedule ? ExecutionTypeEnum.OnSchedule : ExecutionTypeEnum.Manual, // We consider runbook executions manual too.
                RuleId = retPolicy.RuleId,
                RuleName = retPolicy.Name,
                ObjectsFound = 0,
                ObjectsErrors = 0,
                IsGPR = true,
                IsResG = false,
                MembersAdded = 0,
                MembersRemoved = 0,
                MembersAddedErrors = new List<string>(),
                MembersRemovedErrors = new List<string>(),
                BuildMembershipErrors = new List<string>(),
                DetailsRecords = new List<OpDetails>(),
                MembersAddedList = new List<RhMemberRecord>(),
                MembersRemovedList = new List<RhMemberRecord>(),
                Comments = string.Empty,
                SignInMethod = input.ExecutionOpContext?.SignInMethod,
            };

            // Start event with ID 6217; the matching completion event written at the end of this
            // method uses 6227.
            EventLog.WriteEntry(PolicyManagerWindowsService._eventSource,
                string.Format("Dynamic Group membership calculation started.\nDynamic Group name: {0}"
                + "\nDynamic Group rule ID: {1}", retPolicy.Name, retPolicy.RuleId),
                EventLogEntryType.Information, 6217);


            // RunGroupId is copied only when the caller supplied a non-empty one; otherwise the
            // record keeps its default.
            if (input.RunGroupId != Guid.Empty)
            {
                rhr.RunGroupId = input.RunGroupId;
            }

            // IDs the extension reports as actually added or removed. They stay null when nothing
            // changed, when the incremental path was not taken, or when the run failed first, and
            // ProcessPostCommandsDG treats null as no entries.
            List<string> added = null;
            List<string> removed = null;

            // Planned additions and removals keyed by member ID, case-insensitively. They are
            // declared outside the try so post actions can still read whatever was filled in
            // before a failure. StoreProperties and ProcessPostCommandsDG look up reported IDs
            // here to reach the full objects.
            var addedSetToProcess = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);     // Groupmembers to Add including Postcommands results
            var removedSetToProcess = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);   // Groupmembers to Remove including Postcommands results

            try
            {
                // Only Group rules are accepted. Any other RuleType becomes an Error record
                // through the outer catch, and because licenseValid is still false no post actions
                // run.
                if (retPolicy.RuleType != RuleTypeEnum.Group)
                    throw new Exception("Group rule required.");
                if (retPolicy is PSGroupPolicyRule)
                {
                    /* This hashtable is used to store all object, used by custom scripts */
                    var globalHashTable = new System.Collections.Hashtable();

                    // Loaded before licenseValid is set, so a failure while loading modules leaves
                    // post actions disabled for this run.
                    extensions = session.GetModules();

                    licenseValid = true;

                    var retPolicy2 = (PSGroupPolicyRule)retPolicy;

                    // A rule without membership rules cannot produce a desired set, so it is
                    // rejected before any runspace work. An empty list is treated the same as
                    // null.
                    if (retPolicy2.MembershipRules == null || !retPolicy2.MembershipRules.Any())
                        throw new Exception(Resource.Error_MembershipCmdletwasntspecified);
                    // hasPostCmds later tells StoreProperties to add report fields to
                    // changed-member objects for the post actions. storeChangeHisotry controls
                    // both the member lists kept in the record and the Update-ChangeHistory call.
                    var hasPostCmds = retPolicy2.PostCommands != null && retPolicy2.PostCommands.Count > 0;
                    var storeChangeHisotry = retPolicy2.SaveChangeHistory;
                    // Extension IDs are compared here with exact, case-sensitive equality, while
                    // the extension lookup in the main block ignores case.
                    var isADExt = retPolicy2.TargetExtension == "PM.Ext.AD";
                    var isOffice365 = retPolicy2.TargetExtension == "Office365Ext";

                    try
                    {
                        // Gathers every command the rule can run, meaning include and exclude
                        // queries plus post commands. An empty command naming only the target
                        // extension is added so that UsedInRules reports the target extension as
                        // used even when no query references it. Object-list rules add nothing
                        // here because they run through the extension's lookup function and not
                        // through a cmdlet.
                        var cmdLets = new List<CmdLetCommand>();
                        foreach (var group in retPolicy2.MembershipRules)
                        {
                            if (group.Type == MembershipTypenum.IncludeQuery || group.Type == MembershipTypenum.ExcludeQuery)
                                cmdLets.AddRange(group.RuleQueryCommands);
                        }

                        if (retPolicy2.PostCommands != null)
                        {
                            cmdLets.AddRange(retPolicy2.PostCommands);
                        }

                        var cmdLet = new CmdLetCommand { ExtModuleID = retPolicy2.TargetExtension };
                        cmdLets.Add(cmdLet);

                        HashSet<string> extUsedInRule;
                        var query = new PSQueryPolicyRule
                        {
                            QueryCommands = new List<CmdLetCommand>(cmdLets)
                        };
                        // Fills extUsedInRule with the IDs of extensions referenced by the
                        // collected commands; the disabled-extension check below depends on it.
                        RuleManager.UsedInRules(query, extensions, false, out extUsedInRule);

                        // The disabled-status map is read once per run and also exposed to the
                        // runspace through InitExtEnabledVariable, so scripts and the check below
                        // see the same snapshot.
                        var extDisabledCache = session.DbManager.GetExtDisabledStatus();
                        CPSHost.InitExtEnabledVariable(ps, extDisabledCache);

                        // Licence rule: an enterprise licence allows every extension, an
                        // essentials licence allows only PM.Ext.AD, and otherwise the status entry
                        // keyed "<TargetExtension>-DG" must be valid. For example, a PM.Ext.AD
                        // rule with neither licence needs LicensesStatus["PM.Ext.AD-DG"].Valid to
                        // be true. The status is read under RuleManager.SyncObj, the same lock
                        // EnsureLicesne takes.
                        var licenseModuleId = $"{retPolicy2.TargetExtension}-DG";
                        var forceExecuteWithEssentialsLicense = session.HasValidEssentialsLicense() && retPolicy2.TargetExtension == "PM.Ext.AD"; // essentials license is allowed to execute AD groups.
                        if (!session.HasValidEnterpriseLicense() && !forceExecuteWithEssentialsLicense)
                        {
                            lock (RuleManager.SyncObj)
                            {
                                var status = session.LicensesStatus;
                                var extName = string.Empty;
                                var ext = extensions.Find(p => string.CompareOrdinal(p.Id, retPolicy2.TargetExtension) == 0);
                                if (ext != null)
                                    extName = $"{ext.Name} - Dynamic Groups";

                                if (!status[licenseModuleId].Valid)
                                    throw new Exception(string.Format(Resource.Error_InvalidLicense, extName,
                                        status[licenseModuleId].LicenseMessage));
                            }
                        }


                        // Fails the run when any extension used by this rule can be disabled and
                        // its cached status is false. An extension absent from the cache counts as
                        // enabled.
                        foreach (var ext in extensions)
                        {
                            if (extUsedInRule.Contains(ext.Id))
                                if (ext.CanBeDisabled && extDisabledCache.ContainsKey(ext.Id) && !extDisabledCache[ext.Id])
                                    throw new Exception(string.Format(Resource.Error_ExtensionIsDisabled, ext.Name));
                        }

                        // Seeds the runspace with extension and database variables and the
                        // caller's input.Parameters. This has to happen before any query or
                        // extension function runs below.
                        CPSPsHost.InitVariables(ps, extensions, session.DbManager, null, input.Parameters);

                        //  default hastable store all objects in memory
                        if (ps.Runspace.SessionStateProxy.GetVariable("GlobalHashTable") == null)
                        {
                            // A GlobalHashTable already present in the runspace is kept, so
                            // objects stored there earlier stay visible to scripts. Only a
                            // runspace without one receives the fresh, empty table.
                            ps.Runspace.SessionStateProxy.SetVariable("GlobalHashTable", globalHashTable);
                        }

                        // The target-group variables are set only when the rule names a target
                        // group. Otherwise scripts reading TargetGroupId see whatever the runspace
                        // already held.
                        if (retPolicy2.TargetGroup != null)
                        {
                            ps.Runspace.SessionStateProxy.SetVariable("TargetGroupId", retPolicy2.TargetGroup.Id);
                            ps.Runspace.SessionStateProxy.SetVariable("TargetGroupIdFieldName", retPolicy2.TargetGroup.IdFieldName);
                            ps.Runspace.SessionStateProxy.SetVariable("TargetGroupDisplayName", retPolicy2.TargetGroup.DisplayName);
                        }

                        // Command metadata used by query processing here and by the post actions
                        // at the end of the method.
                        var allCmd = session.AllCommandLetsInfos;
                        //
                        //  MAIN
                        //
                        try
                        {
                            // Case-insensitive lookup of the target extension's definition. Its
                            // GroupSettingsDefinition later chooses between incremental and
                            // full-set updates.
                            var extension = extensions.Find(f => string.Compare(f.Id, retPolicy2.TargetExtension, StringComparison.OrdinalIgnoreCase) == 0);
                            if (extension == null)
                                throw new Exception("Extension wasn't found.");

                            // Built once from the managed-domain settings. BuildMembershipList
                            // uses it to reject query scopes and looked-up objects that fall
                            // inside an excluded domain.
                            var excludedDomains = new ExcludedDomains(ps, CPSPsHost.GetCurrentManagedDomainSettings(session.DbManager));
                            // Only for PM.Ext.AD: the target group is resolved through the
                            // extension's lookup function and, if that yields an ID, checked
                            // against the excluded domains. A failed or empty lookup skips the
                            // check instead of failing the run, because LookupTargetGroup returns
                            // null on any error.
                            if (retPolicy2.TargetExtension == "PM.Ext.AD")
                            {
                                // The same LookupMemberObject function that resolves object-list
                                // members is used here to resolve the target group.
                                var executionCfgFunction = session.FixedNames[retPolicy2.TargetExtension].LookupMemberObject;
                                if (!string.IsNullOrWhiteSpace(executionCfgFunction))
                                {
                                    var targetDnGroupId = LookupTargetGroup(executionCfgFunction, ps, retPolicy2.TargetGroup);
                                    if (!string.IsNullOrWhiteSpace(targetDnGroupId))
                                    {
                                        // AD target group is located in excluded domain
                                        ValidateExcludedGroupObject(targetDnGroupId, excludedDomains);
                                    }
                                }
                            }

                            //Definition of session state collections
                            //Preview GroupMembers Members
                            var membersPipelineToAdd = new Collection<PSObject>();
                            // For each object-list entry that could not be resolved, receives its
                            // ID and the failure text. This path does not read it afterwards.
                            var targetIdByMember = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            // Computes the desired membership in non-preview mode: include rules
                            // first, then exclude rules, with IDs deduplicated case-insensitively.
                            // In this mode most lookup failures throw. Only exclude-object lookup
                            // failures come back in buildErrors, and they are recorded without
                            // stopping the run.
                            var schedulerMemberSet = BuildMembershipList(ps, retPolicy2, extensions, allCmd, session.FixedNames, targetIdByMember, excludedDomains,
                                out var buildErrors, out var schedulerMemberSetAddedMemberById);
                            if (buildErrors.Any())
                                rhr.BuildMembershipErrors.AddRange(buildErrors);
                            //Target Members composed with unique identifier
                            var schedulerMemberSetAdded = schedulerMemberSetAddedMemberById;
                            // The full desired set, used by the non-incremental path to replace
                            // the group's whole membership.
                            membersPipelineToAdd = schedulerMemberSet;

                            //Preview ConstructedGroup Members
                            var targetGroupMembersPipeline = new Collection<PSObject>();
                            var targetGroupMembersPipelineToAdd = new Collection<PSObject>();
                            var targetGroupMembersPipelineToRemove = new Collection<PSObject>();
                            // Name of the extension's Get-GroupMembership function. Without one
                            // the current membership cannot be read, so the run fails.
                            var lookupCompareExecCfg = session.FixedNames[retPolicy2.TargetExtension].GetGroupMembership;
                            if (string.IsNullOrWhiteSpace(lookupCompareExecCfg))
                                throw new Exception("Get-GroupMembership functon wasn't found.");

                            PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership>>Command:{0}", lookupCompareExecCfg);
                            // The shared PowerShell object keeps earlier commands and errors, so
                            // both are cleared before each invocation. Without this, the new
                            // command would be appended to the previous pipeline.
                            ps.Commands.Clear();
                            if (ps.Streams.Error != null)
                                ps.Streams.Error.Clear();
                            // The function receives the target group ID and must return exactly
                            // one Hashtable with Errors, Id and Members entries. Any other shape
                            // fails the run.
                            ps.AddCommand(lookupCompareExecCfg).AddArgument(retPolicy2.TargetGroup.Id);
                            Collection<PSObject> cmdOut = null;
                            cmdOut = ps.Invoke();

                            var compareMembershipID = string.Empty;
                            // Id names the member property used as the comparison key, and Members
                            // is the current membership. A non-empty Errors collection aborts the
                            // run with the messages joined by commas, so errors "a" and "b" become
                            // "a,b".
                            if (cmdOut.Count == 1 &&
                                cmdOut[0].BaseObject is Hashtable hashTable)
                            {
                                var errorsStringArray = string.Empty;
                                if (hashTable["Errors"] is IEnumerable errorsKey)
                                {
                                    var errorsArray = errorsKey.Cast<object>().Select(e => e.ToString()).ToArray();
                                    errorsStringArray = string.Join(",", errorsArray);
                                    if (!string.IsNullOrWhiteSpace(errorsStringArray))
                                    {
                                        throw new Exception(errorsStringArray);
                                    }
                                }

                                // When Id is missing or blank, the members are never read. The
                                // group then counts as empty and every desired member is planned
                                // as an addition.
                                compareMembershipID = hashTable["Id"] as string;
                                PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership - compareMembershipID: {0} ", compareMembershipID ?? "");

                                // A single member comes back as one unwrapped PSObject instead of
                                // a collection, so it is wrapped in a list to go through the same
                                // loop.
                                var groupMembers = hashTable["Members"] as IEnumerable;
                                if (groupMembers == null && hashTable["Members"] != null && hashTable["Members"] is PSObject lm) // single object
                                {
                                    groupMembers = new List<PSObject>() { lm };
                                }

                                if ((groupMembers != null) && !string.IsNullOrWhiteSpace(compareMembershipID))
                                {
                                    foreach (var membersToCompare in groupMembers)
                                    {
                                        // Each member must be a PSObject, because its key property
                                        // is read by name. Any other item aborts the comparison.
                                        if (membersToCompare is PSObject o)
                                        {
                                            targetGroupMembersPipeline.Add(o);
                                        }
                                        else
                                        {
                                            throw new Exception("Get-GroupMembership functon has returned unknown objects.");
                                        }
                                    }
                                }

                                PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership - Current membership count: {0} ", targetGroupMembersPipeline.Count);
                                PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership<<");
                            }
                            else
                            {
                                throw new Exception("Get-GroupMembership function failed.");
                            }


                            //Members to Remove from our group
                            //For Really existing group members only
                            //All other members of the group need to be considered as members to Remove.
                            PolicyManagerWindowsService.GetLog().Trace("Comparing membership>>");
                            // Current members keyed by the compareMembershipID property.
                            // Dictionary.Add throws on a repeated key, so two current members with
                            // the same ID fail the run.
                            var groupMembersSetExisting = new Dictionary<string, PSObject>();
                            foreach (var existingMember in targetGroupMembersPipeline)
                            {
                                string existId = ADInfoHeleper.GetPropValueAsString(existingMember, compareMembershipID);

                                groupMembersSetExisting.Add(existId, existingMember);

                                // Example: desired {A, B, C} and current {B, D}. D is tagged
                                // Action=Removed here, the next loop tags A and C as Added, and B
                                // is left alone. The Action note property travels with each object
                                // into the extension functions and the post actions.
                                if (!schedulerMemberSetAdded.ContainsKey(existId))
                                {
                                    existingMember.Properties.Add(new PSNoteProperty("Action", "Removed"));

                                    targetGroupMembersPipelineToRemove.Add(existingMember);
                                    removedSetToProcess[existId] = existingMember;
                                    PolicyManagerWindowsService.GetLog().Trace("Comparing membership + to Remove: {0}", existId);
                                }
                            }

                            //Members to Add to our group
                            foreach (var k in schedulerMemberSetAdded)
                            {
                                var memberId = k.Key;

                                if (!groupMembersSetExisting.ContainsKey(memberId))
                                {

                                    k.Value.Properties.Add(new PSNoteProperty("Action", "Added"));

                                    targetGroupMembersPipelineToAdd.Add(k.Value);
                                    addedSetToProcess[memberId] = k.Value;
                                }
                            }
                            PolicyManagerWindowsService.GetLog().Trace("Comparing membership<<");

                            // A threshold of zero or less disables its check. Otherwise exceeding
                            // it, not reaching it, aborts before any change is made. Example:
                            // AddMembersThreshold 100 allows exactly 100 planned additions and
                            // rejects 101.
                            if (retPolicy2.AddMembersThreshold > 0 && retPolicy2.AddMembersThreshold < addedSetToProcess.Count)
                                throw new ApplicationException(Resource.DgAddMembersThresholdError);
                            if (retPolicy2.RemoveMembersThreshold > 0 && retPolicy2.RemoveMembersThreshold < removedSetToProcess.Count)
                                throw new ApplicationException(Resource.DgRemoveMembersThresholdError);

                            // Extensions with incremental support get separate add and remove
                            // calls carrying only the differences. Other extensions receive the
                            // complete desired membership in one Set call.
                            PolicyManagerWindowsService.GetLog().Trace("SupportsIncrementalGroupUpdate :{0}", extension.GroupSettingsDefinition.SupportsIncrementalGroupUpdate);
                            //Process group members
                            if (extension.GroupSettingsDefinition.SupportsIncrementalGroupUpdate)
                            {
                                PolicyManagerWindowsService.GetLog().Trace("Incremental update>>");

                                // Nothing is called when both difference sets are empty; the else
                                // branch then only records the unchanged total.
                                if (targetGroupMembersPipelineToAdd.Any() || targetGroupMembersPipelineToRemove.Any())
                                {
                                    // Both the add and the remove function names must exist before
                                    // either is called, even when only one direction has work.
                                    var executionCfgFunction = session.FixedNames[retPolicy2.TargetExtension].AddConstructedGroupMembers;
                                    var executionCfgFunctionRemove = session.FixedNames[retPolicy2.TargetExtension].RemoveConstructedGroupMembers;
                                    if (string.IsNullOrWhiteSpace(executionCfgFunction))
                                        throw new Exception("Add-ConstructedGroupMember functon wasn't found.");
                                    if (string.IsNullOrWhiteSpace(executionCfgFunctionRemove))
                                        throw new Exception("Remove-ConstructedGroupMembers functon wasn't found.");

                                    if (targetGroupMembersPipelineToAdd.Any())
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("Add-ConstructedGroupMember >>Command:{0}", executionCfgFunction);
                                        ps.Commands.Clear();
                                        if (ps.Streams.Error != null)
                                            ps.Streams.Error.Clear();
                                        // The add function receives the target group ID and the
                                        // planned additions. Its Hashtable result lists per-member
                                        // Errors and the IDs actually Added. The reported IDs, not
                                        // the plan, drive MembersAdded, StoreProperties and the
                                        // post-action data.
                                        ps.AddCommand(executionCfgFunction)
                                            .AddArgument(retPolicy2.TargetGroup.Id)
                                            .AddArgument(targetGroupMembersPipelineToAdd);
                                        PolicyManagerWindowsService.GetLog().Trace("Incremental update Invoke>>");
                                        var invokeAddResult = default(Collection<PSObject>);
                                        invokeAddResult = ps.Invoke();

                                        //Hastable return
                                        if (cmdOut.Count == 1 && invokeAddResult[0].BaseObject is Hashtable invokeAddResultAddHt)
                                        {
                                            var errorsArray = PsValueUtils.GetEnumerable(invokeAddResultAddHt["Errors"]);
                                            var addedMembersArray = PsValueUtils.GetEnumerable(invokeAddResultAddHt["Added"]);
                                            // Add errors are collected here instead of thrown, so
                                            // the remove step and change history still run. They
                                            // are raised after history has been saved.
                                            if (errorsArray != null)
                                            {
                                                var errorsStringArray = errorsArray.Cast<object>().Select(e => e.ToString()).ToArray();
                                                rhr.MembersAddedErrors.AddRange(errorsStringArray);
                                            }

                                            if (addedMembersArray != null)
                                            {
                                                added = addedMembersArray.Cast<object>().Select(e => e.ToString()).ToList();
                                                // MembersAdded counts the reported IDs, which can be
                                                // fewer than planned when some additions fail.
                                                rhr.MembersAdded = added.LongCount();
                                                StoreProperties(hasPostCmds, storeChangeHisotry, added, addedSetToProcess, rhr, isOffice365, isADExt, true);
                                            }
                                        }
                                        else
                                        {
                                            throw new Exception("Add-ConstructedGroupMember function failed.");
                                        }

                                    }

                                    if (targetGroupMembersPipelineToRemove.Any())
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("Remove-ConstructedGroupMembers >>Command:{0}", executionCfgFunctionRemove);
                                        ps.Commands.Clear();
                                        if (ps.Streams.Error != null)
                                            ps.Streams.Error.Clear();
                                        // Same contract as the add call, with the result's Removed
                                        // entry holding the IDs actually removed.
                                        ps.AddCommand(executionCfgFunctionRemove)
                                            .AddArgument(retPolicy2.TargetGroup.Id)
                                            .AddArgument(targetGroupMembersPipelineToRemove);
                                        var invokeRemoveResult = default(Collection<PSObject>);
                                        invokeRemoveResult = ps.Invoke();

                                        //Hastable return
                                        if (cmdOut.Count == 1 && invokeRemoveResult[0].BaseObject is Hashtable rhs)
                                        {
                                            var errorsArray = PsValueUtils.GetEnumerable(rhs["Errors"]);
                                            var removedMembersArray = PsValueUtils.GetEnumerable(rhs["Removed"]);

                                            if (errorsArray != null)
                                            {
                                                var errorsStringArray = errorsArray.Cast<object>().Select(e => e.ToString()).ToArray();
                                                rhr.MembersRemovedErrors.AddRange(errorsStringArray);
                                            }

                                            if (removedMembersArray != null)
                                            {
                                                // MembersRemoved likewise counts reported IDs; false
                                                // is passed to StoreProperties so these go into the
                                                // removed list.
                                                removed = removedMembersArray.Cast<object>().Select(e => e.ToString()).ToList();
                                                rhr.MembersRemoved = removed.LongCount();
                                                StoreProperties(hasPostCmds, storeChangeHisotry, removed, removedSetToProcess, rhr, isOffice365, isADExt, false);
                                            }
                                        }
                                        else
                                        {
                                            throw new Exception("Add-ConstructedGroupMember function failed.");
                                        }
                                    }

                                    // Total after the run, from reported counts. Example: 10
                                    // current members, 3 reported added and 2 reported removed
                                    // give 11.
                                    rhr.TotalMembers = (targetGroupMembersPipeline.Count + rhr.MembersAdded) - rhr.MembersRemoved;

                                    //Attaching the Dg configuration rules
                                    if (storeChangeHisotry)
                                    {
                                        // The rule configuration is attached only when history is
                                        // on and something actually changed, so unchanged runs
                                        // carry no snapshot. The format matches
                                        // DumpRGConfiguration: object rules keep ID and display
                                        // name, and query rules keep command, display name and
                                        // supported parameters.
                                        if (rhr.MembersAdded > 0 || rhr.MembersRemoved > 0)
                                        {
                                            rhr.DgConfigurationInfo = new DgConfigurationInfo
                                            {
                                                DgConfigRules = new List<DgConfigRule>()
                                            };

                                            foreach (var membershipRule in retPolicy2.MembershipRules)
                                            {
                                                var ruleInfo = new DgConfigRule
                                                {
                                                    Name = membershipRule.Name,
                                                    Type = membershipRule.Type,
                                                };

                                                // Object-list rules record their identities and skip
                                                // the query part through continue.
                                                if (membershipRule.Type == MembershipTypenum.IncludeObjects || membershipRule.Type == MembershipTypenum.ExcludeObjects)
                                                {
                                                    ruleInfo.ObjectIdentities = new List<ExtSetVal>();

                                                    foreach (var objectItem in membershipRule.Objects)
                                                    {
                                                        ruleInfo.ObjectIdentities.Add(new ExtSetVal()
                                                        {
                                                            Id = objectItem.Id,
                                                            Val = objectItem.DisplayName
                                                        });
                                                    }

                                                    continue;
                                                }

                                                // Query rules record one entry per command, each
                                                // holding only the parameters that pass the
                                                // SupportedRhParams filter.
                                                ruleInfo.DgQueryRules = new List<DgQueryRule>();

                                                foreach (var queryItem in membershipRule.RuleQueryCommands)
                                                {
                                                    var queryRule = new DgQueryRule()
                                                    {
                                                        Name = queryItem.DisplayName,
                                                        Cmd = queryItem.Command,
                                                        Parameters = new List<ExtSetVal>()
                                                    };

                                                    if (queryItem.Parameters != null)
                                                    {
                                                        foreach (var queryItemParam in queryItem.Parameters)
                                                        {
                                                            // Parameters and CommonParameters go through the
                                                            // same filter, so a name present in both lists is
                                                            // recorded twice.
                                                            if (SupportedRhParams.Contains(queryItemParam.ParamName))
                                                            {
                                                                var p = new ExtSetVal
                                                                {
                                                                    Id = queryItemParam.ParamName,
                                                                    Val = GetRhParamValue(ps, queryItemParam.ParamName, queryItemParam.Value)
                                                                };
                                                                queryRule.Parameters.Add(p);
                                                            }
                                                        }
                                                    }

                                                    if (queryItem.CommonParameters != null)
                                                    {
                                                        foreach (var queryItemParam in queryItem.CommonParameters)
                                                        {
                                                            if (SupportedRhParams.Contains(queryItemParam.ParamName))
                                                            {
                                                                var p = new ExtSetVal
                                                                {
                                                                    Id = queryItemParam.ParamName,
                                                                    Val = GetRhParamValue(ps, queryItemParam.ParamName, queryItemParam.Value)
                                                                };
                                                                queryRule.Parameters.Add(p);
                                                            }
                                                        }
                                                    }

                                                    ruleInfo.DgQueryRules.Add(queryRule);
                                                }

                                                rhr.DgConfigurationInfo.DgConfigRules.Add(ruleInfo);
                                            }
                                        }
                                    }

                                    //Save change history
                                    if (storeChangeHisotry)
                                    {
                                        // History is written whenever there are planned changes,
                                        // even if the extension reported errors, because the error
                                        // check comes afterwards.
                                        if (targetGroupMembersPipelineToAdd.Count > 0 || targetGroupMembersPipelineToRemove.Count > 0)
                                        {
                                            // Bulk change-history buffer: it is cleared first so
                                            // nothing from an earlier call leaks in, committed
                                            // after Update-ChangeHistory runs, then cleared again.
                                            session.Host.ClearBulkCh();

                                            var executionCfgCtx = input.ExecutionOpContext;
                                            // Puts the caller's operation context into the
                                            // runspace for the history function to read.
                                            ps.Runspace.SessionStateProxy.SetVariable("CHExecutionOperationContext", executionCfgCtx);

                                            var executionCfgProc = session.FixedNames[retPolicy2.TargetExtension].UpdateChangeHistory;
                                            if (string.IsNullOrWhiteSpace(executionCfgProc))
                                                throw new Exception("Update-ChangeHistory functon not found.");
                                            PolicyManagerWindowsService.GetLog().Trace("Update-ChangeHistory >>Command:{0}", executionCfgProc);
                                            ps.Commands.Clear();
                                            if (ps.Streams.Error != null)
                                                ps.Streams.Error.Clear();
                                            // Arguments are positional: target group ID, planned
                                            // additions, planned removals, rule name ("<Empty>"
                                            // when blank) and rule ID as text. The planned
                                            // collections are passed, not the reported results.
                                            ps.AddCommand(executionCfgProc)
                                                .AddArgument(retPolicy2.TargetGroup.Id)
                                                .AddArgument(targetGroupMembersPipelineToAdd)
                                                .AddArgument(targetGroupMembersPipelineToRemove)
                                                .AddArgument(!string.IsNullOrWhiteSpace(retPolicy.Name) ? retPolicy.Name : "<Empty>")
                                                .AddArgument(retPolicy2.RuleId.ToString());

                                            // A failing history call is only traced, so it never
                                            // turns a successful membership update into an error.
                                            try
                                            {
                                                ps.Invoke();
                                            }
                                            catch (Exception e1)
                                            {
                                                PolicyManagerWindowsService.GetLog().Trace(e1, "[Save change history]>>");
                                            }

                                            session.Host.CommitBulkCh();
                                            session.Host.ClearBulkCh();
                                        }
                                    }

                                    // Raising the collected errors after history is written turns
                                    // the run into an Error record. Add errors are raised first,
                                    // joined with ";", so removal errors are raised only when
                                    // there were no add errors.
                                    if (rhr.MembersAddedErrors.Any())
                                    {
                                        throw new Exception(string.Join(";", rhr.MembersAddedErrors));
                                    }

                                    if (rhr.MembersRemovedErrors.Any())
                                    {
                                        throw new Exception(string.Join(";", rhr.MembersRemovedErrors));
                                    }
                                }
                                else
                                {
                                    // With no differences, the total is just the current count,
                                    // because the added and removed counters are still zero.
                                    rhr.TotalMembers = (targetGroupMembersPipeline.Count + rhr.MembersAdded) - rhr.MembersRemoved;
                                }
                            }
                            else
                            {
                                if (targetGroupMembersPipelineToAdd.Any() || targetGroupMembersPipelineToRemove.Any())
                                {
                                    // Full-set path: the function receives the whole desired
                                    // membership, not the differences, and runs only when at least
                                    // one difference exists. Its Errors go into
                                    // MembersRemovedErrors and are not raised afterwards. Updated
                                    // only sets MembersUpdated.
                                    var executionCfgFunction = session.FixedNames[retPolicy2.TargetExtension].SetConstructedGroupMembers;
                                    if (string.IsNullOrWhiteSpace(executionCfgFunction))
                                        throw new Exception("Set-ConstructedGroupMembers functon wasn't found.");

                                    PolicyManagerWindowsService.GetLog().Trace("Set-ConstructedGroupMembers >>Command:{0}", executionCfgFunction);
                                    ps.Commands.Clear();
                                    if (ps.Streams.Error != null)
                                        ps.Streams.Error.Clear();
                                    ps.AddCommand(executionCfgFunction)
                                       .AddArgument(retPolicy2.TargetGroup.Id)
                                       .AddArgument(membersPipelineToAdd);
                                    var invokeResult = default(Collection<PSObject>);
                                    invokeResult = ps.Invoke();

                                    // This call's own result is checked, so a Set function
                                    // returning anything other than one Hashtable fails the run.
                                    if (invokeResult.Count == 1 &&
                                        invokeResult[0].BaseObject is Hashtable hsAdd)
                                    {
                                        var errorsArray = PsValueUtils.GetEnumerable(hsAdd["Errors"]);
                                        var updatedMembersArray = PsValueUtils.GetEnumerable(hsAdd["Updated"]);

                                        if (errorsArray != null)
                                        {
                                            var errorsStringArray = errorsArray.Cast<object>().Select(e => e.ToString()).ToArray();
                                            rhr.MembersRemovedErrors.AddRange(errorsStringArray);
                                        }

                                        if (updatedMembersArray != null)
                                        {
                                            var updatedMembersStringArray = updatedMembersArray.Cast<object>().Select(e => e.ToString()).ToArray();
                                            rhr.MembersUpdated = updatedMembersStringArray.Count();
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Set-ConstructedGroupMembers  function failed.");
                                    }
                                }
                            }

                            // With ApplyNote set, the note function is mandatory and any error it
                            // reports fails the run. A null note is sent as an empty string.
                            if (retPolicy2.ApplyNote)
                            {
                                var executionCfgFunction = session.FixedNames[retPolicy2.TargetExtension].SetTargetGroupNote;
                                if (string.IsNullOrWhiteSpace(executionCfgFunction))
                                    throw new Exception("Set-TargetGroupNote functon wasn't found.");
                                PolicyManagerWindowsService.GetLog().Trace("Set-TargetGroupNote >>Command:{0}", executionCfgFunction);
                                ps.Commands.Clear();
                                if (ps.Streams.Error != null)
                                    ps.Streams.Error.Clear();
                                ps.AddCommand(executionCfgFunction)
                                    .AddArgument(retPolicy2.TargetGroup.Id)
                                   .AddArgument(retPolicy2.Note ?? "");
                                var invokeResult = default(Collection<PSObject>);
                                // The note call must return a single Hashtable; any other shape
                                // fails the run even when no errors are reported.
                                invokeResult = ps.Invoke();
                                //Hastable return
                                if (invokeResult.Count == 1 &&
                                    invokeResult[0].BaseObject is Hashtable hsAdd)
                                {
                                    var errors = string.Empty;
                                    var errorsArray = PsValueUtils.GetEnumerable(hsAdd["Errors"]);
                                    if (errorsArray != null)
                                    {
                                        var errorsStringArray = errorsArray.Cast<object>().Select(e => e.ToString()).ToArray();
                                        errors = string.Join(",", errorsStringArray);
                                        if (!string.IsNullOrWhiteSpace(errors))
                                        {
                                            throw new Exception(errors);
                                        }
                                    }
                                }
                                else
                                {
                                    throw new Exception("Set-TargetGroupNote  function failed.");
                                }
                            }

                            // ApplyInfo differs from ApplyNote: a missing Set-TargetGroupInfo
                            // function is only traced. Once the function is called, though, the
                            // errors it reports still fail the run.
                            if (retPolicy2.ApplyInfo)
                            {
                                var executionCfgFunction = session.FixedNames[retPolicy2.TargetExtension].SetTargetGroupInfo;
                                if (string.IsNullOrWhiteSpace(executionCfgFunction))
                                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcess]Set-TargetGroupInfo functon wasn't found.");
                                else
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Set-TargetGroupInfo >>Command:{0}", executionCfgFunction);
                                    ps.Commands.Clear();
                                    if (ps.Streams.Error != null)
                                        ps.Streams.Error.Clear();
                                    ps.AddCommand(executionCfgFunction)
                                        .AddArgument(retPolicy2.TargetGroup.Id)
                                       .AddArgument(retPolicy2.InfoText ?? "");
                                    var invokeResult = default(Collection<PSObject>);
                                    invokeResult = ps.Invoke();
                                    //Hastable return
                                    if (invokeResult.Count == 1 &&
                                        invokeResult[0].BaseObject is Hashtable hsAdd)
                                    {
                                        var errors = string.Empty;
                                        var errorsArray = PsValueUtils.GetEnumerable(hsAdd["Errors"]);
                                        if (errorsArray != null)
                                        {
                                            var errorsStringArray = errorsArray.Cast<object>().Select(e => e.ToString()).ToArray();
                                            errors = string.Join(",", errorsStringArray);
                                            if (!string.IsNullOrWhiteSpace(errors))
                                            {
                                                throw new Exception(errors);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Set-TargetGroupInfo  function failed.");
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // On a failure with a PM.Ext.AD target, the domain controllers are
                            // checked first. The session error state is then set, the session
                            // validated and the exception rethrown; the outer handlers turn it
                            // into an Error record.
                            if (retPolicy2.TargetExtension == "PM.Ext.AD")
                            {
                                ValidateADDomainControllers(ps);
                            }
                            session.RiseError(e.Message);
                            session.ValidateSession();
                            PolicyManagerWindowsService.GetLog().Trace(e, "[GroupMainExecutionProcess]PowerShell Main >>");
                            throw;
                        }
                        // Reached only on success: clears the session's error state before
                        // validating it.
                        session.ResetError();
                        session.ValidateSession();
                    }
                    catch (Exception e)
                    {
                        // Traces again and rethrows so the outermost catch records the failure on
                        // the record.
                        PolicyManagerWindowsService.GetLog().Trace(e, "[GroupMainExecutionProcess]PowerShell Main >>");
                        throw;
                    }
                }

                rhr.Result = RunHistoryResultEnum.Success;
            }
            catch (Exception e)
            {
                // Each failure that reaches here counts as one object error, however many members
                // were involved. ErrorDetails comes from GetLDAPErrorOrDefault.
                rhr.ErrorDetails = ExceptionHelper.GetLDAPErrorOrDefault(e);
                rhr.Result = RunHistoryResultEnum.Error;
                rhr.ObjectsErrors++;
            }

            // Post actions run after the main block whether it succeeded or failed, as long as
            // modules were loaded for a PSGroupPolicyRule. Owners are fetched only when post
            // commands exist. A failure while fetching is traced, and the owner variables are then
            // set empty.
            if (licenseValid && extensions != null && retPolicy is PSGroupPolicyRule retPolicyAS)
            {
                // run as POST actions
                if (null != retPolicyAS.PostCommands && retPolicyAS.PostCommands.Any())
                {
                    IEnumerable<PSObject> groupOwners = null;
                    try
                    {
                        var executionCfgFunction = session.FixedNames[retPolicyAS.TargetExtension].GetGroupOwners;
                        if (string.IsNullOrWhiteSpace(executionCfgFunction))
                            throw new Exception("Get-GroupOwners functon wasn't found.");

                        PolicyManagerWindowsService.GetLog().Trace("Get-GroupOwners >>Command:{0}", executionCfgFunction);
                        ps.Commands.Clear();
                        if (ps.Streams.Error != null)
                            ps.Streams.Error.Clear();
                        ps.AddCommand(executionCfgFunction)
                            .AddArgument(retPolicyAS.TargetGroup.Id);
                        Collection<PSObject> cmdOut = null;
                        cmdOut = ps.Invoke();

                        // A null result leaves groupOwners null, which is handled the same as a
                        // failed call.
                        if (cmdOut != null)
                            groupOwners = cmdOut;
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "[GroupMainExecutionProcess]PowerShell Main >>");
                    }

                    if (groupOwners != null)
                    {
                        // DynamicGroupOwners receives the raw owner objects.
                        // DynamicGroupOwnersMail receives one Email entry per owner returned as a
                        // Hashtable, and that entry is null when the Hashtable has no Email.
                        // Owners of other shapes add no mail entry.
                        SetVariable(ps, "DynamicGroupOwners", groupOwners);
                        var ownerEmails = new Collection<string>();
                        foreach (var groupOwner in groupOwners)
                        {
                            string email = null;

                            if (groupOwner != null && groupOwner.BaseObject is Hashtable)
                            {
                                email = ((Hashtable)groupOwner.BaseObject)["Email"] != null ? ((Hashtable)groupOwner.BaseObject)["Email"].ToString() : null;
                                ownerEmails.Add(email);
                            }
                        }

                        SetVariable(ps, "DynamicGroupOwnersMail", ownerEmails.ToArray());
                    }
                    else
                    {
                        SetVariable(ps, "DynamicGroupOwners", new Collection<PSObject>());
                        SetVariable(ps, "DynamicGroupOwnersMail", new string[0]);
                    }
                }

                // Runs even without owners, because ProcessPostCommandsDG checks for post commands
                // itself. added and removed may still be null here, for example when the run
                // failed before any change.
                ProcessPostCommandsDG(ps, retPolicyAS, extensions, session.AllCommandLetsInfos, addedSetToProcess, removedSetToProcess, added, removed, rhr);
            }

            rhr.EndDateUtc = DateTime.UtcNow;

            // A script in the runspace can report a generated file by setting ReportGenerated to
            // boolean true and FormFilename to a non-blank path. Only then is that path stored in
            // the record.
            var pReportGenerated = ps.Runspace.SessionStateProxy.GetVariable("ReportGenerated");
            var pFormFilename = ps.Runspace.SessionStateProxy.GetVariable("FormFilename");
            if (null != pReportGenerated && pReportGenerated is bool && (bool)pReportGenerated)
            {
                if (!string.IsNullOrWhiteSpace(pFormFilename as string))
                    rhr.CreatedReportFile = (string)pFormFilename;
            }

            rhr.MailSendResult = MailSendResultEnum.NotSent;

            // Replaces the NotSent value set on the previous line, so the record is saved with
            // NotConfigured.
            rhr.MailSendResult = MailSendResultEnum.NotConfigured;
            PolicyManagerWindowsService.GetLog().Trace("Notification is Not Configured");

            PolicyManagerWindowsService.GetLog().Trace("Save history record in db.");

            // The runbook link is copied only for a non-empty ID.
            if (input.RunbookRuleId != Guid.Empty)
            {
                rhr.RunBookRuleId = input.RunbookRuleId;
            }

            // The record is persisted before the completion event is written, so a failure while
            // writing the event cannot lose it.
            session.DbManager.AddRunHistoryRecord(rhr);

            var message = new StringBuilder();

            message.AppendLine("Dynamic Group membership calculation completed.");
            message.AppendLine("Dynamic Group name: " + retPolicy.Name);
            message.AppendLine("Dynamic Group rule id: " + retPolicy.RuleId);
            message.AppendLine("Initiator: " + rhr.Initiator);
            message.AppendLine(string.Format("Members added: {0}", rhr.MembersAdded));
            message.AppendLine(string.Format("Members removed: {0}", rhr.MembersRemoved));
            message.AppendLine(string.Format("Total errors: {0}", rhr.ObjectsErrors));
            // The times are UTC values and FormatLocalDateTime does not convert them. The message
            // shows UTC clock times in the current culture's format.
            message.AppendLine("Started: " + FormatLocalDateTime(rhr.StartDateUtc));
            message.AppendLine("Completed: " + FormatLocalDateTime(rhr.EndDateUtc));
            message.AppendLine("Total execution time: " + FormatTotalEexecutionTime(rhr.StartDateUtc, rhr.EndDateUtc));

            EventLog.WriteEntry(PolicyManagerWindowsService._eventSource,
                    message.ToString(),
                    EventLogEntryType.Information, 6227);

            PolicyManagerWindowsService.GetLog().Trace(message.ToString());

            return rhr;
        }

        /// <summary>
        /// Formats the DateTime exactly as given, using the current culture's short date and long
        /// time patterns, with no time-zone conversion.
        /// </summary>
        public static string FormatLocalDateTime(DateTime date)
        {
            return $"{date.ToShortDateString()} {date.ToLongTimeString()}";
        }

        /// <summary>
        /// Uses the coarsest unit that fits: hours, minutes and seconds above 60 minutes; minutes
        /// and seconds above 60 seconds; seconds above one second; otherwise milliseconds. Non-zero
        /// parts are padded to two digits and zero parts print as "0". Examples: 3725 s gives "01 h
        /// 02 m 05 sec", 90 s gives "01 m 30 sec", 5.3 s gives "05 sec", and 250 ms gives "250 ms".
        /// Only the Hours component is used, so days never appear.
        /// </summary>
        public static string FormatTotalEexecutionTime(DateTime startDate, DateTime endDate)
        {
            var delta = endDate - startDate;
            if (delta.TotalMinutes > 60)
                return $"{(delta.Hours == 0 ? "0" : delta.Hours.ToString("D2"))} h {(delta.Minutes == 0 ? "0" : delta.Minutes.ToString("D2"))} m {(delta.Seconds == 0 ? "0" : delta.Seconds.ToString("D2"))} sec";
            if (delta.TotalSeconds > 60)
                return $"{(delta.Minutes == 0 ? "0" : delta.Minutes.ToString("D2"))} m {(delta.Seconds == 0 ? "0" : delta.Seconds.ToString("D2"))} sec";
            if (delta.TotalSeconds > 1)
                return $"{(delta.Seconds == 0 ? "0" : delta.Seconds.ToString("D2"))} sec";

            return $"{(delta.Milliseconds == 0 ? "0" : delta.Milliseconds.ToString("D2"))} ms";
        }


        /// <summary>
        /// Runs one restricted-group rule. Scope rules choose the groups to govern, and membership
        /// rules define which members are eligible. After the engine's own processing, each scoped
        /// group's current members are compared with the eligible set; non-eligible members are
        /// reported and, under AutomaticRemediation, removed. Unlike the dynamic path, a failing
        /// group is counted and skipped, and the result is Error whenever ObjectsErrors is
        /// non-zero. A missing rule throws before any record exists.
        /// </summary>
        public static RunHistoryRecord GroupMainExecutionProcessOperationRestrict(PSGenericSession session, PolicyTaskInfo input)
        {
            PolicyManagerWindowsService.GetLog().Trace("GroupMainExecutionProcessOperationRestrict>>");
            var rules = session.DbManager.GetGroupsObj();
            var group = rules.Find(x => x.RuleId == input.Rule) as PSGroupPolicyRule;
            if (group == null)
                throw new Exception("Restricted Group Rule not found");
            var ps = session.GetPowerShell();

            var rhr = new RunHistoryRecord
            {
                RecordId = Guid.NewGuid(),
                StartDateUtc = DateTime.UtcNow,
                Initiator = input.Initiator,
                ExecutionType = input.OnSchedule ? ExecutionTypeEnum.OnSchedule : ExecutionTypeEnum.Manual, // We consider runbook executions manual too.
                RuleId = group.RuleId,
                RuleName = group.Name,
                ObjectsFound = 0,
                ObjectsErrors = 0,
                IsGPR = false,
                IsResG = true,
                MembersAdded = 0,
                MembersRemoved = 0,
                MembersAddedErrors = new List<string>(),
                MembersRemovedErrors = new List<string>(),
                BuildMembershipErrors = new List<string>(),
                DetailsRecords = new List<OpDetails>(),
                MembersAddedList = new List<RhMemberRecord>(),
                MembersRemovedList = new List<RhMemberRecord>(),
                Comments = string.Empty,
                RestrictionRecords = new List<RhRestrictGroupRecord>(),
                SignInMethod = input.ExecutionOpContext?.SignInMethod,
            };

            if (input.RunGroupId != Guid.Empty)
            {
                rhr.RunGroupId = input.RunGroupId;
            }

            EventLog.WriteEntry(PolicyManagerWindowsService._eventSource,
                string.Format("Restricted Group membership calculation started.\nRestricted Group name: {0}"
                + "\nRestricted Group rule id: {1}", group.Name, group.RuleId),
                EventLogEntryType.Information, 6218);


            // The context is created before the try and shared by every later step, including
            // notification, work-item history and post actions. Those steps still run, with
            // whatever state the context reached, when the main block fails.
            var context = RestrictedGroupContextOperations.CreateContext(group, session.DbManager, ps);

            var licenseValid = false;
            var extensions = default(List<PmExtension>);

            try
            {
                // As in the dynamic path, licenseValid becomes true only after the modules load,
                // and together with extensions it gates the post actions.
                extensions = session.GetModules();
                licenseValid = true;

                /* This hashtable is used to store all object, used by custom scripts */
                var globalHashTable = new Hashtable();
                var storeChangeHisotry = group.SaveChangeHistory;


                // A restricted rule needs scope rules. Without them the outer catch records an
                // Error result.
                if (group.GroupScopeMembershipRules == null || !group.GroupScopeMembershipRules.Any())
                    throw new Exception(Resource.Error_ScopeCmdletwasntspecified);


                try
                {
                    // Commands from both the membership and the scope rules, plus a bare command
                    // naming the target extension, are gathered so that every extension this run
                    // can touch is checked for being disabled.
                    var cmdLets = new List<CmdLetCommand>();

                    // extensions used in params
                    foreach (var rule in group.MembershipRules)
                    {
                        if (rule.Type == MembershipTypenum.IncludeQuery || rule.Type == MembershipTypenum.ExcludeQuery)
                            cmdLets.AddRange(rule.RuleQueryCommands);
                    }
                    foreach (var rule in group.GroupScopeMembershipRules)
                    {
                        if (rule.Type == MembershipTypenum.IncludeQuery || rule.Type == MembershipTypenum.ExcludeQuery)
                            cmdLets.AddRange(rule.RuleQueryCommands);
                    }

                    var cmdLet = new CmdLetCommand { ExtModuleID = group.TargetExtension };
                    cmdLets.Add(cmdLet);

                    HashSet<string> extUsedInRule;
                    var query = new PSQueryPolicyRule
                    {
                        QueryCommands = new List<CmdLetCommand>(cmdLets)
                    };

                    RuleManager.UsedInRules(query, extensions, false, out extUsedInRule);

                    var extDisabledCache = session.DbManager.GetExtDisabledStatus();
                    CPSHost.InitExtEnabledVariable(ps, extDisabledCache);

                    // Applies the same licence and disabled-extension rules as the inline checks
                    // in the dynamic path, through the shared helpers.
                    EnsureLicesne(group, session, extensions);
                    EnsureCmdExtensionsEnabled(extUsedInRule, extensions, extDisabledCache);

                    CPSHost.InitVariables(ps, extensions, session.DbManager, null, input.Parameters);

                    var allCmd = session.AllCommandLetsInfos;

                    //  default hastable store all objects in memory
                    if (ps.Runspace.SessionStateProxy.GetVariable("GlobalHashTable") == null)
                    {
                        ps.Runspace.SessionStateProxy.SetVariable("GlobalHashTable", globalHashTable);
                    }

                    var extension = extensions.Find(f =>
                        string.Compare(f.Id, group.TargetExtension, StringComparison.OrdinalIgnoreCase) == 0);
                    if (extension == null)
                        throw new Exception("Extension wasn't found.");

                    // An active rule builds the scope and eligibility sets and remediates. A
                    // deactivated rule only lets RestrictedGroupEngine.ProcessGroup handle the
                    // context.
                    if (!group.Deactivated)
                    {
                        #region Membership list

                        var targetIdByMember = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        var excludedDomains = new ExcludedDomains(ps, CPSHost.GetCurrentManagedDomainSettings(session.DbManager));
                        var errors = default(List<string>);
                        // Scope pass: ruleRestrictPreview true makes BuildMembershipList read
                        // GroupScopeMembershipRules and collect reported lookup failures instead
                        // of throwing on them. targetIdByMember then lists every object that could
                        // not be resolved.
                        var membersSet = BuildMembershipList(ps, group, extensions, allCmd, session.FixedNames, targetIdByMember, excludedDomains,
                            out errors, out var allowedPreviewSetById, true);

                        // Each unresolved object is recorded in the context as a not-found group
                        // before the run aborts. ObjectsErrors gains errors.Count - 1 here and the
                        // outer catch adds one more, so three scope errors end as three object
                        // errors.
                        if (errors.Any())
                        {
                            foreach (var item in targetIdByMember)
                            {
                                RestrictedGroupContextOperations.AddNotFoundGroup(context, item.Key, string.Format(Resource.RgAuditMessageGroupNotFound, item.Key, item.Value));
                            }

                            rhr.ObjectsErrors += errors.Count - 1;
                            throw new Exception($"Failed to build Group Scope. Reason: {string.Join(Environment.NewLine, errors)}");
                        }

                        // ObjectsFound first holds the number of scoped groups found. The
                        // remediation step later overwrites it with the number of groups to
                        // process.
                        rhr.ObjectsFound = allowedPreviewSetById.Count();


                        RestrictedGroupContextOperations.AddTargetGroups(context, allowedPreviewSetById);
                        #endregion Membership list

                        // --------------------------------------------------------------------------------------
                        RestrictedGroupEngine.ValidateConfiguration(group);
                        // Configuration is validated before ProcessGroup, so an invalid
                        // restriction setup fails before any group is touched.
                        RestrictedGroupEngine.ProcessGroup(context, session.DbManager);

                        #region remediation
                        try
                        {
                            // The same dictionary is reused, so it is emptied before the second
                            // build.
                            targetIdByMember.Clear();
                            // Eligibility pass over MembershipRules in non-preview mode.
                            // Include-object lookup failures throw, while exclude-object lookup
                            // failures only go into BuildMembershipErrors. allowedSetById is the
                            // set every group's members are checked against.
                            BuildMembershipList(ps, group, extensions, allCmd, session.FixedNames, targetIdByMember, excludedDomains,
                                out errors, out var allowedSetById);

                            if (errors.Any())
                            {
                                rhr.BuildMembershipErrors.AddRange(errors);
                            }

                            var membersTogetExecCfg = session.FixedNames[group.TargetExtension].GetGroupMembership;
                            if (string.IsNullOrWhiteSpace(membersTogetExecCfg))
                                throw new Exception("Get-GroupMembership functon wasn't found.");

                            PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership>>Command:{0}", membersTogetExecCfg);

                            // The groups to process come from the context after ProcessGroup, not
                            // straight from the scope pass.
                            var groupToProcessById = context.GetGroupsToProcess();
                            rhr.ObjectsFound = groupToProcessById.Count;

                            foreach (var item in groupToProcessById)
                            {
                                var getClbkMembers = new Collection<PSObject>();

                                var groupId = item.Key;
                                var groupObject = item.Value;
                                // Display data for the group record. The canonical name comes from
                                // the DN when there is one, otherwise from the display name, then
                                // the name. The record's Name prefers Name over DisplayName.
                                var groupName = ADInfoHeleper.GetPropValueAsString(groupObject, "Name");

                                var dn = ADInfoHeleper.GetPropValueAsString(groupObject, "DistinguishedName");
                                var displayName = ADInfoHeleper.GetPropValueAsString(groupObject, "DisplayName");

                                var canonicalName = string.Empty;
                                if (!string.IsNullOrWhiteSpace(dn))
                                    canonicalName = DNPathHelpers.GetCanonicalNameForDnS(dn);
                                if (string.IsNullOrWhiteSpace(canonicalName))
                                    canonicalName = (displayName ?? groupName);

                                // The per-group record starts with zero counters. Removal results
                                // fill it in, and it is added to RestrictionRecords only after the
                                // group finishes without an exception.
                                var membershipListRecord = new RhRestrictGroupRecord
                                {
                                    GroupId = groupId,
                                    Name = groupName ?? displayName,
                                    CanonicalName = canonicalName,
                                    Dn = dn,
                                    ErrorDetails = string.Empty,
                                    MembersRemoved = 0,
                                    MembersRemovedList = new List<RhMemberRecord>(),
                                    MembersRemovedErrors = new List<string>(),
                                    Errors = 0,
                                };

                                // Set only when non-eligible members exist and automatic
                                // remediation is configured. It decides whether the context is
                                // told of removal success or failure for this group.
                                var shallEnforceMembership = false;

                                try
                                {
                                    var membersToPipeline = new Collection<PSObject>();
                                    var membersToPipelineRemove = new Collection<PSObject>();

                                    ps.Commands.Clear();
                                    // create collection of objects to remove
                                    if (ps.Streams.Error != null)
                                        ps.Streams.Error.Clear();
                                    ps.AddCommand(membersTogetExecCfg)
                                        .AddArgument(groupId);
                                    var cmdOut = default(Collection<PSObject>);
                                    cmdOut = ps.Invoke();

                                    string compareMembershipID = string.Empty;
                                    // Same Hashtable contract as the dynamic path: reported Errors
                                    // abort this group only, Id names the key property, and
                                    // Members may be a single unwrapped PSObject.
                                    if (cmdOut.Count == 1 && cmdOut[0].BaseObject is Hashtable hashTable)
                                    {
                                        var errors2String = string.Empty;
                                        if (hashTable["Errors"] is IEnumerable _errors)
                                        {
                                            var errorsArray = _errors.Cast<object>().Select(e => e.ToString()).ToArray();
                                            errors2String = string.Join(",", errorsArray);
                                            if (!string.IsNullOrWhiteSpace(errors2String))
                                            {
                                                throw new Exception(errors2String);
                                            }
                                        }

                                        compareMembershipID = hashTable["Id"] as string;
                                        PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership - compareMembershipID: {0} ", compareMembershipID ?? "");


                                        var groupMembersRaw = hashTable["Members"] as IEnumerable;
                                        if (groupMembersRaw == null && hashTable["Members"] != null && hashTable["Members"] is PSObject singleObject) // wrap if single object
                                        {
                                            groupMembersRaw = new List<PSObject>() { singleObject };
                                        }

                                        if ((groupMembersRaw != null) && !string.IsNullOrWhiteSpace(compareMembershipID))
                                        {
                                            foreach (var membersToTreeat in groupMembersRaw)
                                            {
                                                if (membersToTreeat is PSObject o)
                                                    getClbkMembers.Add(o);
                                                else
                                                    throw new Exception("Get-GroupMembership functon has returned unknown objects.");
                                            }
                                        }

                                        PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership - Current membership count: {0} ", getClbkMembers.Count);
                                        PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership<<");
                                    }
                                    else
                                        throw new Exception("Get-GroupMembership function failed.");

                                    var remainingMembers = new Collection<PSObject>();
                                    PolicyManagerWindowsService.GetLog().Trace("Comparing membership>>");
                                    // Current members keyed by ID; a repeated ID makes Add throw
                                    // and fails only this group. A member outside the eligible set
                                    // goes to the removal list and is reported to the context as
                                    // not eligible. The others form remainingMembers, which the
                                    // full-set path writes back.
                                    var extistingMemberIds = new Dictionary<string, PSObject>();
                                    foreach (var existingMember in getClbkMembers)
                                    {
                                        string existId = ADInfoHeleper.GetPropValueAsString(existingMember, compareMembershipID);
                                        extistingMemberIds.Add(existId, existingMember);

                                        if (!allowedSetById.ContainsKey(existId))
                                        {
                                            membersToPipelineRemove.Add(existingMember);
                                            RestrictedGroupContextOperations.AddNotEligableMember(context, groupId, existId, existingMember);

                                            PolicyManagerWindowsService.GetLog().Trace("Comparing membership + to Remove: {0}", existId);
                                        }
                                        else
                                        {
                                            remainingMembers.Add(existingMember);
                                        }
                                    }

                                    // The context receives the full current membership, then
                                    // builds the not-eligible future members and applies
                                    // eligibility rules for the remapped target ID. These steps
                                    // run even when no remediation follows.
                                    RestrictedGroupContextOperations.SetCurrentMembership(context, groupId, extistingMemberIds);

                                    PolicyManagerWindowsService.GetLog().Trace("Comparing membership<<");

                                    RestrictedGroupContextOperations.BuildNotEligableFutureMembers(context, groupId, allowedSetById);
                                    RestrictedGroupEngine.EnforceMembersEligibility(context, RestrictedGroupContextOperations.RemapTargetId(context, groupId), session.DbManager);

                                    // Removal happens only when non-eligible members are present
                                    // and NonEligibleMemberAction is AutomaticRemediation. A null
                                    // RestrictionSettings means no removal.
                                    if (membersToPipelineRemove.Any() &&
                                        group.RestrictionSettings?.NonEligibleMemberAction == Common.Interfaces.NonEligibleMemberAction.AutomaticRemediation)
                                    {
                                        shallEnforceMembership = true;
                                        PolicyManagerWindowsService.GetLog().Trace("SupportsIncrementalGroupUpdate :{0}", extension.GroupSettingsDefinition.SupportsIncrementalGroupUpdate);
                                        if (extension.GroupSettingsDefinition.SupportsIncrementalGroupUpdate)
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace("Incremental update>>");
                                            var executionCfgFunction = session.FixedNames[group.TargetExtension].AddConstructedGroupMembers;
                                            var executionCfgFunctionRemove = session.FixedNames[group.TargetExtension].RemoveConstructedGroupMembers;
                                            if (string.IsNullOrWhiteSpace(executionCfgFunction))
                                                throw new Exception("Add-ConstructedGroupMember functon wasn't found.");
                                            if (string.IsNullOrWhiteSpace(executionCfgFunctionRemove))
                                                throw new Exception("Remove-ConstructedGroupMembers functon wasn't found.");

                                            PolicyManagerWindowsService.GetLog().Trace("Remove-ConstructedGroupMembers >>Command:{0}", executionCfgFunctionRemove);
                                            ps.Commands.Clear();
                                            if (ps.Streams.Error != null)
                                                ps.Streams.Error.Clear();

                                            //Additional logic for Microsoft365
                                            var o365Members = new Dictionary<string, RhMemberRecord>();
                                            // For Office365Ext the remove function returns only
                                            // IDs. Each object's Id (or ObjectId), DisplayName and
                                            // EmailAddress (or mail) are therefore captured first,
                                            // keyed by the ID text, to build readable history
                                            // entries afterwards.
                                            if (group.TargetExtension == "Office365Ext")
                                            {
                                                foreach (var o365Member in membersToPipelineRemove)
                                                {
                                                    var id = o365Member.Properties["Id"]?.Value ?? o365Member.Properties["ObjectId"]?.Value ?? string.Empty;
                                                    var memberDisplayName = o365Member.Properties["DisplayName"].Value ?? string.Empty;
                                                    var mail = o365Member.Properties["EmailAddress"]?.Value ?? o365Member.Properties["mail"]?.Value ?? string.Empty;
                                                    o365Members[id.ToString()] = new RhMemberRecord() { Dn = memberDisplayName.ToString(), CanonicalName = mail.ToString() };
                                                }
                                            }

                                            // Only the non-eligible members are passed to the
                                            // remove function, together with this group's ID.
                                            ps.AddCommand(executionCfgFunctionRemove)
                                                .AddArgument(groupId)
                                                .AddArgument(membersToPipelineRemove);
                                            var removeResult = default(Collection<PSObject>);
                                            removeResult = ps.Invoke();

                                            //Hastable return
                                            if (cmdOut.Count == 1 && removeResult[0].BaseObject is Hashtable rhs)
                                            {
                                                var errorsArray = rhs["Errors"] as IEnumerable;
                                                var removedMembersArray = rhs["Removed"] as IEnumerable;

                                                // Errors are counted into this group's record and
                                                // into ObjectsErrors without aborting. Other groups
                                                // still run, but the final result becomes Error.
                                                if (errorsArray != null)
                                                {
                                                    var errorsStringArray = errorsArray.Cast<object>().Select(e => e.ToString()).ToArray();
                                                    if (errorsStringArray.Length > 0)
                                                    {
                                                        membershipListRecord.MembersRemovedErrors.AddRange(errorsStringArray);
                                                        membershipListRecord.Errors = errorsStringArray.Count();
                                                        // ErrorDetails gets a fixed message for removal
                                                        // errors. The exception text of a later failing
                                                        // group replaces it.
                                                        rhr.ObjectsErrors += membershipListRecord.Errors;
                                                        rhr.ErrorDetails = "Can't remove one or more objects.";
                                                    }
                                                }

                                                if (removedMembersArray != null)
                                                {
                                                    var removedMembersStringArray = removedMembersArray.Cast<object>().Select(e => e.ToString()).ToArray();

                                                    // The run-level counter adds up removals across all
                                                    // groups.
                                                    rhr.MembersRemoved += removedMembersStringArray.Count();

                                                    // Example for Office365Ext: a removed member
                                                    // captured with display name D and mail M gives Dn M
                                                    // and CanonicalName "D (M)"; with blank mail,
                                                    // CanonicalName is just D. IDs not captured
                                                    // beforehand produce no entry. For other extensions
                                                    // the removed ID is stored as Dn, with a canonical
                                                    // name derived from it.
                                                    foreach (var removedId in removedMembersStringArray)
                                                    {
                                                        var entry = (RhMemberRecord)null;

                                                        if (group.TargetExtension == "Office365Ext")
                                                        {
                                                            if (o365Members.ContainsKey(removedId.ToString()))
                                                            {
                                                                var member = o365Members[removedId.ToString()];
                                                                var name = string.IsNullOrWhiteSpace(member.CanonicalName) ? member.Dn : $"{member.Dn} ({member.CanonicalName})";
                                                                entry = new RhMemberRecord { Dn = member.CanonicalName, CanonicalName = name };
                                                            }
                                                        }
                                                        else
                                                        {
                                                            entry = new RhMemberRecord { Dn = removedId, CanonicalName = DNPathHelpers.GetCanonicalNameForDnS(removedId) };
                                                        }

                                                        if (entry != null)
                                                            membershipListRecord.MembersRemovedList.Add(entry);
                                                    }

                                                    // The group's MembersRemoved counts every reported
                                                    // ID, including Office365Ext IDs that produced no
                                                    // history entry.
                                                    membershipListRecord.MembersRemoved = removedMembersStringArray.Count();
                                                }
                                            }
                                            else
                                            {
                                                throw new Exception("Add-ConstructedGroupMember function failed.");
                                            }

                                            if (storeChangeHisotry)
                                            {
                                                session.Host.ClearBulkCh();

                                                var executionCfgCtx = input.ExecutionOpContext;
                                                ps.Runspace.SessionStateProxy.SetVariable("CHExecutionOperationContext", executionCfgCtx);

                                                var executionCfgProc = session.FixedNames[group.TargetExtension].UpdateChangeHistory;
                                                if (string.IsNullOrWhiteSpace(executionCfgProc))
                                                    throw new Exception("Update-ChangeHistory functon not found.");
                                                PolicyManagerWindowsService.GetLog().Trace("Update-ChangeHistory >>Command:{0}", executionCfgProc);
                                                ps.Commands.Clear();
                                                if (ps.Streams.Error != null)
                                                    ps.Streams.Error.Clear();
                                                // membersToPipeline is always empty, because members
                                                // are only removed here. The removals and the rule
                                                // identity follow the same positional order as in
                                                // the dynamic path.
                                                ps.AddCommand(executionCfgProc)
                                                    .AddArgument(groupId)
                                                    .AddArgument(membersToPipeline)
                                                    .AddArgument(membersToPipelineRemove)
                                                    .AddArgument(!string.IsNullOrWhiteSpace(group.Name) ? group.Name : "<Empty>")
                                                    .AddArgument(group.RuleId.ToString());

                                                try
                                                {
                                                    ps.Invoke();
                                                }
                                                catch (Exception e1)
                                                {
                                                    // don't throw error on creating history item.
                                                    PolicyManagerWindowsService.GetLog().Trace(e1, "[Save change history]>>");
                                                }

                                                // Work items the context created, if any, are
                                                // written through Update-TgmChangeHistory inside the
                                                // same bulk buffer. A missing function name throws
                                                // and fails this group.
                                                if (context.CreatedWorkItems.Count > 0)
                                                {
                                                    var tgmChHistoryCmdlet = session.FixedNames[group.TargetExtension].UpdateTgmChangeHistory;
                                                    if (string.IsNullOrWhiteSpace(tgmChHistoryCmdlet))
                                                        throw new Exception("Update-TgmChangeHistory functon not found.");
                                                    PolicyManagerWindowsService.GetLog().Trace("Update-TgmChangeHistory >>Command:{0}", tgmChHistoryCmdlet);
                                                    ps.Commands.Clear();
                                                    if (ps.Streams.Error != null)
                                                        ps.Streams.Error.Clear();
                                                    ps.AddCommand(tgmChHistoryCmdlet)
                                                        .AddArgument(context.CreatedWorkItems)
                                                        .AddArgument(!string.IsNullOrWhiteSpace(group.Name) ? group.Name : "<Empty>")
                                                        .AddArgument(group.RuleId.ToString());

                                                    try
                                                    {
                                                        ps.Invoke();
                                                    }
                                                    catch (Exception e2)
                                                    {
                                                        PolicyManagerWindowsService.GetLog().Trace(e2, "[Save tgm change history]>>");
                                                    }
                                                }

                                                session.Host.CommitBulkCh();
                                                session.Host.ClearBulkCh();
                                            }
                                        }
                                        else
                                        {
                                            // Full-set path: the group is set to remainingMembers,
                                            // meaning its current members that are still eligible.
                                            // When Updated is returned, MembersRemoved takes the
                                            // planned removal count, because this call reports no
                                            // removed IDs.
                                            var executionCfgFunction = session.FixedNames[group.TargetExtension].SetConstructedGroupMembers;
                                            if (string.IsNullOrWhiteSpace(executionCfgFunction))
                                                throw new Exception("Set-ConstructedGroupMembers functon wasn't found.");

                                            PolicyManagerWindowsService.GetLog().Trace("Set-ConstructedGroupMembers >>Command:{0}", executionCfgFunction);
                                            ps.Commands.Clear();
                                            if (ps.Streams.Error != null)
                                                ps.Streams.Error.Clear();
                                            ps.AddCommand(executionCfgFunction)
                                               .AddArgument(groupId)
                                               .AddArgument(remainingMembers);
                                            var invokeResult = default(Collection<PSObject>);
                                            invokeResult = ps.Invoke();

                                            if (cmdOut.Count == 1 &&
                                                invokeResult[0].BaseObject is Hashtable hsAdd)
                                            {
                                                var errorsArray = hsAdd["Errors"] as IEnumerable;

                                                var updatedMembersArray = hsAdd["Updated"] as IEnumerable;

                                                if (errorsArray != null)
                                                {
                                                    var errorsStringArray = errorsArray.Cast<object>().Select(e => e.ToString()).ToArray();
                                                    membershipListRecord.MembersRemovedErrors.AddRange(errorsStringArray);
                                                    membershipListRecord.Errors = errorsStringArray.Count();
                                                    rhr.ObjectsErrors += membershipListRecord.Errors;
                                                }

                                                if (updatedMembersArray != null)
                                                {
                                                    var updatedMembersStringArray = updatedMembersArray.Cast<object>().Select(e => e.ToString()).ToArray();
                                                    membershipListRecord.MembersUpdated = updatedMembersStringArray.Count();
                                                    membershipListRecord.MembersRemoved = membersToPipelineRemove.Count();
                                                }
                                            }
                                            else
                                            {
                                                throw new Exception("Set-ConstructedGroupMembers  function failed.");
                                            }
                                        }
                                    }

                                    // The group's record is added only when its processing
                                    // finished without an exception.
                                    rhr.RestrictionRecords.Add(membershipListRecord);
                                }
                                catch (Exception e)
                                {
                                    // A failing group adds one object error and overwrites
                                    // ErrorDetails, so the last failure wins. If removal had been
                                    // attempted, the context is told it failed. Processing then
                                    // moves on to the next group.
                                    rhr.ObjectsErrors++;
                                    rhr.ErrorDetails = ExceptionHelper.GetLDAPErrorOrDefault(e);
                                    if (shallEnforceMembership)
                                        RestrictedGroupContextOperations.RemoveNotEligibleMembersFailed(context, groupId, e.Message);
                                    continue;
                                }

                                if (shallEnforceMembership)
                                    RestrictedGroupContextOperations.RemoveNotEligibleMembersSuccess(context, groupId);
                            }

                            // Expiration and max-member rules are enforced once, after every group
                            // has been processed.
                            RestrictedGroupEngine.EnforceMembershipExpiration(context, session.DbManager);
                            RestrictedGroupEngine.EnforceMaxMembers(context, session.DbManager);
                        }
                        catch (Exception e)
                        {
                            // An exception outside the per-group handler stops remediation. For
                            // PM.Ext.AD the domain controllers are checked before the session
                            // error is set and the exception rethrown.
                            if (group.TargetExtension == "PM.Ext.AD")
                            {
                                ValidateADDomainControllers(ps);
                            }
                            session.RiseError(e.Message);
                            session.ValidateSession();
                            PolicyManagerWindowsService.GetLog().Trace(e, "[GroupMainExecutionProcess]PowerShell Main >>");
                            throw;
                        }
                        #endregion remediation
                        // --------------------------------------------------------------------------------------
                    }
                    else
                    {
                        RestrictedGroupEngine.ProcessGroup(context, session.DbManager);
                    }


                    session.ResetError();
                    session.ValidateSession();
                }
                catch (Exception e)
                {
                    PolicyManagerWindowsService.GetLog().Trace(e, "[GroupMainExecutionProcess]PowerShell Main >>");
                    throw;
                }

                // Per-group errors do not throw, so the counter alone decides the result.
                if (rhr.ObjectsErrors == 0)
                    rhr.Result = RunHistoryResultEnum.Success;
                else
                    rhr.Result = RunHistoryResultEnum.Error;
            }
            catch (Exception e)
            {
                rhr.ErrorDetails = ExceptionHelper.GetLDAPErrorOrDefault(e);
                rhr.Result = RunHistoryResultEnum.Error;
                rhr.ObjectsErrors++;
            }

            // The configuration snapshot, notification and work-item history run after the main
            // block even when it failed, using whatever state the context reached.
            DumpRGConfiguration(group, rhr, ps);
            RestrictedGroupEngine.ProcessNotification(context, session.DbManager);

            //---------------- restricted group process start here
            RestrictedGroupEngine.ProcessWorkitemChangeHistory(context, session.DbManager, input.ExecutionOpContext);

            // With SaveChangeHistory on, work items the context created are written through
            // Update-TgmChangeHistory in a fresh bulk buffer, and the buffer is committed even
            // when there were none. A missing function name throws from this method.
            if (group.SaveChangeHistory)
            {
                session.Host.ClearBulkCh();

                var executionCfgCtx = input.ExecutionOpContext;
                ps.Runspace.SessionStateProxy.SetVariable("CHExecutionOperationContext", executionCfgCtx);

                if (context.CreatedWorkItems.Count > 0)
                {
                    var tgmChHistoryCmdlet = session.FixedNames[group.TargetExtension].UpdateTgmChangeHistory;
                    if (string.IsNullOrWhiteSpace(tgmChHistoryCmdlet))
                        throw new Exception("Update-TgmChangeHistory functon not found.");
                    PolicyManagerWindowsService.GetLog().Trace("Update-TgmChangeHistory >>Command:{0}", tgmChHistoryCmdlet);
                    ps.Commands.Clear();
                    if (ps.Streams.Error != null)
                        ps.Streams.Error.Clear();
                    ps.AddCommand(tgmChHistoryCmdlet)
                        .AddArgument(context.CreatedWorkItems)
                        .AddArgument(!string.IsNullOrWhiteSpace(group.Name) ? group.Name : "<Empty>")
                        .AddArgument(group.RuleId.ToString());

                    try
                    {
                        ps.Invoke();
                    }
                    catch (Exception e2)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e2, "[Save tgm change history]>>");
                    }
                }

                session.Host.CommitBulkCh();
                session.Host.ClearBulkCh();
            }

            //---------------- restricted group process end here

            rhr.EndDateUtc = DateTime.UtcNow;

            // Post actions: owners are collected from every group in the context when the rule is
            // active, or only from the marked groups when it is deactivated. Each failing owner
            // call is traced and skipped, so owners from the other groups are kept.
            if (licenseValid && extensions != null && group != null)
            {
                var retPolicyAS = group;
                // run as POST actions
                if (retPolicyAS.PostCommands?.Any() == true && context != null)
                {
                    var groupOwners = new List<PSObject>();
                    try
                    {
                        var executionCfgFunction = session.FixedNames[retPolicyAS.TargetExtension].GetGroupOwners;
                        if (string.IsNullOrWhiteSpace(executionCfgFunction))
                            throw new Exception("Get-GroupOwners functon wasn't found.");

                        PolicyManagerWindowsService.GetLog().Trace("Get-GroupOwners >>Command:{0}", executionCfgFunction);
                        // The keys of AllGroups or MarkedGroups are used as the group IDs passed
                        // to Get-GroupOwners.
                        IEnumerable<string> targetsGroupIds = (!context.Rule.Deactivated) ? context.AllGroups.Keys : context.MarkedGroups.Keys;
                        foreach (var targetsGroupId in targetsGroupIds)
                        {
                            ps.Commands.Clear();
                            if (ps.Streams.Error != null)
                                ps.Streams.Error.Clear();
                            ps.AddCommand(executionCfgFunction)
                                .AddArgument(targetsGroupId);

                            try
                            {
                                Collection<PSObject> invokeResult = ps.Invoke();
                                if (invokeResult != null)
                                {
                                    foreach (var o in invokeResult)
                                    {
                                        groupOwners.Add(o);
                                    }
                                }
                            }
                            catch (Exception e1)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(e1, "[GroupMainExecutionProcess]PowerShell Get-GroupOwners1 failed");
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "[GroupMainExecutionProcess]PowerShell Get-GroupOwners2 failed");
                    }

                    // Sets the same owner variables as the dynamic path; an empty owner list gives
                    // empty variables.
                    if (groupOwners.Count > 0)
                    {
                        SetVariable(ps, "DynamicGroupOwners", groupOwners);
                        var ownerEmails = new Collection<string>();
                        foreach (var groupOwner in groupOwners)
                        {
                            string email = null;

                            if (groupOwner != null && groupOwner.BaseObject is Hashtable)
                            {
                                email = ((Hashtable)groupOwner.BaseObject)["Email"] != null ? ((Hashtable)groupOwner.BaseObject)["Email"].ToString() : null;
                                ownerEmails.Add(email);
                            }
                        }

                        SetVariable(ps, "DynamicGroupOwnersMail", ownerEmails.ToArray());
                    }
                    else
                    {
                        SetVariable(ps, "DynamicGroupOwners", new Collection<PSObject>());
                        SetVariable(ps, "DynamicGroupOwnersMail", new string[0]);
                    }
                }

                // The post commands receive the context's audit log entries as their input.
                ProcessPostCommandsRG(ps, retPolicyAS, extensions, session.AllCommandLetsInfos, context, rhr);
            }

            var pReportGenerated = ps.Runspace.SessionStateProxy.GetVariable("ReportGenerated");
            var pFormFilename = ps.Runspace.SessionStateProxy.GetVariable("FormFilename");
            if (null != pReportGenerated && pReportGenerated is bool && (bool)pReportGenerated)
            {
                if (!string.IsNullOrWhiteSpace(pFormFilename as string))
                    rhr.CreatedReportFile = (string)pFormFilename;
            }

            rhr.MailSendResult = MailSendResultEnum.NotSent;

            rhr.MailSendResult = MailSendResultEnum.NotConfigured;
            PolicyManagerWindowsService.GetLog().Trace("Notification is Not Configured");

            PolicyManagerWindowsService.GetLog().Trace("Save history record in db.");

            if (input.RunbookRuleId != Guid.Empty)
            {
                rhr.RunBookRuleId = input.RunbookRuleId;
            }

            // Saved before the completion event (ID 6228). MembersAdded stays zero on this path,
            // since restricted groups only lose members here.
            session.DbManager.AddRunHistoryRecord(rhr);

            var message = new StringBuilder();
            message.AppendLine("Restricted Group membership calculation completed.");
            message.AppendLine("Restricted Group name: " + group.Name);
            message.AppendLine("Restricted Group rule id: " + group.RuleId);
            message.AppendLine("Initiator: " + rhr.Initiator);
            message.AppendLine(string.Format("Members added: {0}", rhr.MembersAdded));
            message.AppendLine(string.Format("Members removed: {0}", rhr.MembersRemoved));
            message.AppendLine(string.Format("Total errors: {0}", rhr.ObjectsErrors));
            message.AppendLine("Started: " + FormatLocalDateTime(rhr.StartDateUtc));
            message.AppendLine("Completed: " + FormatLocalDateTime(rhr.EndDateUtc));
            message.AppendLine("Total execution time: " + FormatTotalEexecutionTime(rhr.StartDateUtc, rhr.EndDateUtc));

            EventLog.WriteEntry(PolicyManagerWindowsService._eventSource,
                        message.ToString(),
                        EventLogEntryType.Information, 6228);

            return rhr;
        }

        /// <summary>
        /// Finds the ID property name for a query rule from its first command only. It matches that
        /// command's extension by ID, case-insensitively, then the extension's
        /// QueriesForMembershipRules entry of the same name. It returns empty when either is
        /// missing and throws for null arguments; an empty array fails on the index. All commands
        /// of one rule are keyed by this single field.
        /// </summary>
        public static string GetIdFieldForCommand(List<PmExtension> pmExtModules, CmdLetCommand[] commands)
        {
            if (pmExtModules == null || commands == null)
                throw new ArgumentNullException("GetIdFieldForCommand");

            var queryCmd = commands[0];

            var referencedExtension = pmExtModules.Find(f =>
                string.Compare(f.Id, queryCmd.ExtModuleID, StringComparison.OrdinalIgnoreCase) == 0);

            if (referencedExtension == null)
                return string.Empty;

            var referencedCommand = referencedExtension.QueriesForMembershipRules.Find(c =>
                string.Compare(c.Name, queryCmd.ExtCommandID, StringComparison.OrdinalIgnoreCase) == 0);

            if (referencedCommand == null)
                return string.Empty;

            return referencedCommand.IdField;
        }

        /// <summary>
        /// Finds the ID property for one command across three catalogues of its extension, in this
        /// order: query-node commands, membership-rule queries, then object-picker commands. The
        /// first name match wins, and empty means none matched. The preview path calls it for each
        /// client command.
        /// </summary>
        public static string GetIdFieldForCommandForAllSections(List<PmExtension> pmExtModules, CmdLetCommand command)
        {
            if (pmExtModules == null)
                throw new ArgumentNullException("GetIdFieldForCommandForAllSections");

            var referencedExtension = pmExtModules.Find(f =>
                string.Compare(f.Id, command.ExtModuleID, StringComparison.OrdinalIgnoreCase) == 0);

            if (referencedExtension == null)
                return string.Empty;

            if (referencedExtension.QueryNodeCommands != null && referencedExtension.QueryNodeCommands.Count > 0)
            {
                foreach (var queryNode in referencedExtension.QueryNodeCommands)
                {
                    if ((queryNode.AvailableQueryCommands != null && queryNode.AvailableQueryCommands.Count > 0))
                    {
                        var referencedCommand = queryNode.AvailableQueryCommands.Find(c =>
                            string.Compare(c.Name, command.ExtCommandID, StringComparison.OrdinalIgnoreCase) == 0);

                        if (referencedCommand != null)
                            return referencedCommand.IdField;
                    }
                }
            }

            var referencedCommand1 = referencedExtension.QueriesForMembershipRules.Find(c =>
                string.Compare(c.Name, command.ExtCommandID, StringComparison.OrdinalIgnoreCase) == 0);

            if (referencedCommand1 != null)
                return referencedCommand1.IdField;


            if (referencedExtension.ObjectPickerCommands != null)
            {
                foreach (var objPickerQueryNode in referencedExtension.ObjectPickerCommands)
                {
                    if (objPickerQueryNode.AvaliableCommands != null && objPickerQueryNode.AvaliableCommands.Any())
                    {
                        var objPickerReferencedCommand = objPickerQueryNode.AvaliableCommands.Find(c =>
                            string.Compare(c.Name, command.ExtCommandID, StringComparison.OrdinalIgnoreCase) == 0);

                        if (objPickerReferencedCommand != null)
                            return objPickerReferencedCommand.IdField;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Computes a rule's members as an ordered collection plus a case-insensitive ID map kept
        /// in step with it. All include rules run first, in list order, then all exclude rules, so
        /// an exclusion wins wherever it sits. Example: include query {u1, u2, u3} and exclude
        /// objects {u2} give {u1, u3}. The first object seen for an ID is kept. With
        /// ruleRestrictPreview, scope rules are read and reported include-lookup failures are
        /// collected instead of thrown.
        /// </summary>
        public static Collection<PSObject> BuildMembershipList(
          PowerShell psHost,
          PSGroupPolicyRule groupRule,
          List<PmExtension> pmExtModules,
          List<CommandInfo> allCmd,
          Dictionary<string, CPSHost.FixedFuncNames> fixedNames,
          Dictionary<string, string> notFoundObjects,
            ExcludedDomains excludedDomains,
          out List<string> errors,
          out Dictionary<string, PSObject> resultSetAdded,
            bool ruleRestrictPreview = false)
        {
            errors = new List<string>();
            var currentName = "";
            var result = new Collection<PSObject>();
            resultSetAdded = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var rulesToProcess = default(List<GroupMembershipRule>);

                // In preview mode the scope rules replace the membership rules entirely; the two
                // lists are never merged.
                rulesToProcess = groupRule.MembershipRules;
                if (ruleRestrictPreview)
                    rulesToProcess = groupRule.GroupScopeMembershipRules;

                // include 
                foreach (var group in rulesToProcess)
                {
                    currentName = group.Name;

                    if (group.Type == MembershipTypenum.IncludeQuery && group.RuleQueryCommands != null && group.RuleQueryCommands.Any())
                    {
                        ValidateExcludedScopes(group.RuleQueryCommands, currentName, excludedDomains);

                        // One ID field, taken from the rule's first command, keys every command's
                        // results in this rule.
                        var idField = GetIdFieldForCommand(pmExtModules, group.RuleQueryCommands.ToArray());
                        PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList] Begin, Count:{0}>>", group.RuleQueryCommands.ToArray().Count());

                        var outData = new Collection<PSObject>();
                        foreach (var queryCmd in group.RuleQueryCommands)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList] QueryCommand: {0} >>", queryCmd.Command ?? "");

                            var commands = new Collection<PSObject>();
                            var queryResult = new Collection<PSObject>();
                            // For family-group rules the template's attribute name is passed to
                            // the include queries as a filter column. Exclude queries always pass
                            // null.
                            var filterColumn = (groupRule as PSFamilyGroupPolicyRule)?.FamilySettings?.FamilyGroupTemplate.AttributeName;
                            RuleManager.ProcessCommands(psHost, pmExtModules, new[] { queryCmd }, "Membership",
                                commands, out queryResult, allCmd, true, filterColumn);

                            PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList] QueryCommand. Results:{0} >>", queryResult != null ? queryResult.Count : 0);

                            //Process ps output variable
                            if (queryResult != null && queryResult.Any())
                            {
                                foreach (var o in queryResult)
                                {
                                    outData.Add(o);
                                }
                            }
                        }

                        PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList] End<<");

                        PolicyManagerWindowsService.GetLog().Trace<Guid>("[IncludeQuery] ID:{0}, ", group.Id);
                        foreach (var o in outData)
                        {
                            string Id = ADInfoHeleper.GetPropValueAsString(o, idField);

                            PolicyManagerWindowsService.GetLog().Trace("[IncludeQuery] Object found:{0}, ", Id ?? "");

                            // Duplicates across commands or include rules are dropped. The first
                            // object keeps its place in the ordered result and is tagged with the
                            // IdField note property.
                            if (!resultSetAdded.ContainsKey(Id))
                            {
                                o.Properties.Add(new PSNoteProperty("IdField", idField));

                                resultSetAdded.Add(Id, o);
                                result.Add(o);

                                PolicyManagerWindowsService.GetLog().Trace("[IncludeQuery] Object Added:{0}, ", Id ?? "");
                            }
                        }
                    }

                    // Object-list rules resolve each entry through the target extension's
                    // Lookup-MemberObject function, with one invocation per object.
                    if (group.Type == MembershipTypenum.IncludeObjects && group.Objects != null && group.Objects.Any())
                    {
                        //Lookup-MemberObject Function
                        var executionCfgFunction = fixedNames[groupRule.TargetExtension].LookupMemberObject;
                        if (string.IsNullOrWhiteSpace(executionCfgFunction))
                            throw new Exception("Lookup-MemberObject functon wasn't found.");
                        PolicyManagerWindowsService.GetLog().Trace("Lookup-MemberObject>>Command:{0}", executionCfgFunction);
                        foreach (var o in group.Objects)
                        {
                            psHost.Commands.Clear();
                            if (psHost.Streams.Error != null)
                                psHost.Streams.Error.Clear();
                            psHost.AddCommand(executionCfgFunction)
                                .AddArgument(o.Id);
                            PolicyManagerWindowsService.GetLog().Trace("[IncludeObjects] Lookup>>");
                            var cmdOut = default(Collection<PSObject>);
                            try
                            {
                                // An invocation exception always propagates, even in preview mode,
                                // after the object is recorded as not found.
                                cmdOut = psHost.Invoke();
                            }
                            catch (Exception exFnInvoke)
                            {
                                notFoundObjects[o.Id] = exFnInvoke.Message;
                                errors.Add(exFnInvoke.Message);
                                throw;
                            }
                            // Lookup contract: one Hashtable with Errors, Id (the name of the key
                            // property) and LookupedObject. Reported errors, a missing object or a
                            // wrong shape throw outside preview. In preview they are collected and
                            // the object is skipped.
                            if (cmdOut.Count == 1 && cmdOut[0].BaseObject is Hashtable hashTable)
                            {
                                var lookupErrors = hashTable["Errors"] as IEnumerable;
                                var error2s = string.Empty;
                                if (lookupErrors != null)
                                {
                                    error2s = string.Join(",",
                                        lookupErrors
                                        .Cast<object>()
                                        .Select(e => e.ToString())
                                        );

                                    if (!string.IsNullOrWhiteSpace(error2s))
                                    {
                                        // The lookup's error text goes into the rule's message and
                                        // is also stored in notFoundObjects under the object's ID.
                                        var error3 = string.Format(Resource.Error_LookupObjectFailedWithReason, o.DisplayName, string.Join(",", error2s));
                                        notFoundObjects[o.Id] = error3;
                                        if (!ruleRestrictPreview)
                                        {
                                            throw new Exception(error3);
                                        }
                                        errors.Add(error3);
                                        continue;
                                    }
                                }

                                // Id holds the name of the property carrying the object's key, not
                                // the key itself.
                                var idField = hashTable["Id"] as string;
                                PolicyManagerWindowsService.GetLog().Trace("[IncludeObjects] Lookup Success:{0}, ", o.Id);
                                var outDataItem = hashTable["LookupedObject"] as PSObject;
                                if (outDataItem != null && !string.IsNullOrWhiteSpace(idField))
                                {
                                    string Id = ADInfoHeleper.GetPropValueAsString(outDataItem, idField);

                                    // Each resolved object is checked against the excluded
                                    // domains. A match throws an ApplicationException, which the
                                    // outer handler wraps.
                                    ValidateExcludedScopeObjects(Id, group.Name, excludedDomains);

                                    PolicyManagerWindowsService.GetLog().Trace("[IncludeObjects] Object found:{0}, ", Id ?? "");

                                    if (!resultSetAdded.ContainsKey(Id))
                                    {
                                        // Looked-up objects are tagged with the literal "Id" as
                                        // IdField, whatever property name the lookup reported.
                                        outDataItem.Properties.Add(new PSNoteProperty("IdField", "Id")); // object lookup always have Id field


                                        resultSetAdded.Add(Id, outDataItem);
                                        result.Add(outDataItem);

                                        PolicyManagerWindowsService.GetLog().Trace("[IncludeObjects] Object Added:{0}, ", Id ?? o.Id);
                                    }
                                }
                                else
                                {
                                    var error4 = string.Format(Resource.Error_LookupObjectFailed, o.DisplayName);
                                    notFoundObjects[o.Id] = error4;
                                    if (!ruleRestrictPreview)
                                    {
                                        throw new Exception(error4);
                                    }
                                    errors.Add(error4);
                                }
                            }
                            else
                            {
                                var error4 = string.Format(Resource.Error_LookupObjectFailed, o.DisplayName);
                                notFoundObjects[o.Id] = error4;
                                if (!ruleRestrictPreview)
                                {
                                    throw new Exception(error4);
                                }
                                errors.Add(error4);
                            }
                        }
                    }
                }

                // exclude
                foreach (var group in rulesToProcess)
                {
                    // Second pass: each exclusion removes its object from both the ID map and the
                    // ordered result. IDs not present are ignored.
                    currentName = group.Name;

                    if (group.Type == MembershipTypenum.ExcludeQuery && group.RuleQueryCommands != null && group.RuleQueryCommands.Any())
                    {
                        ValidateExcludedScopes(group.RuleQueryCommands, currentName, excludedDomains);

                        var idField = GetIdFieldForCommand(pmExtModules, group.RuleQueryCommands.ToArray());
                        PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList - Exclude] Begin, Count:{0}>>", group.RuleQueryCommands.ToArray().Count());

                        var outData = new Collection<PSObject>();
                        foreach (var queryCmd in group.RuleQueryCommands)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList - Exclude] QueryCommand: {0} >>", queryCmd.Command ?? "");

                            var commands = new Collection<PSObject>();
                            var queryResult = new Collection<PSObject>();
                            // Exclude queries run without the family filter column.
                            RuleManager.ProcessCommands(psHost, pmExtModules, new[] { queryCmd }, "Membership",
                                commands, out queryResult, allCmd, true, null);

                            PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList - Exclude] QueryCommand. Results:{0} >>", queryResult != null ? queryResult.Count : 0);

                            //Process ps output variable
                            if (queryResult != null && queryResult.Any())
                            {
                                foreach (var o in queryResult)
                                {
                                    outData.Add(o);
                                }
                            }
                        }

                        PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList] End<<");

                        PolicyManagerWindowsService.GetLog().Trace<Guid>("[ExcludeQuery] ID:{0}, ", group.Id);
                        foreach (var o in outData)
                        {
                            string Id = ADInfoHeleper.GetPropValueAsString(o, idField);

                            PolicyManagerWindowsService.GetLog().Trace("[ExcludeQuery] Object found:{0}, ", Id ?? "");

                            if (resultSetAdded.ContainsKey(Id))
                            {
                                result.Remove(resultSetAdded[Id]);
                                resultSetAdded.Remove(Id);

                                PolicyManagerWindowsService.GetLog().Trace("[ExcludeQuery] Object Removed:{0}, ", Id ?? "");
                            }
                        }
                    }
                    if (group.Type == MembershipTypenum.ExcludeObjects && group.Objects != null && group.Objects.Any())
                    {
                        //Lookup-MemberObject Function
                        var executionCfgFunction = fixedNames[groupRule.TargetExtension].LookupMemberObject;
                        if (string.IsNullOrWhiteSpace(executionCfgFunction))
                            throw new Exception("Lookup-MemberObject functon wasn't found.");
                        PolicyManagerWindowsService.GetLog().Trace("Lookup-MemberObject>>Command:{0}", executionCfgFunction);
                        foreach (var o in group.Objects)
                        {
                            psHost.Commands.Clear();
                            if (psHost.Streams.Error != null)
                                psHost.Streams.Error.Clear();
                            psHost.AddCommand(executionCfgFunction)
                                .AddArgument(o.Id);
                            PolicyManagerWindowsService.GetLog().Trace("[ExcludeObjects] Lookup>>");
                            var cmdOut = default(Collection<PSObject>);
                            try
                            {
                                cmdOut = psHost.Invoke();
                            }
                            catch (Exception exFnInvoke)
                            {
                                notFoundObjects[o.Id] = exFnInvoke.Message;
                                errors.Add(exFnInvoke.Message);
                                throw;
                            }
                            // Exclude-object lookups never throw on reported errors, a missing
                            // object or a wrong result shape. Each such failure is recorded in
                            // notFoundObjects and errors and the object is skipped, so it stays
                            // included if an include rule added it.
                            if (cmdOut.Count == 1 && cmdOut[0].BaseObject is Hashtable hashTable)
                            {
                                var lookupErrors = hashTable["Errors"] as IEnumerable;
                                var errorsS = string.Empty;
                                if (lookupErrors != null)
                                {
                                    var errorsStringArray = lookupErrors.Cast<object>().Select(e => e.ToString()).ToArray();
                                    errorsS = string.Join(",", errorsStringArray);
                                    if (!string.IsNullOrWhiteSpace(errorsS))
                                    {
                                        notFoundObjects[o.Id] = errorsS;
                                        errors.Add(errorsS);
                                        continue;
                                    }
                                }

                                var idField = hashTable["Id"] as string;
                                var outDataItem = hashTable["LookupedObject"] as PSObject;
                                if (outDataItem != null && !string.IsNullOrWhiteSpace(idField))
                                {
                                    string Id = ADInfoHeleper.GetPropValueAsString(outDataItem, idField);

                                    ValidateExcludedScopeObjects(Id, group.Name, excludedDomains);

                                    if (resultSetAdded.ContainsKey(Id))
                                    {
                                        result.Remove(resultSetAdded[Id]);
                                        resultSetAdded.Remove(Id);

                                        PolicyManagerWindowsService.GetLog().Trace("[ExcludeObjects] Object Removed:{0}, ", Id ?? o.Id);
                                    }
                                }
                                else
                                {
                                    // This message uses the object ID, whereas include-object
                                    // failures use the display name.
                                    var error4 = string.Format("Failed to lookup object: {0}", o.Id);
                                    notFoundObjects[o.Id] = error4;
                                    errors.Add(error4);
                                }
                            }
                            else
                            {
                                var error4 = "Lookup-MemberObject function failed.";
                                notFoundObjects[o.Id] = error4;
                                errors.Add(error4);
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Wraps any failure with the current rule name and adds "Reason: " only when the
                // inner message lacks it. Example: inner "Timeout" in rule R1 gives "Failed to
                // process membership rule: R1. Reason: Timeout". The wrapper is a plain Exception,
                // so callers no longer see the ApplicationException raised by the excluded-domain
                // checks.
                throw new Exception(string.Format("Failed to process membership rule: {0}. {2}{1}", currentName, e.Message, (e.Message != null && e.Message.Contains("Reason:") == false) ? "Reason: " : ""));
            }
            return result;


        }

        /// <summary>
        /// Resolves the target group through the lookup function and returns the value of the
        /// property named by the result's Id, or null. Errors reported by the function are only
        /// traced and do not stop the ID from being read. Any exception, including one from reading
        /// a missing result, is traced and yields null.
        /// </summary>
        private static string LookupTargetGroup(string commandFunction, PowerShell psHost, ObjectIdentity obj)
        {
            try
            {
                psHost.Commands.Clear();
                if (psHost.Streams.Error != null)
                    psHost.Streams.Error.Clear();
                psHost.AddCommand(commandFunction)
                    .AddArgument(obj.Id);
                PolicyManagerWindowsService.GetLog().Trace("[LookupTargetGroup] Lookup>>");
                var cmdOut = default(Collection<PSObject>);
                try
                {
                    cmdOut = psHost.Invoke();
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "LookupTargetGroup failed 1.");
                }
                if (cmdOut.Count == 1 && cmdOut[0].BaseObject is Hashtable hashTable)
                {
                    var errors = hashTable["Errors"] as IEnumerable;
                    var error2s = string.Empty;
                    if (errors != null)
                    {
                        error2s = string.Join(",",
                            errors
                            .Cast<object>()
                            .Select(e => e.ToString())
                            );

                        if (!string.IsNullOrWhiteSpace(error2s))
                        {
                            var error3 = string.Format(Resource.Error_LookupObjectFailedWithReason, obj.DisplayName, string.Join(",", error2s));
                            PolicyManagerWindowsService.GetLog().Trace("LookupTargetGroup failed. Reason: {0}", error3);
                        }
                    }

                    var idField = hashTable["Id"] as string;
                    PolicyManagerWindowsService.GetLog().Trace("LookupTargetGroup Lookup Success:{0}, ", obj.Id);
                    var outDataItem = hashTable["LookupedObject"] as PSObject;
                    if (outDataItem != null && !string.IsNullOrWhiteSpace(idField))
                    {
                        string Id = ADInfoHeleper.GetPropValueAsString(outDataItem, idField);
                        PolicyManagerWindowsService.GetLog().Trace("LookupTargetGroup Object found: {0}, ", Id ?? obj.Id);
                        return Id;
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "LookupTargetGroup failed 2.");
            }
            return null;
        }

        /// <summary>
        /// Rejects query commands whose scope parameters point into an excluded domain. Only
        /// commands listed in ScopeCommandsMap are checked, and only the parameters the map names,
        /// matched case-insensitively across Parameters and CommonParameters. On the first match,
        /// DN values are shown as canonical names, and an ApplicationException names the scope, the
        /// exclusion, the rule, the command and the parameter.
        /// </summary>
        private static void ValidateExcludedScopes(List<CmdLetCommand> commands, string ruleName, ExcludedDomains excludedDomains)
        {
            if (commands == null)
                return;

            foreach (var c in commands)
            {
                string[] parameters;
                // Commands absent from ScopeCommandsMap are not checked at all.
                if (ScopeCommandsMap.TryGetValue(c.ExtCommandID, out parameters))
                {
                    if (parameters == null)
                        continue;

                    var scopeParameters = c.Parameters?.Where(_ => parameters.Any(__ => StringComparer.OrdinalIgnoreCase.Equals(__, _.ParamName))).ToList() ?? new List<CmdLetParamsInfo>();
                    if (c.CommonParameters != null)
                        scopeParameters.AddRange(c.CommonParameters.Where(_ => parameters.Any(__ => StringComparer.OrdinalIgnoreCase.Equals(__, _.ParamName))));

                    foreach (var param in scopeParameters)
                    {
                        string scopeMatch = null;
                        string excludeMatch = null;

                        // On a match, IsExlcudedScope fills scopeMatch and excludeMatch with the
                        // values used in the message.
                        if (excludedDomains.IsExlcudedScope(param.ParamName, param.Value, ref scopeMatch, ref excludeMatch))
                        {

                            if (!string.IsNullOrWhiteSpace(scopeMatch) && QuickSearchUtils.IsDn(scopeMatch))
                            {
                                scopeMatch = DNPathHelpers.GetCanonicalNameForDnS(scopeMatch);
                            }
                            if (!string.IsNullOrWhiteSpace(excludeMatch) && QuickSearchUtils.IsDn(excludeMatch))
                            {
                                excludeMatch = DNPathHelpers.GetCanonicalNameForDnS(excludeMatch);
                            }

                            throw new ApplicationException(string.Format(Resource.Error_ScopeObjectIsFromExcludedScope, scopeMatch, excludeMatch, ruleName, c.DisplayName, param.ParamName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rejects a single looked-up member whose ID falls in an excluded domain. DNs are shown as
        /// canonical names in the message, together with the rule name.
        /// </summary>
        private static void ValidateExcludedScopeObjects(string dn, string displayName, ExcludedDomains excludedDomains)
        {
            string excludeMatch = null;

            if (excludedDomains.IsExlcudedObject(dn, ref excludeMatch))
            {

                if (!string.IsNullOrWhiteSpace(dn) && QuickSearchUtils.IsDn(dn))
                {
                    dn = DNPathHelpers.GetCanonicalNameForDnS(dn);
                }
                if (!string.IsNullOrWhiteSpace(excludeMatch) && QuickSearchUtils.IsDn(excludeMatch))
                {
                    excludeMatch = DNPathHelpers.GetCanonicalNameForDnS(excludeMatch);
                }

                throw new ApplicationException(string.Format(Resource.Error_ObjectIsFromExcludedScope, dn, excludeMatch, displayName));
            }
        }

        /// <summary>
        /// Same check for the target group itself, with its own message and no rule name.
        /// </summary>
        private static void ValidateExcludedGroupObject(string dn, ExcludedDomains excludedDomains)
        {
            string excludeMatch = null;

            if (excludedDomains.IsExlcudedObject(dn, ref excludeMatch))
            {

                if (!string.IsNullOrWhiteSpace(dn) && QuickSearchUtils.IsDn(dn))
                {
                    dn = DNPathHelpers.GetCanonicalNameForDnS(dn);
                }
                if (!string.IsNullOrWhiteSpace(excludeMatch) && QuickSearchUtils.IsDn(excludeMatch))
                {
                    excludeMatch = DNPathHelpers.GetCanonicalNameForDnS(excludeMatch);
                }

                throw new ApplicationException(string.Format(Resource.Error_GroupIsFromExcludedScope, dn, excludeMatch));
            }
        }

        /// <summary>
        /// Runs the preview job through the session manager and returns its rows, or an empty list
        /// when the answer or any nested part of it is null.
        /// </summary>
        public static List<PpObj> MakePreviewGroup(object input)
        {
            var runContext = (PolicyRunContext)input;
            var answer = runContext.RuleManager.PsSessionManager.DoJob(ActionCommandEnum.PreviewMembersGroupOperation, RuleManager.FromPolicyRunContext(runContext));
            if (answer != null &&
                answer.PreviewDataResults != null &&
                answer.PreviewDataResults.Data != null)
                return answer.PreviewDataResults.Data;
            return new List<PpObj>();
        }

        /// <summary>
        /// Runs the same preview job and maps every returned "Id" value to false,
        /// case-insensitively. Duplicates collapse to one key and rows without an Id are skipped.
        /// Every value in the result is false.
        /// </summary>
        public static Dictionary<string, bool> ValidateMembersEligibility(object input)
        {
            var runContext = (PolicyRunContext)input;
            var answer = runContext.RuleManager.PsSessionManager.DoJob(ActionCommandEnum.PreviewMembersGroupOperation, RuleManager.FromPolicyRunContext(runContext));
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            if (answer != null &&
                answer.PreviewDataResults != null &&
                answer.PreviewDataResults.Data != null)
            {
                foreach (var item in answer.PreviewDataResults.Data)
                {
                    if (item != null && item.Vals != null)
                    {
                        var id = item.Vals.FirstOrDefault(a => a.Pn == "Id");

                        if (id != null && id.Pv != null)
                            result[id.Pv] = false;
                    }
                }
            }

            return result;

        }

        /// <summary>
        /// The family preview and family operation flags route to the family-group engine, with the
        /// operation flag passed along; everything else uses the dynamic-group preview.
        /// </summary>
        public static List<PpObj> MakePreviewGroupOperation(PSGenericSession session, PolicyTaskInfo input)
        {
            var previewFamily = input.ExecutionContext.Flags.HasFlag(ExecutionFlagsEnum.RestrictPreviewFamilyFiltered);
            var familyOperation = input.ExecutionContext.Flags.HasFlag(ExecutionFlagsEnum.RestrictFamilyGroupOperation);

            if (previewFamily || familyOperation)
            {
                return FamilyGroups.GroupEngineFGs.MakePreviewGroupOperationFamily(session, input, familyOperation);
            }
            else
            {
                return MakePreviewGroupOperationDG(session, input);
            }
        }

        /// <summary>
        /// Previews members without changing any group. The input is either a rule ID (ParamGuid)
        /// or a client command list (ParamList); with neither, an empty list is returned. For a
        /// rule, the flags pick the scope rules (RestrictPreview), a non-eligibility check of given
        /// IDs (RestrictPreviewWithUnscoped) or the membership rules. Client commands run one by
        /// one and are deduplicated. Query-phase failures are recorded on the session, and all
        /// failures are rethrown.
        /// </summary>
        public static List<PpObj> MakePreviewGroupOperationDG(PSGenericSession session, PolicyTaskInfo input)
        {
            PolicyManagerWindowsService.GetLog().Trace("MakePreviewGroupOperationDG>>");

            var ps = session.GetPowerShell();
            var res = new List<PpObj>();
            var rules = session.DbManager.GetGroupsObj();

            var cmdLetsFromClient = input.ParamList;
            var objInBase = input.ParamGuid;

            try
            {
                if (objInBase == Guid.Empty)
                {
                    if (cmdLetsFromClient == null || cmdLetsFromClient.Count == 0)
                        return res;
                }

                /* This hashtable is used to store all object, used by custom scripts */
                var globalHashTable = new System.Collections.Hashtable();

                var extensions = session.GetModules();

                var commands = new List<CmdLetCommand>();

                var query = new PSQueryPolicyRule();
                // A null ExecutionContext clears both flags.
                var restritPreview = input.ExecutionContext != null && input.ExecutionContext.Flags.HasFlag(ExecutionFlagsEnum.RestrictPreview); // Allow preview for non query part
                var restritPreviewWithUnscoped = input.ExecutionContext != null && input.ExecutionContext.Flags.HasFlag(ExecutionFlagsEnum.RestrictPreviewWithUnscoped); // Check Eliglibility for Preview

                // Abstracts a rule
                PSGroupPolicyRule groupRule = null;
                if (objInBase != Guid.Empty)
                {
                    groupRule = rules.Find(f => f.RuleId == objInBase) as PSGroupPolicyRule;
                    if (groupRule == null)
                    {
                        // if rule definition cannot be found locally (thus in the replica), maybe we're in a DC.
                        // Let see if it was replicated in the previously gathered patch.
                        var rs = session.DbManager.GetReplicationSettings(false);
                        // The replicated copy is consulted only in the Replica role. Elsewhere a
                        // missing rule ends with the membership error below.
                        if (rs != null && rs.ReplicationRole == ReplicationRoleEnum.Replica)
                        {
                            groupRule = session.DbManager.GetGroupObjectRepl(objInBase) as PSGroupPolicyRule;
                        }
                    }

                    if (groupRule == null)
                        throw new Exception(Resource.Error_MembershipCmdletwasntspecified);

                    commands = new List<CmdLetCommand>();

                    //Adding Membership Queries to CmdLetsToExecute collection
                    if (restritPreviewWithUnscoped && groupRule != null)
                    {
                        // The restricted configuration must be valid before eligibility is
                        // checked.
                        RestrictedGroupEngine.ValidateConfiguration(groupRule);
                    }

                    if (restritPreview)
                    {
                        if (groupRule == null || groupRule.GroupScopeMembershipRules == null || !groupRule.GroupScopeMembershipRules.Any())
                            throw new Exception(Resource.Error_MembershipCmdletwasntspecified);
                        foreach (var group in groupRule.GroupScopeMembershipRules)
                        {
                            if (group.Type == MembershipTypenum.IncludeQuery || group.Type == MembershipTypenum.ExcludeQuery)
                                commands.AddRange(group.RuleQueryCommands);
                        }
                    }
                    else
                    {
                        // Missing membership rules are tolerated only for an eligibility check or
                        // a rule in restriction mode; otherwise the preview fails.
                        if (groupRule == null || groupRule.MembershipRules == null || !groupRule.MembershipRules.Any())
                        {
                            if (!restritPreviewWithUnscoped && !groupRule.RestrictionRuleMode)
                                throw new Exception(Resource.Error_MembershipCmdletwasntspecified);
                        }

                        if (groupRule?.MembershipRules?.Count > 0)
                        {
                            foreach (var group in groupRule.MembershipRules)
                            {
                                if (group.Type == MembershipTypenum.IncludeQuery || group.Type == MembershipTypenum.ExcludeQuery)
                                    commands.AddRange(group.RuleQueryCommands);
                            }
                        }
                    }


                    var cmdLet = new CmdLetCommand { ExtModuleID = groupRule.TargetExtension };
                    commands.Add(cmdLet);

                    // Same licence rule as the run paths, but the status read is guarded by
                    // session.Sync rather than RuleManager.SyncObj.
                    var licenseModuleId = $"{groupRule.TargetExtension}-DG";
                    var forceExecuteWithEssentialsLicense = session.HasValidEssentialsLicense() && groupRule.TargetExtension == "PM.Ext.AD"; // essentials license is allowed to execute AD groups.
                    if (!session.HasValidEnterpriseLicense() && !forceExecuteWithEssentialsLicense)
                    {
                        lock (session.Sync)
                        {
                            var status = session.LicensesStatus;
                            var extName = string.Empty;
                            var ext = extensions.Find(p => string.CompareOrdinal(p.Id, groupRule.TargetExtension) == 0);
                            if (ext != null)
                                extName = $"{ext.Name} - Dynamic Groups";

                            if (!status[licenseModuleId].Valid)
                                throw new Exception(string.Format(Resource.Error_InvalidLicense, extName,
                                    status[licenseModuleId].LicenseMessage));
                        }
                    }
                }
                else
                {
                    // Client commands are wrapped into query, so the disabled-extension check
                    // below covers the extensions they reference.
                    if (cmdLetsFromClient != null && cmdLetsFromClient.Count > 0)
                    {
                        commands = cmdLetsFromClient;

                        query = new PSQueryPolicyRule { QueryCommands = new List<CmdLetCommand>(commands) };
                    }
                }


                HashSet<string> extUsedInRule;
                RuleManager.UsedInRules(query, extensions, false, out extUsedInRule);

                var extDisabledCache = session.DbManager.GetExtDisabledStatus();
                CPSPsHost.InitExtEnabledVariable(ps, extDisabledCache);

                foreach (var ext in extensions)
                {
                    if (extUsedInRule.Contains(ext.Id))
                        if (ext.CanBeDisabled && extDisabledCache.ContainsKey(ext.Id) && !extDisabledCache[ext.Id])
                            throw new Exception(string.Format(Resource.Error_ExtensionIsDisabled, ext.Name));
                }

                // InitVariables gets a new list holding the same extension objects.
                var extensionsCopy = new List<PmExtension>();
                foreach (var ext in extensions)
                    extensionsCopy.Add(ext);

                CPSPsHost.InitVariables(ps, extensionsCopy, session.DbManager, null, input.Parameters);

                //  default hastable store all objects in memory
                if (ps.Runspace.SessionStateProxy.GetVariable("GlobalHashTable") == null)
                {
                    ps.Runspace.SessionStateProxy.SetVariable("GlobalHashTable", globalHashTable);
                }

                var allCmd = session.AllCommandLetsInfos;

                //  MAIN
                try
                {
                    if (groupRule != null)
                    {
                        // support unscoped membership preview
                        // Membership preview but w/o filter
                        if (restritPreviewWithUnscoped)
                        {
                            var errorList = default(List<string>);
                            var eligibleMembersSetById = default(HashSet<string>);
                            var existingMembersSetById = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            // MemberIds is a JSON array of ID strings, for example ["a","b","c"].
                            // If the membership rules match only a and c, the returned rows hold
                            // b. A missing or blank value leaves the set empty, and
                            // RgGetNonEligibleMembers then returns nothing without running a
                            // query.
                            if (input.Parameters != null)
                            {
                                var membersVal = input.Parameters.FirstOrDefault(a => a.Id == "MemberIds");
                                if (membersVal != null && !string.IsNullOrWhiteSpace(membersVal.Val))
                                {
                                    var members = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(membersVal.Val);

                                    foreach (var item in members)
                                    {
                                        if (!existingMembersSetById.Contains(item))
                                            existingMembersSetById.Add(item);
                                    }
                                }
                            }

                            // Each non-eligible ID becomes a row with a single "Id" value, the row
                            // shape ValidateMembersEligibility reads.
                            return RgGetNonEligibleMembers(ps, groupRule, extensions, allCmd, session.FixedNames, out errorList, existingMembersSetById)
                                .Select(a => new PpObj
                                {
                                    Vals = new List<PpObjVals>
                                        {
                                            new PpObjVals { Pn = "Id", Pv = a }
                                        }
                                })
                                .ToList();
                        }
                        else
                        {
                            var errorList = default(List<string>);
                            var allowedGroupMembersById = default(Dictionary<string, PSObject>);
                            var membersGuidToCompare = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // result of ad lookup to order wf membership
                            // Rule preview through BuildMembershipList. With RestrictPreview the
                            // scope rules are listed and reported lookup failures are collected
                            // instead of thrown. The collected errors are not returned to the
                            // caller.
                            var excludedDomains = new ExcludedDomains(ps, CPSPsHost.GetCurrentManagedDomainSettings(session.DbManager));
                            res = RuleManager.GetFromOutData(BuildMembershipList(ps, groupRule, extensions, allCmd, session.FixedNames, membersGuidToCompare, excludedDomains,
                               out errorList, out allowedGroupMembersById, restritPreview));
                        }

                    }
                    //  Are we group operation or preview?
                    else if (commands.Count() != 0)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[Preview] Begin, Count:{0}>>", commands.Count);

                        var outData = new Collection<PSObject>();
                        var allCmdLets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        // support process dynamic group only
                        PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList] Begin, Count:{0}>>", commands.ToArray().Count());

                        {
                            foreach (var queryCmd in commands)
                            {
                                // Each client command gets its own ID field from all catalogues.
                                // Results are deduplicated case-insensitively across commands, and
                                // the first object for each ID is kept.
                                var idField = GetIdFieldForCommandForAllSections(extensions, queryCmd);

                                PolicyManagerWindowsService.GetLog().Trace("[Preview] QueryCommand: {0} >>", queryCmd.Command ?? "");
                                var commands2 = new Collection<PSObject>();
                                var queryResult = new Collection<PSObject>();
                                RuleManager.ProcessCommands(ps, extensions, new[] { queryCmd }, "Preview",
                                    commands2, out queryResult, allCmd, true, null);

                                PolicyManagerWindowsService.GetLog().Trace("[Preview] QueryCommand. Results:{0} >>", queryResult != null ? queryResult.Count : 0);

                                //Process ps output variable
                                if (queryResult != null && queryResult.Any())
                                {
                                    foreach (var o in queryResult)
                                    {
                                        string Id = ADInfoHeleper.GetPropValueAsString(o, idField);

                                        PolicyManagerWindowsService.GetLog().Trace("[Preview] Object found:{0}, ", Id ?? "");

                                        if (!allCmdLets.Contains(Id))
                                        {
                                            allCmdLets.Add(Id);
                                            outData.Add(o);
                                            PolicyManagerWindowsService.GetLog().Trace("[Preview] Object Added:{0}, ", Id ?? "");
                                        }
                                    }
                                }
                            }
                        }

                        PolicyManagerWindowsService.GetLog().Trace("[Preview] End<<");
                        // GetFromOutData turns the collected objects into preview rows.
                        res = RuleManager.GetFromOutData(outData);
                    }
                }
                catch (Exception e)
                {
                    // Same failure handling as the run paths: AD domain-controller check, session
                    // error, validation, then rethrow.
                    if (groupRule?.TargetExtension == "PM.Ext.AD")
                    {
                        ValidateADDomainControllers(ps);
                    }
                    session.RiseError(e.Message);
                    session.ValidateSession();
                    PolicyManagerWindowsService.GetLog().Trace(e, "[MainExecutionProcess]PowerShell Main >>");
                    throw;
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "[MakePreviewGroup]PowerShell Main >>");
                throw;
            }

            PolicyManagerWindowsService.GetLog().Trace("MakePreviewGroup<<");

            // A full garbage collection runs only on this final return path; the early returns and
            // exceptions skip it.
            GC.Collect();

            return res;
        }

        /// <summary>
        /// Runs the runspace command ValidateADDomainControllers as a script and discards its
        /// output; any failure is only traced. Commands are cleared before and after, so the
        /// caller's next AddCommand starts from an empty pipeline.
        /// </summary>
        internal static void ValidateADDomainControllers(PowerShell ps)
        {
            try
            {
                ps.Commands.Clear();
                ps.AddScript("ValidateADDomainControllers").Invoke();
                ps.Commands.Clear();
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "[ValidateADDomainControllers]>>");
            }
        }

        /// <summary>
        /// Runs the rule's post commands with the changed members as input. The data holds first
        /// the objects for IDs reported as added, then those reported as removed, taken from the
        /// planned dictionaries. Reported IDs without a planned object are skipped, and an existing
        /// Action property is not added twice. Every exception is logged at error level and
        /// swallowed, so post actions never change the run's result.
        /// </summary>
        private static void ProcessPostCommandsDG(PowerShell psHost, PSGroupPolicyRule retPolicy, List<PmExtension> pmExtModules, List<CommandInfo> allCommands,
            Dictionary<string, PSObject> toAdd, Dictionary<string, PSObject> toRemove, List<string> added, List<string> removed,
            RunHistoryRecord rhr)
        {
            PolicyManagerWindowsService.GetLog().Trace("GroupEngine.ProcessPostCommandsDG>>");
            if (retPolicy.PostCommands != null && retPolicy.PostCommands.Any())
            {
                try
                {
                    SetVariable(psHost, "TargetExtension", retPolicy.TargetExtension);
                    SetVariable(psHost, "RunHistory", rhr);
                    // RuleName holds the rule name after CPSHost.CleanFileName, not the raw name.
                    SetVariable(psHost, "RuleName", CPSHost.CleanFileName(retPolicy.Name));

                    // The form variables are initialised for output before the commands run.
                    CPSHost.InitFormVariables(psHost, pmExtModules, retPolicy, allCommands, CPSHost.VariableInitType.Output, false, false, false);

                    var data = new Collection<PSObject>();
                    if (added != null)
                    {
                        foreach (var item in added)
                        {
                            PSObject o;
                            if (toAdd.TryGetValue(item, out o) && o != null)
                            {
                                if (o.Properties["Action"] == null)
                                    o.Properties.Add(new PSNoteProperty("Action", "Added"));
                                data.Add(o);
                            }
                        }
                    }
                    if (removed != null)
                    {
                        foreach (var item in removed)
                        {
                            PSObject o;
                            if (toRemove.TryGetValue(item, out o) && o != null)
                            {
                                if (o.Properties["Action"] == null)
                                    o.Properties.Add(new PSNoteProperty("Action", "Removed"));
                                data.Add(o);
                            }
                        }
                    }

                    var outData = new Collection<PSObject>();

                    PolicyManagerWindowsService.GetLog().Trace("Run Post Actions, Count:{0}>>", retPolicy.PostCommands.Count);
                    // The post commands run as one set under the "PostResults" label, with the
                    // changed-member data as input.
                    RuleManager.ProcessCommands(psHost, pmExtModules, retPolicy.PostCommands.ToArray(), "PostResults",
                        data, out outData, allCommands, false, null);
                    PolicyManagerWindowsService.GetLog().Trace("Run Post Actions<<");
                }
                catch (Exception e)
                {
                    PolicyManagerWindowsService.GetLog().Error(e, "GroupEngine.ProcessPostCommandsDG: error");
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("GroupEngine.ProcessPostCommandsDG<<");
        }

        /// <summary>
        /// Runs post commands for a restricted group, feeding them the context's audit-log entries
        /// and an AuditLog variable. The AuditLog's Errors grows by the counts of all error lists
        /// plus ObjectsErrors; for example, 1 build error, 2 removal errors and 3 object errors add
        /// 6. Exceptions are logged and swallowed.
        /// </summary>
        private static void ProcessPostCommandsRG(PowerShell psHost, PSGroupPolicyRule groupRule, List<PmExtension> pmExtModules, List<CommandInfo> allCommands,
            RestrictedGroupContext rgContext, RunHistoryRecord rhr)
        {
            PolicyManagerWindowsService.GetLog().Trace("GroupEngine.ProcessPostCommandsRG>>");
            if (groupRule.PostCommands != null && groupRule.PostCommands.Any())
            {
                try
                {
                    SetVariable(psHost, "TargetExtension", groupRule.TargetExtension);
                    SetVariable(psHost, "RunHistory", rhr);
                    SetVariable(psHost, "RuleName", CPSHost.CleanFileName(groupRule.Name));
                    var auditLog = AuditLogPsObject.Build(groupRule, rgContext);
                    auditLog.Errors += (rhr.BuildMembershipErrors?.Count ?? 0) +
                        (rhr.MembersAddedErrors?.Count ?? 0) +
                        (rhr.MembersRemovedErrors?.Count ?? 0) +
                        (rhr.MembersUpdateErrors?.Count ?? 0) +
                        rhr.ObjectsErrors;

                    SetVariable(psHost, "AuditLog", auditLog);

                    CPSHost.InitFormVariables(psHost, pmExtModules, groupRule, allCommands, CPSHost.VariableInitType.Output, false, false, false);

                    var data = new Collection<PSObject>();
                    if (rgContext != null)
                    {
                        foreach (var o in rgContext.AuditLog.ConvertToPsObjects())
                        {
                            data.Add(o);
                        }
                    }

                    var outData = new Collection<PSObject>();

                    PolicyManagerWindowsService.GetLog().Trace("Run Post Actions, Count:{0}>>", groupRule.PostCommands.Count);
                    RuleManager.ProcessCommands(psHost, pmExtModules, groupRule.PostCommands.ToArray(), "PostResults",
                        data, out outData, allCommands, false, null);
                    PolicyManagerWindowsService.GetLog().Trace("Run Post Actions<<");
                }
                catch (Exception e)
                {
                    PolicyManagerWindowsService.GetLog().Error(e, "GroupEngine.ProcessPostCommandsRG: error");
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("GroupEngine.ProcessPostCommandsRG<<");
        }

        /// <summary>
        /// Signature of the resolvers in getO365ObjectType: each returns whether a type and a
        /// display name could be produced.
        /// </summary>
        private delegate bool GetO365ObjectNameAndTypeDelegate(PSObject psObject, out string type, out string name);

        /// <summary>
        /// Logs only the name, never the value, then sets the runspace variable that later scripts
        /// read by that name.
        /// </summary>
        internal static void SetVariable(PowerShell psHost, string name, object value)
        {
            PolicyManagerWindowsService.GetLog().Trace("Set Variable: {0}", name);
            psHost.Runspace.SessionStateProxy.SetVariable(name, value);
        }

        /// <summary>
        /// Sets the TargetExtension runspace variable from the rule and logs the value.
        /// </summary>
        private static void SetTargetExtension(PowerShell psHost, PSGroupPolicyRule retPolicy)
        {
            PolicyManagerWindowsService.GetLog().Trace("Set TargetExtension: {0}", retPolicy.TargetExtension);
            psHost.Runspace.SessionStateProxy.SetVariable("TargetExtension", retPolicy.TargetExtension);
        }

        /// <summary>
        /// Post-processes the IDs an extension reported as changed. With addReportProperties,
        /// cached objects get report fields: ObjectType and Name for Office 365 targets, and Name
        /// and CanonicalName derived from the ID as a DN for AD targets. With saveChangeHistory,
        /// each ID goes into the added or removed list, with a canonical name only for AD. IDs
        /// missing from the cache still get history entries. With neither flag set, nothing
        /// happens.
        /// </summary>
        internal static void StoreProperties(
            bool addReportProperties,
            bool saveChangeHistory,
            List<string> performed,
            Dictionary<string, PSObject> objectCache,
            RunHistoryRecord rhr,
            bool isO365,
            bool isAd,
            bool addOperation
            )
        {
            if (!addReportProperties && !saveChangeHistory)
                return;

            foreach (var perform in performed)
            {
                string canonicalName = null;
                PSObject queriedObject = null;

                if (isAd)
                {
                    // For AD targets the reported ID is treated as a DN.
                    canonicalName = DNPathHelpers.GetCanonicalNameForDnS(perform);
                }

                if (addReportProperties && objectCache.TryGetValue(perform, out queriedObject))
                {

                    if (isO365)
                    {
                        string type;
                        string name;

                        // Unresolved Office 365 objects still get report fields: ObjectType
                        // "Unknown", and the reported ID as Name.
                        if (TryResolveO365ObjectType(queriedObject, out type, out name))
                        {
                            queriedObject.Properties.Add(new PSNoteProperty("ObjectType", type));
                            queriedObject.Properties.Add(new PSNoteProperty("Name", name));
                        }
                        else
                        {
                            queriedObject.Properties.Add(new PSNoteProperty("ObjectType", "Unknown"));
                            queriedObject.Properties.Add(new PSNoteProperty("Name", perform));
                        }
                    }

                    if (isAd)
                    {
                        queriedObject.Properties.Add(new PSNoteProperty("Name", DNPathHelpers.GetNameForDnS(perform)));
                        queriedObject.Properties.Add(new PSNoteProperty("CanonicalName", canonicalName));
                    }
                }

                if (saveChangeHistory)
                {
                    if (addOperation)
                    {
                        rhr.MembersAddedList.Add(new RhMemberRecord
                        {
                            Dn = perform,
                            CanonicalName = canonicalName,
                        });
                    }
                    else
                    {
                        rhr.MembersRemovedList.Add(new RhMemberRecord
                        {
                            Dn = perform,
                            CanonicalName = canonicalName,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Resolvers keyed by the full .NET type name of the object's BaseObject, matched
        /// case-insensitively. "default" is the fallback TryResolveO365ObjectType uses for unlisted
        /// types. UserType "1" and "2" map to User and Guest; other values pass through unchanged.
        /// </summary>
        static readonly Dictionary<string, GetO365ObjectNameAndTypeDelegate> getO365ObjectType = new Dictionary<string, GetO365ObjectNameAndTypeDelegate>(StringComparer.OrdinalIgnoreCase)
        {
            // Microsoft.Online.Administration API
            {"Microsoft.Online.Administration.User", (PSObject psObject, out string type, out string name) =>
            {
                type = ADInfoHeleper.GetPropValueAsString(psObject, "UserType");
                if (type == "1")
                    type = "User";
                if (type == "2")
                    type = "Guest";

                name = ADInfoHeleper.GetPropValueAsString(psObject, "UserPrincipalName");
                return true;
            } },
            {"Microsoft.Online.Administration.Group", (PSObject psObject, out string type, out string name) =>{
                type = "Group";
                name = ADInfoHeleper.GetPropValueAsString(psObject, "DisplayName");
                return true;
            } },
            {"Microsoft.Online.Administration.Contact", (PSObject psObject, out string type, out string name) =>{
                type = "Contact";
                name = ADInfoHeleper.GetPropValueAsString(psObject, "DisplayName");
                return true;
            } },
            {"Microsoft.Online.Administration.ServicePrincipal", (PSObject psObject, out string type, out string name) =>{
                type = "ServicePrincipal";
                name = ADInfoHeleper.GetPropValueAsString(psObject, "DisplayName");
                return true;
            } },
            {"Microsoft.Online.Administration.GroupMember", (PSObject psObject, out string type, out string name) =>{
                // A User member is named by EmailAddress; any other member type is named by
                // DisplayName.
                type = ADInfoHeleper.GetPropValueAsString(psObject, "GroupMemberType");
                if (StringComparer.OrdinalIgnoreCase.Equals(type, "User"))
                {
                    name = ADInfoHeleper.GetPropValueAsString(psObject, "EmailAddress");
                }
                else
                {
                    name = ADInfoHeleper.GetPropValueAsString(psObject, "DisplayName");
                }
                return true;
            } },
            // Cgraph API
            {"System.Management.Automation.PSCustomObject", GetCgraphType },
            {"Cyverex.Graph.PowerShell.Model.User", (PSObject psObject, out string type, out string name) =>{
                // UserType "Member" is shown as User; other values, such as Guest, stay as
                // returned.
                type = ADInfoHeleper.GetPropValueAsString(psObject, "UserType");
                if (type == "Member")
                    type = "User";

                name = ADInfoHeleper.GetPropValueAsString(psObject, "UserPrincipalName");
                return true;
            } },
            // default
            {"default", GetCgraphType },
        };

        /// <summary>
        /// Derives type and name from a CGraphType property. Without it, only objects whose
        /// TypeNames include "Selected.Microsoft.Online.Administration.User" resolve, as User or as
        /// Guest when UserType is "2"; all others return false. A value starting with
        /// "microsoft.graph." loses that prefix and gets a capital first letter, so
        /// "microsoft.graph.group" becomes "Group". A user whose UserType is "Guest" becomes Guest,
        /// and any other value gives "Unknown".
        /// </summary>
        private static bool GetCgraphType(PSObject psObject, out string type, out string name)
        {
            type = ADInfoHeleper.GetPropValueAsString(psObject, "CGraphType");

            name = null;

            if (string.IsNullOrEmpty(type))
            {
                if (psObject.TypeNames != null && psObject.TypeNames.Any(a => StringComparer.OrdinalIgnoreCase.Equals("Selected.Microsoft.Online.Administration.User", a)))
                {
                    //
                    // tenant o365 node, fallback 
                    //
                    type = "User";

                    // tenant o365
                    if (ADInfoHeleper.GetPropValueAsString(psObject, "UserType") == "2")
                        type = "Guest";

                    name = ADInfoHeleper.GetPropValueAsString(psObject, "UserPrincipalName");
                    return true;
                }
                return false;
            }

            //
            // microsoft graph contains -odata.type: #microsoft.graph.{type}
            //
            if (type.StartsWith("microsoft.graph.", StringComparison.OrdinalIgnoreCase))
            {
                type = type.Substring("microsoft.graph.".Length);
                if (type.Length > 0)
                    type = char.ToUpper(type[0]) + type.Substring(1);

                // graph contains bot representation of users (member and guest)
                if (type == "User")
                {
                    var userType = ADInfoHeleper.GetPropValueAsString(psObject, "UserType");
                    if (userType == "Guest")
                        type = userType;
                }
            }
            else
            {
                type = "Unknown";
            }

            //
            // type "Unknown" is a "workaround" to get some information
            // about an object not recognized by cgraph
            //
            {
                // The name falls back through userPrincipalName, DisplayName, name and id, and the
                // method returns true at the end even when id is empty too.
                name = ADInfoHeleper.GetPropValueAsString(psObject, "userPrincipalName");
                if (!string.IsNullOrEmpty(name))
                    return true;

                name = ADInfoHeleper.GetPropValueAsString(psObject, "DisplayName");
                if (!string.IsNullOrEmpty(name))
                    return true;

                name = ADInfoHeleper.GetPropValueAsString(psObject, "name");
                if (!string.IsNullOrEmpty(name))
                    return true;

                name = ADInfoHeleper.GetPropValueAsString(psObject, "id");
                return true;
            }
        }

        /// <summary>
        /// Picks a resolver by the BaseObject's full type name and falls back to "default". A null
        /// BaseObject returns false with both outputs null.
        /// </summary>
        private static bool TryResolveO365ObjectType(PSObject psObject, out string type, out string name)
        {
            type = name = null;

            var className = psObject.BaseObject?.GetType().FullName;
            if (className != null)
            {
                GetO365ObjectNameAndTypeDelegate getTypeName = null;
                if (getO365ObjectType.TryGetValue(className, out getTypeName))
                    return getTypeName(psObject, out type, out name);

                if (getO365ObjectType.TryGetValue("default", out getTypeName))
                    return getTypeName(psObject, out type, out name);
            }

            return false;
        }

        /// <summary>
        /// Throws unless the run is licensed: by an enterprise licence, by an essentials licence
        /// with a PM.Ext.AD target, or by a valid status entry "&lt;TargetExtension&gt;-DG". The
        /// message includes "&lt;extension name&gt; - Dynamic Groups" when the extension is known,
        /// otherwise an empty name, plus the status message.
        /// </summary>
        internal static void EnsureLicesne(PSGroupPolicyRule retPolicy, PSGenericSession session, List<PmExtension> pmExtModules)
        {
            var licenseModuleId = $"{retPolicy.TargetExtension}-DG";
            var forceExecuteWithEssentialsLicense = session.HasValidEssentialsLicense() && retPolicy.TargetExtension == "PM.Ext.AD"; // essentials license is allowed to execute AD groups.
            if (!session.HasValidEnterpriseLicense() && !forceExecuteWithEssentialsLicense)
            {
                lock (RuleManager.SyncObj)
                {
                    var status = session.LicensesStatus;
                    var extName = string.Empty;
                    var ext = pmExtModules.Find(p => string.CompareOrdinal(p.Id, retPolicy.TargetExtension) == 0);
                    if (ext != null)
                        extName = $"{ext.Name} - Dynamic Groups";

                    if (!status[licenseModuleId].Valid)
                        throw new Exception(string.Format(Resource.Error_InvalidLicense, extName,
                            status[licenseModuleId].LicenseMessage));
                }
            }
        }

        /// <summary>
        /// Throws for the first extension in pmExtModules that the rule uses, that can be disabled
        /// and whose status is false. An extension missing from extStatuses counts as enabled.
        /// </summary>
        internal static void EnsureCmdExtensionsEnabled(HashSet<string> extUsedInRule, List<PmExtension> pmExtModules, IDictionary<string, bool> extStatuses)
        {
            foreach (var ext in pmExtModules)
            {
                if (extUsedInRule.Contains(ext.Id))
                    if (ext.CanBeDisabled && extStatuses.ContainsKey(ext.Id) && !extStatuses[ext.Id])
                        throw new Exception(string.Format(Resource.Error_ExtensionIsDisabled, ext.Name));
            }
        }

        /// <summary>
        /// Returns the IDs in membersToValidate that the rule's membership rules do not match; an
        /// empty input returns at once, running no query. Matching follows BuildMembershipList's
        /// order, includes then excludes, but without excluded-domain checks or the family filter.
        /// Failures are rethrown wrapped with the rule name, as in BuildMembershipList.
        /// </summary>
        internal static HashSet<string> RgGetNonEligibleMembers(
          PowerShell psHost,
          PSGroupPolicyRule groupRule,
          List<PmExtension> pmExtModules,
          List<CommandInfo> allCmd,
          Dictionary<string, CPSHost.FixedFuncNames> fixedNames,
          out List<string> errorList,
          HashSet<string> membersToValidate)
        {
            errorList = new List<string>();
            var currentName = "";
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (membersToValidate.Count == 0)
            {
                return result;
            }

            var matchedMembers = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var rulesToProcess = default(List<GroupMembershipRule>);

                rulesToProcess = groupRule.MembershipRules;
                foreach (var group in rulesToProcess)
                {
                    currentName = group.Name;

                    if (group.Type == MembershipTypenum.IncludeQuery && group.RuleQueryCommands != null && group.RuleQueryCommands.Any())
                    {
                        var idField = GetIdFieldForCommand(pmExtModules, group.RuleQueryCommands.ToArray());
                        PolicyManagerWindowsService.GetLog().Trace("[RgValidateMembershipList] Begin, Count:{0}>>", group.RuleQueryCommands.ToArray().Count());

                        var outData = new Collection<PSObject>();
                        foreach (var queryCmd in group.RuleQueryCommands)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("[RgValidateMembershipList] QueryCommand: {0} >>", queryCmd.Command ?? "");

                            var commands = new Collection<PSObject>();
                            var queryResult = new Collection<PSObject>();
                            RuleManager.ProcessCommands(psHost, pmExtModules, new[] { queryCmd }, "Membership",
                                commands, out queryResult, allCmd, true, null);

                            PolicyManagerWindowsService.GetLog().Trace("[RgValidateMembershipList] QueryCommand. Results:{0} >>", queryResult != null ? queryResult.Count : 0);

                            //Process ps output variable
                            if (queryResult != null && queryResult.Any())
                            {
                                foreach (var o in queryResult)
                                {
                                    outData.Add(o);
                                }
                            }
                        }

                        PolicyManagerWindowsService.GetLog().Trace("[RgValidateMembershipList] End<<");

                        PolicyManagerWindowsService.GetLog().Trace<Guid>("[IncludeQuery] ID:{0}, ", group.Id);
                        foreach (var o in outData)
                        {
                            string Id = ADInfoHeleper.GetPropValueAsString(o, idField);

                            PolicyManagerWindowsService.GetLog().Trace("[IncludeQuery] Object found:{0}, ", Id ?? "");

                            // Only the first object matched for each ID is kept.
                            if (!matchedMembers.ContainsKey(Id))
                            {
                                matchedMembers.Add(Id, o);
                                PolicyManagerWindowsService.GetLog().Trace("[IncludeQuery] Object Added:{0}, ", Id ?? "");
                            }
                        }
                    }

                    if (group.Type == MembershipTypenum.IncludeObjects && group.Objects != null && group.Objects.Any())
                    {
                        //Lookup-MemberObject Function
                        var executionCfgFunction = fixedNames[groupRule.TargetExtension].LookupMemberObject;
                        if (string.IsNullOrWhiteSpace(executionCfgFunction))
                            throw new Exception("Lookup-MemberObject functon wasn't found.");
                        PolicyManagerWindowsService.GetLog().Trace("Lookup-MemberObject>>Command:{0}", executionCfgFunction);
                        foreach (var o in group.Objects)
                        {
                            psHost.Commands.Clear();
                            if (psHost.Streams.Error != null)
                                psHost.Streams.Error.Clear();
                            psHost.AddCommand(executionCfgFunction).AddArgument(o.Id);
                            PolicyManagerWindowsService.GetLog().Trace("[IncludeObjects] Lookup>>");
                            var cmdOut = default(Collection<PSObject>);
                            cmdOut = psHost.Invoke();

                            // Include-object lookups throw on reported errors, on a missing object
                            // and on a wrong result shape.
                            if (cmdOut.Count == 1 && cmdOut[0].BaseObject is Hashtable hashTable)
                            {
                                var errors = hashTable["Errors"] as IEnumerable;
                                var error2s = string.Empty;
                                if (errors != null)
                                {
                                    var errorsStringArray = errors.Cast<object>().Select(e => e.ToString()).ToArray();
                                    error2s = string.Join(",", errorsStringArray);
                                    if (!string.IsNullOrWhiteSpace(error2s))
                                    {
                                        throw new Exception(error2s);
                                    }
                                }

                                var idField = hashTable["Id"] as string;
                                PolicyManagerWindowsService.GetLog().Trace("[IncludeObjects] Lookup Success:{0}, ", idField ?? "");
                                var outDataItem = hashTable["LookupedObject"] as PSObject;
                                if (outDataItem != null && !string.IsNullOrWhiteSpace(idField))
                                {
                                    string Id = ADInfoHeleper.GetPropValueAsString(outDataItem, idField);

                                    if (!matchedMembers.ContainsKey(Id))
                                    {
                                        matchedMembers.Add(Id, outDataItem);
                                        PolicyManagerWindowsService.GetLog().Trace("[IncludeObjects] Object Added:{0}, ", idField ?? "");
                                    }
                                }
                                else
                                {
                                    throw new Exception(string.Format("Failed to lookup object: {0}", idField ?? ""));
                                }
                            }
                            else
                            {
                                throw new Exception("Lookup-MemberObject function failed.");
                            }
                        }
                    }
                }

                // exclude
                foreach (var group in rulesToProcess)
                {
                    currentName = group.Name;

                    if (group.Type == MembershipTypenum.ExcludeQuery && group.RuleQueryCommands != null && group.RuleQueryCommands.Any())
                    {
                        var idField = GetIdFieldForCommand(pmExtModules, group.RuleQueryCommands.ToArray());
                        PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList - Exclude] Begin, Count:{0}>>", group.RuleQueryCommands.ToArray().Count());

                        var outData = new Collection<PSObject>();
                        foreach (var queryCmd in group.RuleQueryCommands)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList - Exclude] QueryCommand: {0} >>", queryCmd.Command ?? "");

                            var commands = new Collection<PSObject>();
                            var queryResult = new Collection<PSObject>();
                            RuleManager.ProcessCommands(psHost, pmExtModules, new[] { queryCmd }, "Membership",
                                commands, out queryResult, allCmd, true, null);

                            PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList - Exclude] QueryCommand. Results:{0} >>", queryResult != null ? queryResult.Count : 0);

                            //Process ps output variable
                            if (queryResult != null && queryResult.Any())
                            {
                                foreach (var o in queryResult)
                                {
                                    outData.Add(o);
                                }
                            }
                        }

                        PolicyManagerWindowsService.GetLog().Trace("[BuildMembershipList] End<<");

                        PolicyManagerWindowsService.GetLog().Trace<Guid>("[ExcludeQuery] ID:{0}, ", group.Id);
                        foreach (var o in outData)
                        {
                            string Id = ADInfoHeleper.GetPropValueAsString(o, idField);

                            PolicyManagerWindowsService.GetLog().Trace("[ExcludeQuery] Object found:{0}, ", Id ?? "");

                            if (matchedMembers.ContainsKey(Id))
                            {
                                matchedMembers.Remove(Id);

                                PolicyManagerWindowsService.GetLog().Trace("[ExcludeQuery] Object Removed:{0}, ", Id ?? "");
                            }
                        }
                    }
                    if (group.Type == MembershipTypenum.ExcludeObjects && group.Objects != null && group.Objects.Any())
                    {
                        //Lookup-MemberObject Function
                        var executionCfgFunction = fixedNames[groupRule.TargetExtension].LookupMemberObject;
                        if (string.IsNullOrWhiteSpace(executionCfgFunction))
                            throw new Exception("Lookup-MemberObject functon wasn't found.");
                        PolicyManagerWindowsService.GetLog().Trace("Lookup-MemberObject>>Command:{0}", executionCfgFunction);
                        foreach (var o in group.Objects)
                        {
                            psHost.Commands.Clear();
                            if (psHost.Streams.Error != null)
                                psHost.Streams.Error.Clear();
                            psHost.AddCommand(executionCfgFunction).AddArgument(o.Id);
                            PolicyManagerWindowsService.GetLog().Trace("[ExcludeObjects] Lookup>>");
                            var cmdOut = default(Collection<PSObject>);
                            cmdOut = psHost.Invoke();

                            // Exclude-object lookups collect reported errors and missing objects
                            // in errorList and leave the member matched, but a wrong result shape
                            // throws.
                            if (cmdOut.Count == 1 && cmdOut[0].BaseObject is Hashtable hashTable)
                            {
                                var errors = hashTable["Errors"] as IEnumerable;
                                var errorsS = string.Empty;
                                if (errors != null)
                                {
                                    var errorsStringArray = errors.Cast<object>().Select(e => e.ToString()).ToArray();
                                    errorsS = string.Join(",", errorsStringArray);
                                    if (!string.IsNullOrWhiteSpace(errorsS))
                                    {
                                        errorList.Add(errorsS);
                                        continue;
                                    }
                                }

                                var idField = hashTable["Id"] as string;
                                var outDataItem = hashTable["LookupedObject"] as PSObject;
                                if (outDataItem != null && !string.IsNullOrWhiteSpace(idField))
                                {
                                    string Id = ADInfoHeleper.GetPropValueAsString(outDataItem, idField);

                                    if (matchedMembers.ContainsKey(Id))
                                    {
                                        matchedMembers.Remove(Id);
                                        PolicyManagerWindowsService.GetLog().Trace("[ExcludeObjects] Object Removed:{0}, ", Id ?? "");
                                    }
                                }
                                else
                                {
                                    errorList.Add(string.Format("Failed to lookup object: {0}", idField ?? ""));
                                }
                            }
                            else
                            {
                                throw new Exception("Lookup-MemberObject function failed.");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Same wrapping and "Reason: " rule as in BuildMembershipList.
                throw new Exception(string.Format("Failed to process membership rule: {0}. {2}{1}", currentName, e.Message, (e.Message != null && e.Message.Contains("Reason:") == false) ? "Reason: " : ""));
            }

            // Example: membersToValidate {a, b, c} with matched {a, c, x} returns {b}. Matched
            // objects outside the input are ignored, and the comparison is case-insensitive.
            foreach (var item in membersToValidate)
            {
                if (!matchedMembers.ContainsKey(item))
                    result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Replaces DgConfigurationInfo with a snapshot of the membership rules, not the scope
        /// rules, in the same format as the dynamic path's snapshot. Parameter values are evaluated
        /// in the runspace at dump time. It runs even after a failed restricted run, as long as the
        /// rule was found.
        /// </summary>
        private static void DumpRGConfiguration(PSGroupPolicyRule group, RunHistoryRecord rhr, PowerShell ps)
        {
            rhr.DgConfigurationInfo = new DgConfigurationInfo
            {
                DgConfigRules = new List<DgConfigRule>()
            };

            foreach (var membershipRule in group.MembershipRules)
            {
                var ruleInfo = new DgConfigRule
                {
                    Name = membershipRule.Name,
                    Type = membershipRule.Type,
                };

                if (membershipRule.Type == MembershipTypenum.IncludeObjects || membershipRule.Type == MembershipTypenum.ExcludeObjects)
                {
                    ruleInfo.ObjectIdentities = new List<ExtSetVal>();

                    foreach (var objectItem in membershipRule.Objects)
                    {
                        ruleInfo.ObjectIdentities.Add(new ExtSetVal()
                        {
                            Id = objectItem.Id,
                            Val = objectItem.DisplayName
                        });
                    }

                    continue;
                }

                ruleInfo.DgQueryRules = new List<DgQueryRule>();

                foreach (var queryItem in membershipRule.RuleQueryCommands)
                {
                    var queryRule = new DgQueryRule()
                    {
                        Name = queryItem.DisplayName,
                        Cmd = queryItem.Command,
                        Parameters = new List<ExtSetVal>()
                    };

                    if (queryItem.Parameters != null)
                    {
                        foreach (var queryItemParam in queryItem.Parameters)
                        {
                            // Both parameter lists go through the SupportedRhParams filter, and
                            // names listed in EvaluateRhParams are evaluated before they are
                            // stored.
                            if (SupportedRhParams.Contains(queryItemParam.ParamName))
                            {
                                var p = new ExtSetVal
                                {
                                    Id = queryItemParam.ParamName,
                                    Val = GetRhParamValue(ps, queryItemParam.ParamName, queryItemParam.Value)
                                };
                                queryRule.Parameters.Add(p);
                            }
                        }
                    }

                    if (queryItem.CommonParameters != null)
                    {
                        foreach (var queryItemParam in queryItem.CommonParameters)
                        {
                            if (SupportedRhParams.Contains(queryItemParam.ParamName))
                            {
                                var p = new ExtSetVal
                                {
                                    Id = queryItemParam.ParamName,
                                    Val = GetRhParamValue(ps, queryItemParam.ParamName, queryItemParam.Value)
                                };
                                queryRule.Parameters.Add(p);
                            }
                        }
                    }

                    ruleInfo.DgQueryRules.Add(queryRule);
                }

                rhr.DgConfigurationInfo.DgConfigRules.Add(ruleInfo);
            }
        }
    }
}
