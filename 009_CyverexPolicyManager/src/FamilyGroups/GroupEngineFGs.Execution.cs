/*
 * Runs one family-group rule: it builds a membership list, splits it into one membership set per
 * key value, and makes sure each key has a group, by keeping a group already linked to the rule,
 * taking over or skipping a same-named group, or creating a new one. The helper calls
 * (ProcessFGGroups, CreateGroups, AddMembersToGroup, ProcessHierarchy) fill the collections held
 * in an FGExecutionContext. The main method then reads those collections to remove members, add
 * members, delete groups and set group properties. Every step's counts and errors go into a
 * RunHistoryRecord, which is saved to the database and summarised in the event log. GetGroupCode
 * maps the rule's group type settings to a type code. CreateGroups does the creation step for keys
 * that no existing group covers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Remoting;
using System.Text;
using System.Text.RegularExpressions;
using NLog;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManager.Groups;
using System.Management.Automation;
using System.Security;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;

namespace Cyverex.PolicyManager.FamilyGroups
{
    internal static partial class GroupEngineFGs
    {
        /// <summary>
        /// Failures inside the inner try are caught below and become an Error history record rather
        /// than an exception, so the caller gets a record in both cases. Exceptions thrown by the
        /// post-run steps (post commands, saving, event log) are not caught here.
        /// </summary>
        public static RunHistoryRecord GroupMainExecutionProcessOperationFamily(PSGenericSession session, PolicyTaskInfo input, PSGroupPolicyRule groupRule)
        {
            #region Family Groups processing
            PolicyManagerWindowsService.GetLog().Trace("GroupMainExecutionProcessOperationFamily>>");
            // This try has only a finally, so the exit trace runs on every path, including the
            // return and any exception from the post-run steps.
            try
            {
                // This stays null until the rule passes validation; the outer catch checks it to
                // decide whether to build a record itself.
                RunHistoryRecord history = null;
                // This single PowerShell instance is shared by every step, and values are passed
                // through its runspace variables: AD_DefaultDomain, Office365_UNPSuffix,
                // ReportGenerated and FormFilename are read from it below.
                PowerShell ps = session.GetPowerShell();
                System.Collections.Generic.List<PmExtension> modules = null;
                PSFamilyGroupPolicyRule retPolicy = null;
                FGExecutionContext execContext = null;
                IDictionary<string, string> TransfMap = null;

                // The run's history record; a failure before the run starts gets one too.
                RunHistoryRecord NewHistory() => new RunHistoryRecord
                {
                    RecordId = Guid.NewGuid(),
                    StartDateUtc = DateTime.UtcNow,
                    Initiator = input.Initiator,
                    ExecutionType = input.OnSchedule ? ExecutionTypeEnum.OnSchedule : ExecutionTypeEnum.Manual,
                    RuleId = groupRule?.RuleId ?? Guid.Empty,
                    RuleName = groupRule?.Name,
                    ObjectsFound = 0,
                    ObjectsErrors = 0,
                    IsGPR = false,
                    IsFGRP = true,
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
                    GroupsAdded = 0,
                    GroupsRemoved = 0,
                    GroupsUpdated = 0,
                    SignInMethod = input.ExecutionOpContext?.SignInMethod,
                    // Will be set only for the group engine runs by the group run job plan.
                    RunGroupId = input.RunGroupId,
                };

                // Validation, membership calculation and all changes run inside this try; any
                // exception ends in the catch further down, which marks the record as Error.
                try
                {
                    // The null check comes before the cast, so a missing rule gets its own message
                    // instead of the type-mismatch one.
                    if (groupRule == null)
                    {
                        throw new Exception("Group family rule is not found");
                    }

                    // as gives null for a rule of another class, and the next check turns that
                    // into an exception, just as it does for a RuleType other than Group.
                    retPolicy = groupRule as PSFamilyGroupPolicyRule;
                    if (groupRule.RuleType != RuleTypeEnum.Group || retPolicy == null)
                    {
                        throw new Exception("Group family rule required.");
                    }

                    // The template attribute name is passed as the first argument to every
                    // GroupInfo built in this method and in CreateGroups.
                    var makeGroupName = retPolicy.FamilySettings.FamilyGroupTemplate.AttributeName;

                    bool updGrProperties = retPolicy.FamilySettings.UpdateGroupsSettings == UpdateGroupsSettings.UpdateNow;
                    bool processHierarchy = retPolicy.FamilySettings.NestHierarchicalProperties == YesOrNoEnum.Yes;
                    // The comparison ignores case, so "Manager" or "MANAGER" also sets the flag.
                    bool isManager = StringComparer.OrdinalIgnoreCase.Equals(retPolicy.FamilySettings.FamilyGroupTemplate.AttributeName, "manager");

                    PolicyManagerWindowsService.GetLog().Trace($"[GroupMainExecutionProcessOperationFamily] processHierarchy: {processHierarchy}, isManager: {isManager}");

                    // The record is created only after validation, so its StartDateUtc is taken
                    // here; a run that fails earlier gets a record from the outer catch, with a
                    // later start time.
                    history = NewHistory();

                    // The completion entry (ID 6227) at the end is written even for runs that fail
                    // before reaching this start entry (ID 6217).
                    EventLog.WriteEntry(PolicyManagerWindowsService._eventSource,
                        string.Format("Family Group membership calculation started." +
                        "\nFamily Group name: {0}" +
                        "\nFamily Group rule ID: {1}",
                        groupRule.Name, groupRule.RuleId.ToString()),
                        EventLogEntryType.Information, 6217);

                    // The helper methods below take this context and fill its collections, and the
                    // apply steps later in this method read them.
                    execContext = new FGExecutionContext();
                    {
                        object CAExtAccountVal;
                        // GetADAccountDN returns an id and, through the out parameter, the account
                        // value; both are stored on the context for the helpers.
                        execContext.CAExtAccountId = GroupEngineFGs.GetADAccountDN(session, retPolicy, out CAExtAccountVal);
                        execContext.CAExtAccount = CAExtAccountVal;
                        // For Active Directory the default domain comes from the AD_DefaultDomain
                        // runspace variable, otherwise from Office365_UNPSuffix; an unset variable
                        // gives null, and a value that is not a string makes the cast throw.
                        execContext.ADDefaultDomain = (retPolicy as PSGroupPolicyRule).TargetExtension == AllExts.ActiveDirectory ? (string)ps.Runspace.SessionStateProxy.GetVariable("AD_DefaultDomain") : (string)ps.Runspace.SessionStateProxy.GetVariable("Office365_UNPSuffix");
                    }

                    // These locals name the context's collections; most are only read in the apply
                    // steps after the helper calls.
                    IDictionary<string, GroupInfo> groupInfos = execContext.GroupInfos;
                    IDictionary<string, IList<PSObject>> toRemove = execContext.ToRemove;
                    IDictionary<string, IList<PSObject>> toAdd = execContext.ToAdd;
                    IDictionary<string, Collection<PSObject>> actualAdded = execContext.ActualAdded;
                    IDictionary<string, Collection<PSObject>> actualRemoved = execContext.ActualRemoved;
                    IDictionary<string, PSObject> createdGroups = execContext.CreatedGroups;
                    IDictionary<string, GroupInfo> creationGroupsErrors = execContext.CreationGroupsErrors;
                    IDictionary<string, PSObject> removedGroups = execContext.RemovedGroups;
                    IDictionary<string, PSObject> groupsToRemove = execContext.GroupsToRemove;
                    IDictionary<string, IDictionary<string, object>> groupsToUpdateProps = execContext.GroupsToUpdateProps;
                    IDictionary<string, IDictionary<string, object>> groupsUpdatedProps = execContext.GroupsUpdatedProps;

                    IDictionary<string, IDictionary<string, object>> groupsToUpdatePropsCreated = execContext.GroupsToUpdatePropsCreated;
                    IDictionary<string, IDictionary<string, object>> groupsUpdatedPropsCreated = execContext.GroupsUpdatedPropsCreated;

                    IDictionary<string, IList<PSObject>> membsetsNewExcluded = execContext.MembSetsNewExcluded;

                    IDictionary<string, GroupInfo> ignoredExistingGroups = execContext.IgnoredExistingGroups;
                    IDictionary<string, GroupInfo> joinedExistingGroups = execContext.JoinedExistingGroups;
                    IDictionary<string, GroupInfo> joinedExistingGroupsErrors = execContext.JoinedExistingGroupsErrors;
                    IDictionary<string, PSObject> existingGroups = execContext.ExistingGroups;

                    Dictionary<string, string> templateDataToResolve = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    // The map is used twice: GetMembsets uses it when building the sets, and
                    // ProcessPostCommands receives it at the end.
                    TransfMap = GroupEngineFGs.GetTransformationMap(retPolicy);

                    // The same module list is used for the disabled-extension check, variable
                    // setup, the membership build and the post commands.
                    modules = session.GetModules();

                    PSGroupPolicyRule policy = groupRule;

                    // A null list and an empty list both stop the run here, before any extension
                    // or query work.
                    if (policy.MembershipRules == null || !policy.MembershipRules.Any())
                    {
                        throw new Exception(Resource.Error_MembershipCmdletwasntspecified);
                    }

                    // This level only traces and rethrows, so the failure still reaches the outer
                    // catch and is recorded there.
                    try
                    {
                        #region Command, Modules, variables check
                        {
                            // Only Add and Remove rules contribute commands; a synthetic command
                            // for the target extension is appended so that the target is checked
                            // as well.
                            var extSubset = new List<CmdLetCommand>();
                            foreach (var rule in policy.MembershipRules.Where(r => r.Type == MembershipTypenum.Add || r.Type == MembershipTypenum.Remove))
                                extSubset.AddRange(rule.RuleQueryCommands);

                            // Data Source extension
                            var dsExtCommand = new CmdLetCommand { ExtModuleID = policy.TargetExtension };
                            extSubset.Add(dsExtCommand);

                            // Wrapping the commands in a query rule lets RuleManager.UsedInRules
                            // be reused; ret is then read as the set of module Ids the commands
                            // use.
                            var queryRule = new PSQueryPolicyRule { QueryCommands = new List<CmdLetCommand>(extSubset) };

                            HashSet<string> ret;
                            RuleManager.UsedInRules(queryRule, modules, false, out ret);

                            var extStatus = session.DbManager.GetExtDisabledStatus();

                            // The enabled-status variable is set in the runspace before
                            // InitVariables sets the other variables.
                            CPSHost.InitExtEnabledVariable(ps, extStatus);

                            // A module stops the run only if the commands use it, it can be
                            // disabled, and extStatus explicitly holds false for it; a module
                            // missing from extStatus counts as enabled.
                            foreach (var module in modules)
                            {
                                if (ret.Contains(module.Id) && module.CanBeDisabled && extStatus.ContainsKey(module.Id) && extStatus[module.Id] == false)
                                {
                                    throw new System.Exception(string.Format(Resource.Error_ExtensionIsDisabled, module.Name));
                                }
                            }

                            // The caller's input.Parameters are put into the runspace before any
                            // membership query runs.
                            CPSHost.InitVariables(ps, modules, session.DbManager, null, input.Parameters);
                        }
                        #endregion

                        // On failure here, AD domain controllers are validated for AD targets, the
                        // message is raised on the session, and the exception is rethrown.
                        try
                        {
                            // The target extension Id is matched against the loaded modules
                            // without regard to case.
                            if ((from f in modules where string.Compare(f.Id, retPolicy.TargetExtension, StringComparison.OrdinalIgnoreCase) == 0 select f).FirstOrDefault() == null)
                            {
                                throw new Exception("Extension wasn't found.");
                            }

                            var excludedDomains = new ExcludedDomains(ps, CPSHost.GetCurrentManagedDomainSettings(session.DbManager));
                            List<string> errors;
                            Dictionary<string, PSObject> memberships1;

                            // Get the list of all users
                            var queryResultMembs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            // The result feeds GetMembsets; errors in the build do not stop the
                            // run.
                            var result = GroupEngine.BuildMembershipList(ps, policy, modules, session.AllCommandLetsInfos, session.FixedNames, queryResultMembs, excludedDomains, out errors, out memberships1, false);

                            // Build errors are kept on the record and processing goes on with
                            // whatever the result holds, so a run can end as Success with
                            // BuildMembershipErrors filled.
                            if (errors.Any())
                            {
                                history.BuildMembershipErrors.AddRange(errors);
                            }

                            var valuesForExclude = GetValuesForExclude(retPolicy, true);
                            // The same flag controls whether groups are deleted and whether member
                            // removal is skipped for groups due to be deleted.
                            var cleanupEmptyGrous = GetCleanupEmptyGroups(retPolicy);    // if false don't delete empty groups 

                            // KEY: temlateKeyValue, VALUE: membership set
                            Dictionary<string, IList<PSObject>> membsetsNew = GetMembsets(result, retPolicy, valuesForExclude, TransfMap, ref membsetsNewExcluded);

                            // This is a copy of membsetsNew with case-insensitive keys. Keys are
                            // removed from the copy as they match existing groups, so what remains
                            // is the creation list, while membsetsNew keeps every key. For
                            // example, keys "Sales" and "HR" where "Sales" matches an existing
                            // group leave only "HR" here.
                            var membSetsForNewGroups = new Dictionary<string, IList<PSObject>>(membsetsNew, StringComparer.OrdinalIgnoreCase);

                            PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] [1]");
                            
                            // The rule id as a string selects this rule's entries when the linked
                            // groups are read back from the VAs.
                            var ruleId = retPolicy.RuleId.ToString();
                            var createGroupForEmptyKeyValue = retPolicy.FamilySettings.CreateGroupForNullValue;
                            // fgGroups is keyed by group id; its FGKeyInfo values carry the
                            // KeyValue that each linked group was made for.
                            var fgGroups = GetGroupsForFGFromVAs(session, VaSystemEnum.FamilyGroup, ruleId);

                            // Names are built for every key; the two loops below walk this name
                            // map, not membSetsForNewGroups.
                            Dictionary<string, string> newGroupNameForKey = GroupEngineFGs.GetGroupNames(
                                membSetsForNewGroups.Keys, session, retPolicy, null);

                            IDictionary<string, string> existingGroupNamesUnused;
                            // Groups are looked up by the planned names; names that could not be
                            // resolved come back in existingGroupNamesUnused, with a message that
                            // is used below as the status.
                            Dictionary<string, PSObject> existingGroupsByName = GroupEngineFGs.GetExistingGroupsByNames(
                                newGroupNameForKey.Values, session, retPolicy, out existingGroupNamesUnused);

                            #region <Groups forming, part 1>
                            // This first pass gives every key a GroupInfo, including keys with no
                            // existing group, for which gObj stays null.
                            foreach (KeyValuePair<string, string> pair in newGroupNameForKey)
                            {
                                // *keyVal* - is a key from the ANY data source
                                string keyVal = pair.Key;
                                string newGroupName = pair.Value;

                                string status = FGStatuses.OK;
                                PSObject gObj = null;       // null - if not found
                                // When the lookup for a name returns an Array, more than one group
                                // has that name, and the status becomes an error text instead of
                                // OK.
                                if (existingGroupsByName.ContainsKey(newGroupName))
                                {
                                    gObj = existingGroupsByName[newGroupName];
                                    if (gObj.BaseObject is Array)
                                    {
                                        status = $"Several groups with the same name {newGroupName} found.";
                                    }
                                }

                                // A message from the unresolved-name map replaces any status set
                                // above, including the duplicate-name text.
                                if (existingGroupNamesUnused.ContainsKey(newGroupName))
                                {
                                    status = existingGroupNamesUnused[newGroupName];
                                }

                                var grInfo = new GroupInfo(makeGroupName, keyVal, gObj, status);
                                grInfo.GroupName = newGroupName;

                                // The indexer assignment replaces an earlier entry for the same
                                // key instead of throwing.
                                groupInfos[keyVal] = grInfo;
                            }
                            #endregion

                            // When existing groups are set to TakeOverOnly, a same-named group is
                            // marked Skipped below instead of being joined.
                            bool onlyTakeExisting = retPolicy?.FamilySettings?.ExistingGroupsProcessing == ExistingGroupsProcessing.TakeOverOnly;

                            #region <Families process>
                            // Groups are identified by ObjectGUID in Active Directory and by Id
                            // otherwise; CreateGroups makes the same choice.
                            var gPropIdentVal = retPolicy.TargetExtension == AllExts.ActiveDirectory ? "ObjectGUID" : "Id";
                            bool changedVAs = false;
                            
                            // Check if group with base on newGroupNames is already exists
                            foreach (KeyValuePair<string, string> pair in newGroupNameForKey)
                            {
                                string keyVal = pair.Key;
                                string newGroupName = pair.Value;

                                // Only keys whose planned name matched an existing group are
                                // handled here; the other keys stay in the creation list.
                                if (existingGroupsByName.ContainsKey(newGroupName))
                                {
                                    // There is a group we could take over
                                    GroupInfo grInfo = groupInfos[keyVal];

                                    // continue skips the removal at the end of this block, so the
                                    // key stays in membSetsForNewGroups and CreateGroups will
                                    // attempt to create a group for it.
                                    if (grInfo.IsError)
                                    {
                                        // exist group but error state - nothing to do
                                        PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Group info shows error state, keyVal: {0}, error: {1}", keyVal, grInfo.Status);
                                        continue;
                                    }
                                    PSObject groupObj = grInfo.Group;

                                    // A null group also skips the removal below, so this key also
                                    // stays in the creation list.
                                    if (groupObj == null)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Group is not found (null) for group name: {0}", newGroupName);
                                        continue;
                                    }

                                    var grId = GetValueFromObject(groupObj, gPropIdentVal);
                                    string fgkeyVal;

                                    // The out value is compared with grId, so it is the id of the
                                    // group already linked to this key in fgGroups.
                                    if(ContainsKeyVal(keyVal, fgGroups, out fgkeyVal))
                                    {
                                        // The same group is already linked to this key: it leaves
                                        // the creation list, and its existing members are handled
                                        // through fgGroups in ProcessFGGroups.
                                        if (grId == fgkeyVal)
                                        {
                                            PolicyManagerWindowsService.GetLog().Debug($"[GroupMainExecutionProcessOperationFamily] Existing group found in FG. keyVal: {keyVal}, groupId: {grId}");
                                            membSetsForNewGroups.Remove(keyVal);   // We will no need process it.
                                            continue;
                                        }
                                        // A different group is linked to this key, so the logic
                                        // below runs and may take over the same-named group as
                                        // well.
                                        PolicyManagerWindowsService.GetLog().Debug($"[GroupMainExecutionProcessOperationFamily] Group for this keyVal found in FG but group ids are different. NOT Skipped. keyVal: {keyVal}, groupId: {grId}, fgGroupId: {fgkeyVal}");
                                        
                                    }

                                    // Three outcomes: skip the group (ignoredExistingGroups),
                                    // report that it belongs to another family group
                                    // (joinedExistingGroupsErrors), or link it to this rule
                                    // (joinedExistingGroups). In each case the key leaves the
                                    // creation list.
                                    if (onlyTakeExisting)
                                    {
                                        // Skip this one
                                        grInfo.Status = FGStatuses.Skipped;
                                        grInfo.Operation = FGOperations.ExistingThirdPartyGroupSkipped;
                                        ignoredExistingGroups[grId] = grInfo;
                                        PolicyManagerWindowsService.GetLog().Debug("[GroupMainExecutionProcessOperationFamily] Existing group ignored");
                                    }
                                    else if (GroupEngineFGs.GroupContainsInFamilyGroups(session, grId))
                                    {

                                        // The status text depends only on the target: Microsoft
                                        // 365 gets its own status, and every other target gets the
                                        // generic one.
                                        grInfo.Status = retPolicy.TargetExtension == AllExts.Microsoft365
                                        ? FGStatuses.GroupO365ExistsInAnotherFG
                                        : FGStatuses.GroupExistsInAnotherFG;

                                        grInfo.Operation = FGOperations.ExistingThirdPartyGroupTakeOver;

                                        joinedExistingGroupsErrors[grId] = grInfo;
                                        PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Existing group presented in another FGs");
                                    }
                                    else
                                    {
                                        // - Add newly found group to FG 
                                        bool res = GroupEngineFGs.AddGroupObjectsToVA(grId, keyVal, session, retPolicy);
                                        // The result of adding the VA entry is only traced; the
                                        // group is marked as joined whether or not the call
                                        // succeeded.
                                        PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] AddGroupObjectsToVA, res: {0}", res);

                                        grInfo.IsJoined = true;
                                        joinedExistingGroups[grId] = grInfo;

                                        // The flag causes fgGroups to be reloaded once after the
                                        // loop, instead of once per joined group.
                                        changedVAs = true;
                                    }

                                    // remove from creation list
                                    membSetsForNewGroups.Remove(keyVal);
                                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Group removed from the new groups candidate list, keyVal: {0}", keyVal); 
                                }
                            }

                            // After the reload, fgGroups includes the groups just joined, so
                            // ProcessFGGroups and CreateGroups see them as linked.
                            if (changedVAs)
                            {
                                // Update list of fg groups
                                fgGroups = GroupEngineFGs.GetGroupsForFGFromVAs(session, VaSystemEnum.FamilyGroup, ruleId);
                            }
                            #endregion

                            IDictionary<string, string> existingGroupNames2;
                            // Every linked group is fetched by id; ids that could not be resolved
                            // come back in existingGroupNames2.
                            Dictionary<string, PSObject> existingGroupsById =
                               GroupEngineFGs.GetExistingGroupsByIds(fgGroups.Keys, session, retPolicy, out existingGroupNames2);

                            // ProcessFGGroups gets both the full sets and the trimmed creation
                            // list. toRemove, toAdd, groupsToRemove, existingGroups and
                            // groupsToUpdateProps are read from execContext only after this call
                            // and the next three.
                            ProcessFGGroups(session, execContext, fgGroups, retPolicy, existingGroupsById, existingGroupNames2, valuesForExclude, membsetsNew, membSetsForNewGroups);

                            #region <Groups forming, part 2>
                            // allAdded is passed by ref through CreateGroups, both
                            // AddMembersToGroup overloads and the additions loop; its final value
                            // becomes MembersAdded.
                            int allAdded = 0;

                            PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Create new groups");
                            // The return value counts only groups that were actually created;
                            // failed creations go to creationGroupsErrors.
                            int countCreated = GroupEngineFGs.CreateGroups(session, execContext, retPolicy, membsetsNew, membSetsForNewGroups, newGroupNameForKey, fgGroups, ref allAdded);
                            #endregion

                            // With a Microsoft 365 target, the members step runs 30 seconds after
                            // creation; when no group was created there is no pause.
                            if (retPolicy.TargetExtension == AllExts.Microsoft365 && countCreated > 0)
                            {
                                System.Threading.Thread.Sleep(30 * 1000);
                            }

                            #region <Groups forming, part 3>
                            // This overload adds the membership sets of the keys left in
                            // membSetsForNewGroups, which are the groups CreateGroups handled.
                            GroupEngineFGs.AddMembersToGroup(session, execContext, retPolicy, membSetsForNewGroups, ref allAdded);
                            #endregion

                            #region <Hierarchical properties>
                            // This call is not gated by the processHierarchy flag read earlier,
                            // which is only traced.
                            GroupEngineFGs.ProcessHierarchy(execContext, retPolicy, membsetsNew, existingGroupsById);
                            #endregion

                            #region Delete members from the groups
                            PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Remove mwmbers from existing groups");
                            int allRemoved = 0;

                            // Removals run before additions, and both run before group deletion
                            // and property updates.
                            foreach (var id in toRemove.Keys)
                            {
                                PolicyManagerWindowsService.GetLog().Trace("groupId: {0}", id);

                                IList<PSObject> removeMemebers = toRemove[id];

                                // Empty lists are skipped, so no removal call is made for them.
                                if (removeMemebers.Count == 0)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Skip due to no members for removing");
                                    continue;
                                }

                                // Members are left in place only when the group is also due to be
                                // deleted and cleanup is on; with cleanup off, the members are
                                // removed and the group is kept.
                                if (groupsToRemove.ContainsKey(id) & cleanupEmptyGrous)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Skip from removing of members due to the group will be removed");
                                    continue;
                                }

                                // RemoveMembersFromGroup adds the number of removed members to
                                // allRemoved.
                                Collection<PSObject> removeResult = RemoveMembersFromGroup(id, removeMemebers, session, policy, ref allRemoved);

                                // IDictionary.Add throws if the id is already present, so each
                                // group id may appear in actualRemoved only once.
                                actualRemoved.Add(id, removeResult);
                            }
                            #endregion

                            #region Add members to the groups

                            PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Add members to existing groups");
                            // Additions to a group that already has results in actualAdded are
                            // appended to that collection, so those groups end with one combined
                            // list.
                            foreach (string id in toAdd.Keys)
                            {
                                PolicyManagerWindowsService.GetLog().Trace("groupId: {0}", id);

                                IList<PSObject> addMembers = toAdd[id];
                                // The out text from this AddMembersToGroup overload is not used
                                // afterwards.
                                string tmp;
                                if (addMembers.Count == 0)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Skip due to no members for adding");
                                    continue;
                                }

                                Collection<PSObject> addResult = AddMembersToGroup(id, addMembers, session, policy, ref allAdded, out tmp);
                                if (actualAdded.ContainsKey(id))
                                {
                                    var currList = actualAdded[id];
                                    foreach(var po in addResult)
                                    {
                                        currList.Add(po);
                                    }
                                }
                                else
                                {
                                    actualAdded.Add(id, addResult);
                                }

                            }
                            #endregion

                            #region Delete groups
                            PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Remove groups");

                            // Only successful deletions are counted here; the total becomes
                            // GroupsRemoved.
                            int allRemoved2 = 0;
                            // Groups are deleted only when cleanup of empty groups is enabled; a
                            // failed delete is traced, and the group is kept in the VA and not
                            // counted.
                            if (cleanupEmptyGrous && groupsToRemove.Count > 0)
                            {
                                foreach (string id in groupsToRemove.Keys)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("groupId: {0}", id);

                                    {
                                        string delError;
                                        RemoveGroup(id, session, policy, out delError);
                                        // Any non-blank delError counts as a failure.
                                        if (!string.IsNullOrWhiteSpace(delError))
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace("Delete group failed, groupsId: {0}", id);
                                            continue;
                                        }
                                    }

                                    GroupEngineFGs.RemoveGroupObjectsFromVA(id, session);

                                    allRemoved2++;

                                    // Both indexers throw KeyNotFoundException, so every id in
                                    // groupsToRemove must be a key of existingGroups and of
                                    // fgGroups, including after the reload above.
                                    PSObject gObj = existingGroups[id];
                                    FGKeyInfo mPair = fgGroups[id];
                                    // This note property carries the same KeyAttrValue that
                                    // CreateGroups adds to new groups, here taken from the linked
                                    // key in fgGroups.
                                    gObj.Properties.Add(new PSNoteProperty("KeyAttrValue", mPair.KeyValue));
                                    removedGroups.Add(id, gObj);
                                }
                            }
                            #endregion

                            #region Update properties
                            // Set Groups properties here
                            if (groupsToUpdateProps.Count > 0)
                            {
                                int updGroupsCount = 0;
                                IDictionary<string, string> failedCommands;
                                // The count of updated groups becomes GroupsUpdated, and
                                // FillGroupInfos writes successes and failed commands back into
                                // groupInfos.
                                GroupEngineFGs.SetGroupProperties(groupsToUpdateProps, groupsUpdatedProps, session, retPolicy, out updGroupsCount, out failedCommands);

                                history.GroupsUpdated = updGroupsCount;
                                GroupEngineFGs.FillGroupInfos(groupInfos, groupsUpdatedProps, failedCommands);
                            }

                            // properties for groups which were just created
                            if (groupsToUpdatePropsCreated.Count > 0)
                            {
                                int unused = 0;
                                IDictionary<string, string> failedCommands2;
                                // The count for groups created in this run is discarded, so
                                // GroupsUpdated covers only the groups that existed before the
                                // run.
                                GroupEngineFGs.SetGroupProperties(groupsToUpdatePropsCreated, groupsUpdatedPropsCreated, session, retPolicy, out unused, out failedCommands2);

                                GroupEngineFGs.FillGroupInfos(groupInfos, groupsUpdatedPropsCreated, failedCommands2);
                            }

                            #endregion

                            // The totals are copied only when every step above succeeded; a
                            // failure leaves the zeros set by NewHistory.
                            history.MembersAdded = allAdded;
                            history.MembersRemoved = allRemoved;
                            history.GroupsAdded = countCreated;
                            history.GroupsRemoved = allRemoved2;

                        }
                        catch (Exception e)
                        {
                            // Domain controllers are validated only when the target is the AD
                            // extension, and before the error is raised on the session.
                            if (policy.TargetExtension == "PM.Ext.AD")
                            {
                                GroupEngine.ValidateADDomainControllers(ps);
                            }

                            // The session error set here is cleared by ResetError only on the
                            // success path below.
                            session.RiseError(e.Message);
                            session.ValidateSession();

                            PolicyManagerWindowsService.GetLog().Trace(e, "GroupMainExecutionProcessOperationFamily [1] >>");
                            throw;
                        }

                        session.ResetError();
                        session.ValidateSession();
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "GroupMainExecutionProcessOperationFamily [2] >>");
                        throw;
                    }

                    // Success is set only when no exception escaped the steps above.
                    history.Result = RunHistoryResultEnum.Success;
                }
                catch (Exception e)
                {
                    // A null history means the failure came before validation finished.
                    if (history == null)
                    {
                        history = NewHistory();
                    }
                    // The error text comes from GetLDAPErrorOrDefault, which gets the whole
                    // exception.
                    history.ErrorDetails = ExceptionHelper.GetLDAPErrorOrDefault(e);
                    history.Result = RunHistoryResultEnum.Error;
                    // A failed run adds one error to ObjectsErrors, however many objects it had
                    // processed.
                    history.ObjectsErrors++;
                }

                // Post commands run on success and on failure; modules and TransfMap can still be
                // null if the failure came early, and without an execution context there is nothing to run.
                if (execContext != null)
                {
                    // Post commands get the record after Result is set, so they see either Success
                    // or Error.
                    GroupEngineFGs.ProcessPostCommands(ps, retPolicy, modules, session.AllCommandLetsInfos, execContext, history, TransfMap);
                }

                // The end time is taken after the post commands, so the reported execution time
                // includes them.
                history.EndDateUtc = DateTime.UtcNow;
                object reportFlagPs = ps.Runspace.SessionStateProxy.GetVariable("ReportGenerated");
                object reportFilePathPs = ps.Runspace.SessionStateProxy.GetVariable("FormFilename");
                // A report file is recorded only when ReportGenerated is a bool that is true and
                // FormFilename is a non-blank string.
                if (reportFlagPs != null && reportFlagPs is bool && (bool)reportFlagPs && !string.IsNullOrWhiteSpace(reportFilePathPs as string))
                {
                    history.CreatedReportFile = (string)reportFilePathPs;
                }
                history.MailSendResult = MailSendResultEnum.Completed;

                #region Notification

                // This replaces the Completed value set just above, so the record is saved with
                // NotConfigured.
                history.MailSendResult = MailSendResultEnum.NotConfigured;
                PolicyManagerWindowsService.GetLog().Trace("Notification is Not Configured");

                #endregion

                PolicyManagerWindowsService.GetLog().Trace("Save history record in db.");
                // RunBookRuleId is set only for a non-empty runbook rule id.
                if (input.RunbookRuleId != Guid.Empty)
                {
                    history.RunBookRuleId = input.RunbookRuleId;
                }
                // The record is saved before the completion event is written.
                session.DbManager.AddRunHistoryRecord(history);

                #region Event Log
                StringBuilder ev = new StringBuilder();
                ev.AppendLine("Family Groups membership calculation completed.");
                // groupRule may be null after a failed validation; the null-conditional operators
                // then append nothing after the labels.
                ev.AppendLine("Family Groups name: " + groupRule?.Name);
                ev.AppendLine("Family Groups rule id: " + groupRule?.RuleId.ToString());
                ev.AppendLine("Initiator: " + history.Initiator);
                ev.AppendLine(string.Format("Members added: {0}", history.MembersAdded));
                ev.AppendLine(string.Format("Members removed: {0}", history.MembersRemoved));
                ev.AppendLine(string.Format("Total errors: {0}", history.ObjectsErrors));
                ev.AppendLine("Started: " + GroupEngine.FormatLocalDateTime(history.StartDateUtc));
                ev.AppendLine("Completed: " + GroupEngine.FormatLocalDateTime(history.EndDateUtc));
                ev.AppendLine("Total execution time: " + GroupEngine.FormatTotalEexecutionTime(history.StartDateUtc, history.EndDateUtc));
                EventLog.WriteEntry(PolicyManagerWindowsService._eventSource,
                    ev.ToString(),
                    EventLogEntryType.Information, 6227);
                #endregion

                return history;
            }
            finally
            {
                PolicyManagerWindowsService.GetLog().Trace("GroupMainExecutionProcessOperationFamily<<");
            }
            #endregion
        }

        /// <summary>
        /// Maps FamilySettings.TypeOfGroup to its AllGroupTypeCodes value; for MS365GroupsTeams,
        /// CreateTeamPerGroup selects between the teams code (Yes) and the plain groups code (No).
        /// A type matched by none of the checks returns null, and so does MS365GroupsTeams with any
        /// other CreateTeamPerGroup value.
        /// </summary>
        internal static string GetGroupCode(PSFamilyGroupPolicyRule familyGroupRule)
        {
            string gType = null;

            if (familyGroupRule.FamilySettings.TypeOfGroup == AllGroupTypes.ADDistributionGroups)
            {
                gType = AllGroupTypeCodes.ADDistributionGroups;
            }
            if (familyGroupRule.FamilySettings.TypeOfGroup == AllGroupTypes.ADMeSecurityGroups)
            {
                gType = AllGroupTypeCodes.ADMeSecurityGroups;
            }
            if (familyGroupRule.FamilySettings.TypeOfGroup == AllGroupTypes.ADSecurityGroups)
            {
                gType = AllGroupTypeCodes.ADSecurityGroups;
            }
            if (familyGroupRule.FamilySettings.TypeOfGroup == AllGroupTypes.MS365DLs)
            {
                gType = AllGroupTypeCodes.MS365DLs;
            }
            if(familyGroupRule.FamilySettings.TypeOfGroup == AllGroupTypes.MS365GroupsTeams &&
                familyGroupRule.FamilySettings.CreateTeamPerGroup == YesOrNoEnum.Yes)
            {
                gType = AllGroupTypeCodes.MS365GroupsTeams;
            }
            if (familyGroupRule.FamilySettings.TypeOfGroup == AllGroupTypes.MS365GroupsTeams &&
                familyGroupRule.FamilySettings.CreateTeamPerGroup == YesOrNoEnum.No)
            {
                gType = AllGroupTypeCodes.MS365Groups;
            }
            if (familyGroupRule.FamilySettings.TypeOfGroup == AllGroupTypes.MS365MeSecurityGroups)
            {
                gType = AllGroupTypeCodes.MS365MeSecurityGroups;
            }
                if (familyGroupRule.FamilySettings.TypeOfGroup == AllGroupTypes.MS365SecurityGroups)
            {
                gType = AllGroupTypeCodes.MS365SecurityGroups;
            }

            return gType;
        }

        /// <summary>
        /// Creates one group for each key left in membSetsForNewGroups and returns how many were
        /// created. Each key's GroupInfo is replaced by a CreateNewGroup entry. A success is stored
        /// in createdGroups, linked to the rule unless fgGroups already holds it, and has its
        /// requested properties queued for the caller's second SetGroupProperties pass.
        /// </summary>
        internal static int CreateGroups(PSGenericSession session,
          FGExecutionContext execContext,
      PSFamilyGroupPolicyRule familyGroupRule,
          Dictionary<string, IList<System.Management.Automation.PSObject>> membSetsNew,
      Dictionary<string, IList<System.Management.Automation.PSObject>> membSetsForNewGroups,
      Dictionary<string, string> newGroupNamesByKeys,
      Dictionary<string, FGKeyInfo> fgGroups,
      ref int allAdded
        )
        {
            IDictionary<string, GroupInfo> groupInfos = execContext.GroupInfos;
            IDictionary<string, Collection<PSObject>> actualAdded = execContext.ActualAdded;
            IDictionary<string, PSObject> createdGroups = execContext.CreatedGroups;
            IDictionary<string, GroupInfo> creationGroupsErrors = execContext.CreationGroupsErrors;

            Dictionary<string, string> creationResult = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // key: keyAttrValue, value: groupId
            IDictionary<string, IDictionary<string, object>> groupsToUpdatePropsCreated = execContext.GroupsToUpdatePropsCreated;

            // Actual groups creation
            var makeGroupName = familyGroupRule.FamilySettings.FamilyGroupTemplate.AttributeName;
            int allCreated = 0;
            foreach (string groupKey in membSetsForNewGroups.Keys)
            {
                PolicyManagerWindowsService.GetLog().Trace("keyVal: {0}", groupKey);

                // The indexer throws KeyNotFoundException, so every creation key must have a name
                // in newGroupNamesByKeys.
                string newGroupName = newGroupNamesByKeys[groupKey];

                string error;
                Hashtable requestedProperties;
                // CreateGroup returns the new group, or null with error text; the properties it
                // asked for come back in requestedProperties.
                PSObject createdGroup = CreateGroup(groupKey, session, familyGroupRule, newGroupName, execContext, out error, out requestedProperties);

                // An existing entry for the key, such as one from the matching pass, is only
                // traced and then replaced below.
                if (groupInfos.ContainsKey(groupKey))
                {
                    var groupInfo = groupInfos[groupKey];
                    PolicyManagerWindowsService.GetLog().Trace("FG group info with KeyValue {0} exists and will be changed, old groupId: {1}",
                        groupKey, groupInfo.GroupId);
                }

                var groupInfoNew = new GroupInfo(makeGroupName, groupKey, createdGroup, error);
                groupInfoNew.GroupName = newGroupName;
                groupInfoNew.Operation = FGOperations.CreateNewGroup;
                groupInfos[groupKey] = groupInfoNew;

                // Either an error text or a null group counts as a failure; the entry goes to
                // creationGroupsErrors, and no id, VA entry or property work is done for it.
                if (error != null || createdGroup == null)
                {
                    creationGroupsErrors[groupKey] = groupInfoNew;
                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Group not created, groupName: {0}, error: {1}", newGroupName, error);
                    continue;
                }

                // Otherwise group is actually created
                string propIdentVal = ((PSGroupPolicyRule)familyGroupRule).TargetExtension == AllExts.ActiveDirectory
                    ? "ObjectGUID" : "Id";
                // The id is read from the same property (ObjectGUID or Id) that the main method
                // uses, so it matches the keys of fgGroups.
                string groupId = GetValueFromObject(createdGroup, propIdentVal);
                groupInfoNew.GroupId = groupId;
                PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] groupId: {0}", groupId);

                // The key is put on the group object, so later steps can tell which key the group
                // was created for.
                createdGroup.Properties.Add(new PSNoteProperty("KeyAttrValue", groupKey));

                // IDictionary.Add throws if the id is already present, so two keys cannot produce
                // the same group id.
                createdGroups.Add(groupId, createdGroup);

                // A group that is already linked is only traced, so the rule never gets a second
                // VA entry for it.
                if (fgGroups.ContainsKey(groupId))
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Group {0} already exists in VA, keyVal: {1}", groupId, groupKey);
                }
                else
                {
                    bool res = AddGroupObjectsToVA(groupId, groupKey, session, familyGroupRule);
                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] AddGroupObjectsToVA, res: {0}", res);
                }

                allCreated++;

                creationResult[groupKey] = groupId; // "createdGroups" contains created here
                // The queued properties are applied after member changes, in the main method's
                // second SetGroupProperties call.
                CollectGroupsToUpdatePropertiesForNewGroups(groupsToUpdatePropsCreated, groupId, familyGroupRule, requestedProperties);
            }
            return allCreated;
        }
    }
}
