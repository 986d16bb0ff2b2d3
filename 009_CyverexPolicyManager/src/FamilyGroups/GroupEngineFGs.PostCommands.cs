/*
 * Builds the result rows that a family-group rule's post commands receive, then runs those
 * commands through RuleManager.ProcessCommands. It reads the per-run collections from the
 * execution context. It first counts each group whose status is neither OK nor Skipped as an
 * object error in the run history, and returns early when the rule has no post commands. Otherwise
 * it sets PowerShell variables and fills one collection with PSObjects in a fixed order: member
 * adds, member removes, created groups, creation errors, takeover errors, removed groups (plus
 * their members when empty-group cleanup is on), property updates, excluded values and skipped
 * existing groups. An exception inside that block is logged and not rethrown, so the caller's run
 * goes on.
 */
using Cyverex.Api.Core;
using Cyverex.Graph.Common;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.CustomAction;
using Cyverex.PolicyManager.PoliciedGroups;
using Cyverex.PolicyManager.ThirdParty;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting.Contexts;




namespace Cyverex.PolicyManager.FamilyGroups
{
    static partial class GroupEngineFGs
    {

       
        /// <summary>
        /// Processes post commands in the group engine.
        /// </summary>
        /// <param name="psHost">The PowerShell host.</param>
        /// <param name="retPolicy">The policy to retrieve post commands from.</param>
        /// <param name="pmExtModules">The list of PM extension modules.</param>
        /// <param name="allCommands">The list of PowerShell commands.</param>
        /// <param name="execContext">The execution context.</param>
        /// <param name="rhr">The run history record.</param>
        /// <param name="transformationMap">The optional dictionary for transformation mapping.</param>
        private static void ProcessPostCommands(PowerShell psHost, PSFamilyGroupPolicyRule retPolicy,
            List<PmExtension> pmExtModules, List<CommandInfo> allCommands,
            FGExecutionContext execContext, RunHistoryRecord rhr, System.Collections.Generic.IDictionary<string, string> transformationMap)
        {
            PolicyManagerWindowsService.GetLog().Trace("GroupEngineFGs.ProcessPostCommands>>");

            // These locals refer to the context's own collections. The created-group,
            // removed-group, update and ignored-group rows below add note properties directly onto
            // PSObject instances taken from them, so those objects still carry ChangedMember,
            // Operation, Status and the other added properties after this method returns.
            var toAdd = execContext.ToAdd;
            var toRemove = execContext.ToRemove; 
            var actualAdded = execContext.ActualAdded;
            var actualRemoved = execContext.ActualRemoved; 
            var existingGroups = execContext.ExistingGroups;
            var createdGroups = execContext.CreatedGroups; 
            var createdGroupsErrors = execContext.CreationGroupsErrors; 
            var removedGroups = execContext.RemovedGroups; 
            var groupsToRemove = execContext.GroupsToRemove;
            var groupsToUpdateProps = execContext.GroupsToUpdateProps; 
            var groupsUpdatedProps = execContext.GroupsUpdatedProps; 
            var groupInfos = execContext.GroupInfos;
            var membSetsNewExcluded = execContext.MembSetsNewExcluded;
            var ignoredExistingGroups = execContext.IgnoredExistingGroups;
            var joinedExistingGroupsErrors = execContext.JoinedExistingGroupsErrors;

            // The property names depend on the target. For ActiveDirectory, members are identified
            // by DistinguishedName, the GroupDN column and groupNameProperty use DistinguishedName
            // and Name, and idPropName is ObjectGUID. For any other target, members use
            // UserPrincipalName, group columns use DisplayName, and idPropName is Id.
            string propertyNameChangedObject = retPolicy.TargetExtension == AllExts.ActiveDirectory ? FGPropertyNames.DistinguishedName : FGPropertyNames.UserPrincipalName;
            string propertyNameGroup = retPolicy.TargetExtension == AllExts.ActiveDirectory ? FGPropertyNames.DistinguishedName : FGPropertyNames.DisplayName;
            string propertyNameGroupName = retPolicy.TargetExtension == AllExts.ActiveDirectory ? FGPropertyNames.GroupName : FGPropertyNames.DisplayName;
            string groupNameProperty = retPolicy.TargetExtension == AllExts.ActiveDirectory ? FGPropertyNames.Name : FGPropertyNames.DisplayName;
            string propertyNameToAssign = groupNameProperty;
            string idPropName = retPolicy.TargetExtension == AllExts.ActiveDirectory ? "ObjectGUID" : "Id";
            // Read once here; it decides whether the removed-group block also emits one row per
            // member of each removed group.
            bool cleanupEmptyGroups = GetCleanupEmptyGroups(retPolicy);

            // This count runs before the PostCommands check, so rhr.ObjectsErrors is updated even
            // for rules without post commands. Example: three groups with statuses OK, Skipped and
            // any other value raise ObjectsErrors by 1.
            foreach (GroupInfo groupInfo in groupInfos.Values)
            {
                if ((groupInfo.Status != FGStatuses.OK) && (groupInfo.Status != FGStatuses.Skipped))
                {
                    rhr.ObjectsErrors++;
                    PolicyManagerWindowsService.GetLog().Trace("[ProcessPostCommands] groupName: {0}, keyVal: {1}, Status: {2}", groupInfo.GroupName, groupInfo.KeyInfo?.KeyValue, groupInfo.Status);
                }
            }
            // A null or empty command list returns here, so no PowerShell variables are set and no
            // rows are built.
            if (retPolicy.PostCommands == null || !retPolicy.PostCommands.Any())
            {
                PolicyManagerWindowsService.GetLog().Trace("GroupEngineFGs.ProcessPostCommands<< (no commands)");
                return;
            }
            try
            {
                // These variables are set before InitFormVariables and ProcessCommands so the post
                // commands can read them. RuleName holds the rule name after
                // CPSHost.CleanFileName, not the raw name.
                GroupEngine.SetVariable(psHost, "TargetExtension", retPolicy.TargetExtension);
                GroupEngine.SetVariable(psHost, "RunHistory", rhr);
                GroupEngine.SetVariable(psHost, "RuleName", CPSHost.CleanFileName(retPolicy.Name));
                CPSHost.InitFormVariables(psHost, pmExtModules, retPolicy, allCommands, CPSHost.VariableInitType.Output);
                // Every block below appends to this one collection, so its order is the order of
                // the blocks. Most rows carry ChangedMember, KeyAttrValue, GroupName, Operation,
                // Status and GroupDN, though some kinds omit a column or add Action, GroupId and
                // Details.
                Collection<PSObject> ProcessedResults = new Collection<PSObject>();

                // actualAdded maps a group key id to the members added to it. A key with no
                // GroupInfo still yields rows: KeyAttrValue is null, the operation is AddMember,
                // and the group name falls back to the Name attribute looked up in createdGroups
                // and existingGroups.
                if (actualAdded != null && actualAdded.Count > 0)
                {
                    foreach (var keyId in actualAdded.Keys)
                    {
                        Collection<PSObject> added = actualAdded[keyId];

                        GroupInfo groupInfo = GetGroupInfoById(keyId, groupInfos);
                        string keyAttrValue = groupInfo?.KeyInfo?.KeyValue;
                        // The comparison with true treats a missing GroupInfo the same as a group
                        // that is not joined.
                        string op = groupInfo?.IsJoined == true ? FGOperations.ExistingThirdPartyGroupAddMember : FGOperations.AddMember;
                        string groupName = groupInfo?.GroupName;
                        if (groupName == null)
                            groupName = GetGroupAttributeValue(keyId, FGPropertyNames.Name, createdGroups, existingGroups);
                        string groupDn = GetGroupAttributeValue(keyId, propertyNameGroup, createdGroups, existingGroups);
                        var groupStatus = groupInfo?.MembershipStatus;
                        foreach (var add in added)
                        {
                            string idValue = GetValueFromObject(add, idPropName);
                            // Each member's row status comes from GetMembershipStatus, keyed by
                            // the member's ObjectGUID or Id value, not from the group's status.
                            string itemAdded = GetMembershipStatus(groupInfo, idValue);

                            PSObject ret = new PSObject();
                            // If the member object lacks propertyNameChangedObject, the Properties
                            // indexer gives null and this dereference throws. The outer catch then
                            // ends the method before any post command runs. A value that is not a
                            // string becomes null through the as cast.
                            string changedMember = add.Properties[propertyNameChangedObject].Value as string;
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.ChangedMember, changedMember));
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, op));
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, itemAdded));
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupDN, groupDn));

                            ProcessedResults.Add(ret);
                        }
                    }
                }
                // Removed members get the same row shape as added ones. When the group has no name
                // in GroupInfo, it is looked up in removedGroups and existingGroups, and a joined
                // group gets ExistingThirdPartyGroupRemoveMember.
                if (actualRemoved != null)
                {
                    foreach (var keyId in actualRemoved.Keys)
                    {
                        Collection<PSObject> removed = actualRemoved[keyId];

                        GroupInfo groupInfo = GetGroupInfoById(keyId, groupInfos);
                        string keyAttrValue = groupInfo?.KeyInfo?.KeyValue;
                        string op = groupInfo?.IsJoined == true ? FGOperations.ExistingThirdPartyGroupRemoveMember : FGOperations.RemoveMember;
                        string groupName = groupInfo?.GroupName;
                        if (groupName == null)
                            groupName = GetGroupAttributeValue(keyId, FGPropertyNames.Name, removedGroups, existingGroups);
                        string groupDn = GetGroupAttributeValue(keyId, propertyNameGroup, createdGroups, existingGroups);
                        var groupStatus = groupInfo?.MembershipStatus;
                        foreach (var remove in removed)
                        {
                            string idValue = GetValueFromObject(remove, idPropName);
                            string itemRemoved = GetMembershipStatus(groupInfo, idValue);

                            PSObject ret = new PSObject();
                            string changedMember = remove.Properties[propertyNameChangedObject].Value as string;
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.ChangedMember, changedMember));
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, op));
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, itemRemoved));
                            ret.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupDN, groupDn));

                            ProcessedResults.Add(ret);
                        }
                    }
                }
                // Each created group becomes a row by reusing its own PSObject. The columns are
                // added as note properties next to the attributes it already has.
                if (createdGroups != null)
                {
                    foreach (var key in createdGroups.Keys)
                    {
                        PSObject grp = createdGroups[key];
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.ChangedMember, "N/A"));
                        string groupName = GetValueFromObject(grp, groupNameProperty);
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                        // propertyNameToAssign is reused as a scratch variable and is not reset, so
                        // the GroupName reads use groupNameProperty.
                        propertyNameToAssign = FGPropertyNames.KeyAttrValue;
                        // The group's KeyAttrValue property, despite the variable name, is the key
                        // for the groupInfos lookup. When no entry matches, the status stays OK.
                        // Example: with an entry for that key whose status is Skipped, the row
                        // reports CreateNewGroup with Skipped.
                        groupName = grp.Properties[propertyNameToAssign].Value as string;
                        string groupStatus = FGStatuses.OK;
                        string op = FGOperations.CreateNewGroup;
                        if (groupInfos.ContainsKey(groupName))
                        {
                            groupStatus = groupInfos[groupName].Status;
                        }
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, op));
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, groupStatus));
                        // GroupDN is filled from propertyNameGroup: the DistinguishedName for
                        // ActiveDirectory, and the DisplayName, the same value as GroupName, for
                        // other targets.
                        propertyNameToAssign = propertyNameGroup;
                        groupName = GetValueFromObject(grp, propertyNameToAssign);
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupDN, groupName));
                        ProcessedResults.Add(grp);
                    }
                }

                // now add various errors

                // log new groups whose names are mapped or manadatory for which exists existing groups 
                // log existing groups for which we neither joined OR were created from mandatory non-existing groups
                if (createdGroupsErrors != null && createdGroupsErrors.Count > 0)
                {
                    // Each failed creation gets a new row built only from its GroupInfo. It has no
                    // GroupDN column, the operation is CreateNewGroup, and the status is whatever
                    // failure status the GroupInfo holds.
                    foreach (var kv in createdGroupsErrors)
                    {
                        var groupName = kv.Key;
                        var groupInfo = kv.Value;
                        PSObject grp = new PSObject();
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.ChangedMember, "N/A"));
                        string groupId = groupInfo.GroupName;
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupId));
                        groupId = groupInfo.KeyInfo?.KeyValue;
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, groupId));
                        string op = FGOperations.CreateNewGroup;
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, op));
                        string groupStatus = groupInfo.Status;
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, groupStatus));
                        ProcessedResults.Add(grp);

                    }
                }

                // Failed takeovers of existing groups get rows with the
                // ExistingThirdPartyGroupTakeOver operation. GroupDN is read from the group object
                // held in GroupInfo.Group, so each entry is expected to have a GroupInfo with a
                // Group.
                if (joinedExistingGroupsErrors.Count > 0)
                {
                    foreach (var kv in joinedExistingGroupsErrors)
                    {
                        var groupName = kv.Key;
                        var groupInfo = kv.Value;
                        PSObject grp = new PSObject();
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.ChangedMember, "N/A"));
                        
                        string groupId = groupInfo?.KeyInfo?.KeyValue;
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, groupId));
                        groupId = groupInfo?.GroupName;
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupId));
                        string op = FGOperations.ExistingThirdPartyGroupTakeOver;
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, op));
                        string groupStatus = groupInfo.Status;
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, groupStatus));
                        groupId = GetValueFromObject(groupInfo.Group, propertyNameGroup);
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupDN, groupId));
                        ProcessedResults.Add(grp);

                    }
                }
                // Groups being removed reuse their own PSObject as the row. The operation defaults
                // to EmptyGroupRemoved and the status to OK, and both are replaced by the
                // GroupInfo values when groupInfos has an entry for the group's KeyAttrValue.
                if (groupsToRemove != null)
                {
                    foreach (var key in groupsToRemove.Keys)
                    {


                        PSObject grp = groupsToRemove[key];
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.ChangedMember, "N/A"));
                        string groupName = GetValueFromObject(grp, groupNameProperty);
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                        propertyNameToAssign = "KeyAttrValue"; groupName = grp.Properties[propertyNameToAssign].Value as string;
                        string groupStatus = FGStatuses.OK;
                        string op = FGOperations.EmptyGroupRemoved;
                        if (groupInfos.ContainsKey(groupName))
                        {
                            GroupInfo groupInfo = groupInfos[groupName];
                            groupStatus = groupInfo.Status;
                            op = groupInfo.Operation;
                        }
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, op));
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, groupStatus));
                        groupName = GetValueFromObject(grp, propertyNameGroup);
                        grp.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupDN, groupName));
                        ProcessedResults.Add(grp);
                    }

                    // This second pass over the same groups adds member rows after all group rows.
                    // It only does so when the group's Members property holds a
                    // Collection<PSObject>; a missing property or any other value type adds
                    // nothing. Example: a removed group with 3 members yields 1 group row above
                    // and 3 RemoveMemberWithGroupDeletion rows here, each with status OK.
                    if (cleanupEmptyGroups)
                    {
                        foreach (var key in groupsToRemove.Keys)
                        {
                            PSObject grp = groupsToRemove[key];
                            Collection<PSObject> gmembers = null;
                            if (cleanupEmptyGroups && grp.Properties["Members"] != null)
                            {
                                gmembers = grp.Properties["Members"].Value as Collection<PSObject>;
                            }
                            if (gmembers != null && gmembers.Count > 0)
                            {
                                object value = grp.Properties[FGPropertyNames.KeyAttrValue].Value;
                                string keyAttrValue = value as string;
                                // The group name for member rows comes from the Name property. For
                                // non-ActiveDirectory targets this can differ from the DisplayName
                                // used as GroupName on the group's own row.
                                var groupName = GetValueFromObject(grp, FGPropertyNames.Name);
                                var groupDn = GetValueFromObject(grp, propertyNameGroup);
                                foreach (var add in gmembers)
                                {
                                    PSObject ret = new PSObject();
                                    // GetValueFromObject is used here instead of the Properties
                                    // indexer, so member objects in the Members collection are
                                    // read the same way as group objects elsewhere.
                                    string changedMember = GetValueFromObject(add, propertyNameChangedObject);
                                    ret.Properties.Add(new PSNoteProperty(FGPropertyNames.ChangedMember, changedMember));
                                    ret.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));
                                    ret.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                                    ret.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, FGOperations.RemoveMemberWithGroupDeletion));
                                    ret.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, FGStatuses.OK));
                                    ret.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupDN, groupDn));

                                    ProcessedResults.Add(ret);
                                }
                            }

                        }
                    }
                }
                // Only keys also present in existingGroups produce rows, and other keys are passed
                // over without a trace. The row is the existing group object itself. It gains
                // Action "Added", GroupId set to the key, Details from GroupInfo (null when there
                // is no entry), and the UpdateGroupSettings operation.
                if (groupsToUpdateProps != null)
                {
                    foreach (var keyId in groupsToUpdateProps.Keys)
                    {
                        if (!existingGroups.ContainsKey(keyId))
                            continue;
                        PSObject groupUpdated = existingGroups[keyId];
                        groupUpdated.Properties.Add(new PSNoteProperty(FGPropertyNames.Action, "Added"));
                        groupUpdated.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupId, keyId));
                        groupUpdated.Properties.Add(new PSNoteProperty(FGPropertyNames.ChangedMember, "N/A"));
                        string groupName = GetValueFromObject(groupUpdated, groupNameProperty);
                        groupUpdated.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                        // The KeyAttrValue property of the existing group object is the lookup key
                        // into groupInfos, as in the created-group block. The key id from
                        // groupsToUpdateProps is only written to GroupId.
                        propertyNameToAssign = FGPropertyNames.KeyAttrValue; groupName = groupUpdated.Properties[propertyNameToAssign].Value as string;
                        string groupStatus = FGStatuses.OK;
                        string op = FGOperations.UpdateGroupSettings;
                        string details = null;
                        if (groupInfos.ContainsKey(groupName))
                        {
                            GroupInfo groupInfo = groupInfos[groupName];
                            groupStatus = groupInfo.Status;
                            details = groupInfo.Details;
                        }
                        groupUpdated.Properties.Add(new PSNoteProperty(FGPropertyNames.Details, details));
                        groupUpdated.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, op));
                        groupUpdated.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, groupStatus));
                        propertyNameToAssign = propertyNameGroup;
                        groupName = GetValueFromObject(groupUpdated, propertyNameToAssign);
                        groupUpdated.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupDN, groupName));
                        ProcessedResults.Add(groupUpdated);
                    }

                }

                
                // Each key of membSetsNewExcluded yields a minimal row with the key as
                // KeyAttrValue, status Skipped and operation ExcludedValue. It has no GroupName or
                // GroupDN column.
                if (membSetsNewExcluded != null && membSetsNewExcluded.Count > 0)
                {
                    foreach(var groupId in membSetsNewExcluded.Keys)
                    {
                        PSObject ret = new PSObject();
                        ret.Properties.Add(new PSNoteProperty(FGPropertyNames.ChangedMember, "N/A"));
                        ret.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, groupId));
                        string status = FGStatuses.Skipped;
                        string op = FGOperations.ExcludedValue;
                        ret.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, op));
                        ret.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, status));
                        ProcessedResults.Add(ret);
                    }
                }

                // Existing groups that were left alone reuse the PSObject in GroupInfo.Group as
                // their row, with status Skipped and operation ExistingThirdPartyGroupSkipped. The
                // as cast gives null for a Group that is not a PSObject, and the next line would
                // then throw into the outer catch.
                if (ignoredExistingGroups != null && ignoredExistingGroups.Count > 0)
                {
                    foreach (var kv in ignoredExistingGroups)
                    {
                        var groupId = kv.Key;
                        var groupInfo = kv.Value;

                        var groupIdValue = groupInfo?.KeyInfo?.KeyValue;
                        PSObject ret = groupInfo.Group as PSObject;
                        ret.Properties.Add(new PSNoteProperty(FGPropertyNames.ChangedMember, "N/A"));
                        ret.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, groupIdValue));
                        string status = FGStatuses.Skipped;
                        string op = FGOperations.ExistingThirdPartyGroupSkipped;
                        ret.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, op));
                        ret.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, status));
                        // GroupName is read after Operation and Status are added, but that order
                        // does not change the value, because it comes from an attribute the group
                        // object already had.
                        string groupName = GetValueFromObject(ret, groupNameProperty);
                        ret.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                        propertyNameToAssign = propertyNameGroup;
                        groupName = GetValueFromObject(ret, propertyNameToAssign);
                        ret.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupDN, groupName));
                        ProcessedResults.Add(ret);

                    }
                }

                PolicyManagerWindowsService.GetLog().Trace("Run Post Actions, Count:{0}>>", retPolicy.PostCommands.Count);

                Collection<PSObject> actionsResults;
                // All rows are handed to the post commands in one call under the name
                // "PostResults". The commands therefore run once for the whole rule, not once per
                // row.
                RuleManager.ProcessCommands(psHost, pmExtModules, retPolicy.PostCommands.ToArray(),
                    "PostResults", ProcessedResults, out actionsResults, allCommands, false, null);

                PolicyManagerWindowsService.GetLog().Trace("Run Post Actions<<");
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error(ex, "GroupEngineFGs.ProcessPostCommands: error");
            }
            // This closing trace is written after success and after a caught exception. The early
            // return without commands writes its own closing trace instead.
            PolicyManagerWindowsService.GetLog().Trace("GroupEngineFGs.ProcessPostCommands<<");
        }


    }
}
