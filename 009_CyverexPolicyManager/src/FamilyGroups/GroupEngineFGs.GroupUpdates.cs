/*
 * Compares family groups that already exist in the target directory (Active Directory or Microsoft
 * 365) with the member sets computed for each key value. It records the resulting work in the
 * shared FGExecutionContext: ToAdd and ToRemove member lists per group id, GroupsToRemove,
 * ExistingGroups, GroupsToUpdateProps and one GroupInfo per key value. ProcessFGGroups does the
 * per-group diff and strikes each key value it fully handles from membSetsForNewGroups, so the key
 * values left there are the ones still needing a group. ProcessHierarchy reads and edits the ToAdd
 * and ToRemove lists that ProcessFGGroups builds, so it needs them filled first; it nests child
 * groups into parent groups along the manager chain. AddMembersToGroup fills the groups recorded
 * for the remaining key values, and FillGroupInfos copies applied property changes and per-id
 * errors back onto the GroupInfo entries for reporting.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManager.Implementations;
using Cyverex.PolicyManager.Implementations.Adapters.Service;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;

namespace Cyverex.PolicyManager.FamilyGroups
{
    internal static partial class GroupEngineFGs
    {
        /// <summary>
        /// For each key value still in membSetsForNewGroups, adds its member set to the group
        /// recorded for it in GroupInfos and stores the result in ActualAdded under that group id.
        /// The work is done by the lower-level AddMembersToGroup overload. Key values listed in
        /// CreationGroupsErrors are skipped, so a group whose creation failed gets no member call.
        /// Every other key value must already have a GroupInfo entry, or the indexer on it throws.
        /// allAdded is passed by ref to each overload call, and its final value is also returned.
        /// </summary>
        internal static int AddMembersToGroup(PSGenericSession session, FGExecutionContext execContext, PSFamilyGroupPolicyRule familyGroupRule, Dictionary<string, IList<PSObject>> membSetsForNewGroups, ref int allAdded)
        {
            PolicyManagerWindowsService.GetLog().Trace("[AddMembersToGroup] {");
            // Reads GroupInfos and CreationGroupsErrors from the shared context and writes only
            // ActualAdded.
            IDictionary<string, GroupInfo> groupInfosByKeysVals = execContext.GroupInfos;
            IDictionary<string, Collection<PSObject>> actualAdded = execContext.ActualAdded;
            IDictionary<string, GroupInfo> creationGroupsErrors = execContext.CreationGroupsErrors;
            foreach (var item in membSetsForNewGroups.Keys)
            {
                if (creationGroupsErrors.ContainsKey(item))
                {
                    // The stored GroupInfo may be null; the log then shows an empty error.
                    PolicyManagerWindowsService.GetLog().Trace("[AddMembersToGroup] Skyp keyVal: {0}, Error: {1}", item, creationGroupsErrors[item]?.Error ?? "");
                    continue;
                }
                PolicyManagerWindowsService.GetLog().Trace("keyVal: {0}", item);
                IList<PSObject> membSetForNewGroup = membSetsForNewGroups[item];
                string groupId = groupInfosByKeysVals[item].GroupId;
                string errorAdd;
                Collection<PSObject> resultAdd = AddMembersToGroup(groupId, membSetForNewGroup, session, familyGroupRule, ref allAdded, out errorAdd);
                // The result is stored as returned; the log below allows it to be null through the
                // null-conditional Count.
                actualAdded.Add(groupId, resultAdd);
                PolicyManagerWindowsService.GetLog().Trace("[AddMembersToGroup], resultAdd.Count: {0}, Error: {1}", (resultAdd?.Count), (errorAdd ?? ""));
            }
            PolicyManagerWindowsService.GetLog().Trace("[AddMembersToGroup] }");
            return allAdded;
        }

        /// <summary>
        /// Diffs every existing family group in fgGroups (group id to key info) against membSetsNew
        /// (key value to desired members). For each group it binds a GroupInfo to the key value,
        /// then stops early on a missing group, an error status, an empty or excluded key value, or
        /// a membership read error. For groups that pass, it records members to add and remove, and
        /// marks groups whose key value has no member set. When the rule says UpdateAll, it also
        /// collects changed group properties. Results go into the execContext dictionaries, and key
        /// values handled here are removed from membSetsForNewGroups.
        /// </summary>
        internal static void ProcessFGGroups(PSGenericSession session, FGExecutionContext execContext,
            Dictionary<string,FGKeyInfo> fgGroups, PSFamilyGroupPolicyRule familyGroupRule,
            Dictionary<string, PSObject> fgGroupsByIdsExisting, 
            IDictionary<string, string> errorsByIds, string[] valuesToExclude, 
            Dictionary<string, IList<PSObject>> membSetsNew,
            Dictionary<string, IList<PSObject>> membSetsForNewGroups)
        {
            // Every dictionary below is shared through execContext, so entries written here stay
            // visible to ProcessHierarchy and FillGroupInfos through the same context.
            IDictionary<string, GroupInfo> groupInfosByKeysVals = execContext.GroupInfos;
            IDictionary<string, IList<PSObject>> toRemove = execContext.ToRemove;
            IDictionary<string, IList<PSObject>> toAdd = execContext.ToAdd;
            IDictionary<string, PSObject> groupsToRemove = execContext.GroupsToRemove;
            IDictionary<string, PSObject> existingGroups = execContext.ExistingGroups;
            IDictionary<string, IDictionary<string, object>> groupsToUpdateProps = execContext.GroupsToUpdateProps;

            bool createGroupForNullValue = familyGroupRule.FamilySettings.CreateGroupForNullValue == YesOrNoEnum.Yes;
            bool updateGroups = familyGroupRule.FamilySettings.UpdateGroupsSettings == UpdateGroupsSettings.UpdateAll;
            bool CleanupEmptyGroups = GetCleanupEmptyGroups(familyGroupRule);
            // Active Directory groups are named by Name, others by DisplayName; the value read
            // becomes GroupInfo.GroupName.
            string groupNameKeyField = (familyGroupRule.TargetExtension == AllExts.ActiveDirectory) ? "Name" : "DisplayName";
            // Collect groups to remove
            foreach (string grId in fgGroups.Keys)
            {
                FGKeyInfo fgKeyInfo = fgGroups[grId];
                var fgKeyValue = fgKeyInfo.KeyValue;
                PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] fgKeyValue: {0}", fgKeyValue);

                GroupInfo groupInfo = null;
                // There is one GroupInfo per key value. An entry already present is reused and
                // pointed at this group id, so if two groups share a key value the entry ends up
                // holding the id of the one processed last.
                if (groupInfosByKeysVals.ContainsKey(fgKeyValue))
                {
                    groupInfo = groupInfosByKeysVals[fgKeyValue];
                    groupInfo.GroupId = grId;
                }
                else
                {
                    groupInfo = new GroupInfo(fgKeyInfo, grId, false);
                    groupInfosByKeysVals[fgKeyValue] = groupInfo;
                }
                PSObject existingGroup = null;
                string error = null;
                // Handle the Group "not found" condition
                if (!fgGroupsByIdsExisting.ContainsKey(grId))
                {
                    RemoveGroupObjectsFromVA(grId, session);
                    PolicyManagerWindowsService.GetLog().Trace("Remove group from VAs, group id: {0}", grId);

                    error = "Group not found in target system";
                    if (errorsByIds.ContainsKey(grId))
                    {
                        error = errorsByIds[grId];
                    }

                    groupInfo.Status = error;
                }
                // This check has to stay ahead of the direct fgGroupsByIdsExisting indexer below,
                // which throws for an id that is not in the dictionary.
                if (groupInfo.IsError)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] FG group excluded from processing due to error, error: {0}, group id: {1}",
                        groupInfo.Status, grId);
                    continue;
                }
                existingGroup = fgGroupsByIdsExisting[grId];
                // Name and group object are stored on the GroupInfo before the skips below, so
                // skipped groups still report their name.
                string groupName = GetValueFromObject(existingGroup, groupNameKeyField);
                groupInfo.GroupName = groupName;
                groupInfo.Group = existingGroup;
                // An empty or whitespace key value is skipped unless the rule creates groups for
                // null values. Like the other early exits here, this leaves the key value in
                // membSetsForNewGroups.
                if (String.IsNullOrWhiteSpace(fgKeyValue) && !createGroupForNullValue)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Null or empty value skipped.");
                    groupInfo.Operation = FGOperations.ExcludedValue;
                    groupInfo.Status = FGStatuses.Skipped;
                    continue;
                }

                // The key value is upper-cased and then matched with a case-sensitive Contains, so
                // the exclusion list has to hold upper-case values. For example, "sales" is
                // excluded by an entry "SALES" but not by "Sales".
                if (valuesToExclude != null && valuesToExclude.Contains(fgKeyValue.ToUpper()))
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Value {0} skipped. It found in 'Exclude these values' setting.", fgKeyValue);
                    groupInfo.Operation = FGOperations.ExcludedValue;
                    groupInfo.Status = FGStatuses.Skipped;
                    continue;
                }

                string equivalentAtrName = familyGroupRule.FamilySettings.FamilyGroupTemplate.AttributeName;
                // Reads the group's current members using the template attribute. A non-null error
                // becomes the group's status and skips it before it is added to ExistingGroups.
                Collection<PSObject> membersById = GetGroupMembership(session, familyGroupRule.TargetExtension, grId, equivalentAtrName, out error);
                if (error != null)
                {
                    groupInfo.Status = error;
                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Value {0} skipped due to GetGroupMembership error: {1}", fgKeyValue, error);
                    continue;
                }
                // Tags the group object with its key value as a KeyAttrValue note property and
                // records it in ExistingGroups.
                existingGroup.Properties.Add(new PSNoteProperty("KeyAttrValue", fgKeyValue));
                existingGroups.Add(grId, existingGroup);
                // No member set exists for this key value, so the group is queued in
                // GroupsToRemove with EmptyGroupIgnored. With cleanup on, its current members are
                // attached as a Members note property, the operation becomes EmptyGroupRemoved,
                // and the diff is skipped. With cleanup off the code falls through, so every
                // current member lands in ToRemove; for example, 3 members and no set give a
                // ToRemove list of 3.
                if (!membSetsNew.Keys.Contains(fgKeyValue))
                {
                    if (!groupsToRemove.ContainsKey(grId))
                    {
                        groupsToRemove.Add(grId, existingGroup);
                        groupInfo.Operation = FGOperations.EmptyGroupIgnored;
                        PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] Group {0} added to groupsToRemove. Reason: Not one membset found.", grId);
                    }
                    if (CleanupEmptyGroups)
                    {
                        existingGroup.Properties.Add(new PSNoteProperty("Members", membersById));
                        groupInfo.Operation = FGOperations.EmptyGroupRemoved;
                        continue;
                    }
                }
                // Collect new groups
                membSetsForNewGroups.Remove(fgKeyValue);

                // Collect members to remove
                // Select members from membersById didn't found in membSetMembers
                ICollection<PSObject> members = membersById;
                // Starts from a copy of all current members and strikes out each one the desired
                // set matches; whatever is left must be removed.
                List<PSObject> membersToRemove = new List<PSObject>(members);
                if (membSetsNew.Keys.Contains(fgKeyValue))
                {
                    foreach (PSObject member in membSetsNew[fgKeyValue])
                    {
                        // Each desired member names, in its IdField property, which of its own
                        // properties holds its id. The same property name is then read on the
                        // current members. A desired member without IdField is neither matched nor
                        // added.
                        string idField = ADInfoHeleper.GetPropValueAsString(member, "IdField");
                        if (String.IsNullOrEmpty(idField))
                        {
                            PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] IdField is not found!");
                            continue;
                        }
                        string id = ADInfoHeleper.GetPropValueAsString(member, idField);

                        bool found = false;
                        foreach (PSObject member2 in members)
                        {
                            string idMemb = ADInfoHeleper.GetPropValueAsString(member2, idField);
                            // Ids match case-insensitively. The first match is struck from the
                            // removal copy and ends the inner scan. The scan is a nested loop, so
                            // its cost grows with desired times current members.
                            if (String.Compare(idMemb, id, true) == 0)
                            {
                                bool isRemoved = membersToRemove.Remove(member2);
                                PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] membersToRemove, isRemoved: {0}, id: {1}", isRemoved, idMemb);
                                found = true;
                                break;
                            }
                        }
                        // No current member matched, so the desired member is queued in ToAdd for
                        // this group, creating the list on first use.
                        if (!found)
                        {
                            IList<PSObject> membersToAdd = null;
                            if (toAdd.ContainsKey(grId))
                            {
                                membersToAdd = toAdd[grId];
                            }
                            else
                            {
                                membersToAdd = new List<PSObject>();
                                toAdd.Add(grId, membersToAdd);
                            }
                            membersToAdd.Add(member);
                        }
                    }
                }
                // Only non-empty removal lists are stored, so ToRemove has no entry for a group
                // that keeps all of its members.
                if (membersToRemove.Count > 0)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] membersToRemove.Count: {0}", membersToRemove.Count);
                    toRemove.Add(grId, membersToRemove);
                }
                PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] [10]");
                // The group joins GroupsToRemove here only when all of these hold: every current
                // member is to be removed, ToAdd holds a list for this group, that list is empty,
                // and the group is not queued already.
                if (membersToRemove.Count == members.Count && toAdd.ContainsKey(grId) && toAdd[grId].Count == 0 && !groupsToRemove.ContainsKey(grId))
                {
                    groupsToRemove.Add(grId, existingGroup);
                    PolicyManagerWindowsService.GetLog().Trace("Group {0} added to groupsToRemove. Reason: All members are going to remove.", grId);
                }
                else
                {
                    // With UpdateAll, the desired properties are built for this group, and only
                    // those differing from the current group object are recorded in
                    // GroupsToUpdateProps.
                    if (updateGroups)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] [11]");
                        GroupProperties newProps = GetGroupPropertiesByFgGroupInfo(grId, fgKeyInfo, session, familyGroupRule, execContext);
                        CollectGroupsToUpdateProperties(groupsToUpdateProps, grId, familyGroupRule, newProps, existingGroup);
                    }
                    PolicyManagerWindowsService.GetLog().Trace("[GroupMainExecutionProcessOperationFamily] [12]");
                }
            }
        }

        /// <summary>
        /// Nests family groups into one another along the manager chain. This happens only when the
        /// rule enables NestHierarchicalProperties and its template attribute is manager, compared
        /// case-insensitively. For each key value with members and a GroupInfo, it finds the parent
        /// key value through GetManagerOfManager; if the parent group is an existing family group,
        /// the child group becomes its member. A pending removal of the child from the parent is
        /// cancelled instead, and the parent's ToAdd list never receives the same child twice.
        /// </summary>
        internal static void ProcessHierarchy(FGExecutionContext execContext,  PSFamilyGroupPolicyRule familyGroupRule,
            IDictionary<string, IList<PSObject>> membSetsNew, Dictionary<string, PSObject> fgGroupsByIdsExisting)
        {
            IDictionary<string, GroupInfo> groupInfosByKeysVals = execContext.GroupInfos;
            IDictionary<string, IList<PSObject>> toRemove = execContext.ToRemove;
            IDictionary<string, IList<PSObject>> toAdd = execContext.ToAdd;
            IDictionary<string, PSObject> createdGroups = execContext.CreatedGroups;

            // Group objects are matched to GroupInfo.GroupId through ObjectGUID in Active
            // Directory and through Id elsewhere.
            string groupIdKeyField = (familyGroupRule.TargetExtension == AllExts.ActiveDirectory) ? "ObjectGUID" : "Id";

            bool isNestHierarchicalProperties = (familyGroupRule?.FamilySettings?.NestHierarchicalProperties) == YesOrNoEnum.Yes;
            bool isManager = (StringComparer.OrdinalIgnoreCase.Compare(familyGroupRule.FamilySettings.FamilyGroupTemplate.AttributeName, "manager") == 0);

            if (isNestHierarchicalProperties && isManager)
            {
                PolicyManagerWindowsService.GetLog().Trace("[ProcessHierarchy] True");

                // The full key-value dictionary is handed to GetManagerOfManager so parents are
                // looked up among all key values.
                var keyValues = membSetsNew;
                foreach (var keyVal in keyValues)
                {
                    string value = keyVal.Key;
                    IList<PSObject> members = keyVal.Value;

                    // A key value with an empty member set has no first member to read the manager
                    // from, so it is skipped.
                    if (members.Count == 0)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[ProcessHierarchy] members.Count == 0 continue");
                        continue;
                    }

                    GroupInfo groupInfo;
                    if (!groupInfosByKeysVals.TryGetValue(value, out groupInfo))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[ProcessHierarchy] group info not found - continue");
                        continue;
                    }                   

                    // Get parent group id
                    string managerValue = GetValueFromObject(members[0], "manager");

                    // The manager attribute of the first member stands for the whole set.
                    // GetManagerOfManager resolves it against all key values, and a null result
                    // means no parent is known, so this key value stays unnested.
                    string managerValueOfManager = GetManagerOfManager(keyValues, managerValue);
                    if (managerValueOfManager == null)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[ProcessHierarchy] not found manager for managerDN: {0}", managerValue);
                        continue;
                    }

                    // There can be 'next manager' groups not found in 'membSetsNew'
                    // We shoud exclude such situations
                    GroupInfo parentGroupInfo;
                    if (!groupInfosByKeysVals.TryGetValue(managerValueOfManager, out parentGroupInfo))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[ProcessHierarchy] parent group info not found - continue");
                        continue;
                    }

                    // Add member
                    string groupId = groupInfo.GroupId;
                    // Only a parent with IsFGExisting set receives the child; otherwise nothing is
                    // recorded for this pair.
                    if (parentGroupInfo.IsFGExisting)
                    {

                        string parentGroupId = parentGroupInfo.GroupId;

                        // Check membersToRemove
                        bool isMemberToRemove = false;
                        // When the child is an existing group that ProcessFGGroups queued for
                        // removal from the parent, keeping it is enough: the removal is cancelled
                        // and nothing is added to ToAdd.
                        if (groupInfo.IsFGExisting)
                        {
                            if (toRemove.ContainsKey(parentGroupId))
                            {
                                var membersToRemoveForParent = toRemove[parentGroupId];

                                foreach (PSObject member in membersToRemoveForParent)
                                {
                                    string memberId = ADInfoHeleper.GetPropValueAsString(member, groupIdKeyField);
                                    if (StringComparer.OrdinalIgnoreCase.Equals(memberId, groupId))
                                    {
                                        // Remove member from 'membersToRemove'
                                        // and exclude it from toAdd list
                                        membersToRemoveForParent.Remove(member);
                                        // An emptied removal list is dropped, so ToRemove never
                                        // keeps an empty list for the parent.
                                        if (membersToRemoveForParent.Count == 0)
                                            toRemove.Remove(parentGroupId);

                                        isMemberToRemove = true;
                                        PolicyManagerWindowsService.GetLog().Trace("[ProcessHierarchy] Remove member id {0} from membersToRemove for groupIdParent {1}", memberId, parentGroupId);
                                        // This break must stay right after the Remove call,
                                        // because enumerating a List<T> after changing it throws.
                                        break;
                                    }
                                }
                            }
                        }
                        if (!isMemberToRemove)
                        {
                            PSObject member = null;
                            // The child group object is taken from the existing groups first, then
                            // from CreatedGroups. A child without IsFGExisting never gets an
                            // object here and is skipped at the null check below.
                            if (groupInfo.IsFGExisting)
                            {
                                if (fgGroupsByIdsExisting != null)
                                    fgGroupsByIdsExisting.TryGetValue(groupId, out member);
                                if (member == null)
                                    createdGroups.TryGetValue(groupId, out member);
                            }
                            if (member == null)
                            {
                                PolicyManagerWindowsService.GetLog().Trace("[ProcessHierarchy] Group is not found id {0}, groupIdParent {1}", groupId, parentGroupId);
                                continue;
                            }
                            IList<PSObject> membersToAdd = null;
                            if (toAdd.ContainsKey(parentGroupId))
                            {
                                membersToAdd = toAdd[parentGroupId];
                            }
                            else
                            {
                                membersToAdd = new List<PSObject>();
                                toAdd.Add(parentGroupId, membersToAdd);
                            }

                            // The child is added to the parent's ToAdd list only if no queued
                            // member has the same id, compared case-insensitively.
                            bool isNotFound = true;
                            foreach (var m in membersToAdd)
                            {
                                string memberId = ADInfoHeleper.GetPropValueAsString(m, groupIdKeyField);
                                if (StringComparer.OrdinalIgnoreCase.Equals(memberId, groupId))
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("[ProcessHierarchy] Member found, id {0}, groupIdParent {1}", groupId, parentGroupId);
                                    isNotFound = false;
                                    break;
                                }
                            }
                            if (isNotFound)
                            {
                                membersToAdd.Add(member);
                                PolicyManagerWindowsService.GetLog().Trace("[ProcessHierarchy] Member added, id {0}, groupIdParent {1}", groupId, parentGroupId);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs a linear search for the GroupInfo whose GroupId equals groupId, using ordinal,
        /// case-sensitive string equality. It returns the first match in enumeration order, or null
        /// when none matches.
        /// </summary>
        internal static GroupInfo GetGroupInfoById(String groupId, IDictionary<string, GroupInfo> groupInfos)
        {
            foreach (var keyVal in groupInfos)
            {
                var key = keyVal.Key;
                var groupInf = keyVal.Value;
                if (groupInf.GroupId == groupId)
                {
                    return groupInf;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes report text onto GroupInfo entries. For each group in groupsUpdatedProps, Details
        /// becomes "Settings updated: " followed by the property names joined by commas; for
        /// example, keys Alias and DisplayName give "Settings updated: Alias,DisplayName". Then
        /// each error in errorsByIds overwrites the Status of the matching entry. Only the first
        /// GroupInfo with a matching GroupId is changed, and ids with no entry are ignored.
        /// </summary>
        internal static void FillGroupInfos(IDictionary<string, GroupInfo> groupInfos, IDictionary<string, IDictionary<string, object>> groupsUpdatedProps, IDictionary<string, string> errorsByIds)
        {
            foreach (KeyValuePair<string, IDictionary<string, object>> item in groupsUpdatedProps)
            {
                string groupId = item.Key;
                IDictionary<string, object> props = item.Value;
                string details = String.Join(",", props.Keys);
                details = string.Format("Settings updated: {0}", details);

                foreach (var keyVal in groupInfos.Values)
                {
                    if (keyVal.GroupId == groupId)
                    {
                        keyVal.Details = details;
                        break;
                    }
                }
            }
            foreach (var item in errorsByIds)
            {
                string groupId1 = item.Key;
                var err = item.Value;
                foreach (var keyVal in groupInfos.Values)
                {
                    if (keyVal.GroupId == groupId1)
                    {
                        keyVal.Status = err;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first group in fgGroups whose key value equals keyVal, using ordinal,
        /// case-sensitive comparison. It returns true with that group id, or false with groupId set
        /// to null.
        /// </summary>
        internal static bool ContainsKeyVal(String keyVal, Dictionary<string, FGKeyInfo> fgGroups, out string groupId)
        {
            groupId = null;
            foreach (KeyValuePair<string, FGKeyInfo> kvp in fgGroups)
            {

                string groupIdTmp = kvp.Key;
                var fgKeyInfo = kvp.Value;
                if (fgKeyInfo.KeyValue == keyVal)
                {
                    groupId = groupIdTmp;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For Microsoft 365 rules only, copies the listed creation settings of a new group into
        /// its entry in groupsToUpdateProps, creating a case-insensitive entry when none exists.
        /// Settings absent from groupPropsToCreate are left out, and values already stored under
        /// the same names are overwritten. Values read with a string cast must be strings or null;
        /// the others go through ToString, so a bool CreateTeam of true is stored as "True".
        /// </summary>
        static void CollectGroupsToUpdatePropertiesForNewGroups(IDictionary<string, IDictionary<string, object>> groupsToUpdateProps, string groupId, PSFamilyGroupPolicyRule familyGroupRule,
           Hashtable groupPropsToCreate)
        {
            if (familyGroupRule.TargetExtension == AllExts.Microsoft365)
            {
                IDictionary<string, object> props = null;
                if (groupsToUpdateProps.ContainsKey(groupId))
                {
                    props = groupsToUpdateProps[groupId];
                }
                if (props == null)
                {
                    props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    groupsToUpdateProps[groupId] = props;
                }

                string propName = "Type";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = ((string)groupPropsToCreate[propName]);

                propName = "CreateTeam";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = groupPropsToCreate[propName].ToString();

                propName = "AllowGuests";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = groupPropsToCreate[propName].ToString();

                propName = "AutoSubscribeNewMembers";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = groupPropsToCreate[propName].ToString();

                propName = "AAUId";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = ((string)groupPropsToCreate[propName]);

                propName = "mailEnabled";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = groupPropsToCreate[propName].ToString();

                propName = "securityEnabled";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = groupPropsToCreate[propName].ToString();

                propName = "PrimarySmtpAddress";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = ((string)groupPropsToCreate[propName]);

                propName = "HiddenFromAddressListsEnabled";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = groupPropsToCreate[propName].ToString();

                propName = "RequireSenderAuthenticationEnabled";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = groupPropsToCreate[propName].ToString();

                propName = "RejectMessagesFrom";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = ((string)groupPropsToCreate[propName]);

                propName = "AcceptMessagesOnlyFrom";
                if (groupPropsToCreate.ContainsKey(propName))
                    props[propName] = ((string)groupPropsToCreate[propName]);
            }
        }

        /// <summary>
        /// Sends the diff to the Microsoft 365 or Active Directory comparer; for any other target
        /// extension nothing is collected.
        /// </summary>
        static void CollectGroupsToUpdateProperties(IDictionary<string, IDictionary<string, object>> groupsToUpdateProps, string groupId,
            PSFamilyGroupPolicyRule familyGroupRule, GroupProperties newProps, PSObject group)
        {
            if (familyGroupRule.TargetExtension == AllExts.Microsoft365)
            {
                CollectGroupsO365ToUpdateProperties(groupsToUpdateProps, groupId, newProps, group);
                return;
            }

            if (familyGroupRule.TargetExtension == AllExts.ActiveDirectory)
            {
                CollectGroupsADToUpdateProperties(groupsToUpdateProps, groupId, newProps, group);
                return;
            }
        }

        /// <summary>
        /// Compares each desired property of a Microsoft 365 group with the matching value read
        /// from the group, and records only the differing ones in a case-insensitive dictionary per
        /// group id. Several properties are read under another name on the group: Alias against
        /// MailNickname, PrimarySmtpAddress against Mail, Privacy against Visibility. Property
        /// names not handled below never count as changed on their own. A null argument makes the
        /// method return without recording anything.
        /// </summary>
        static void CollectGroupsO365ToUpdateProperties(IDictionary<string, IDictionary<string, object>> groupsToUpdateProps, string groupId, GroupProperties newProps, PSObject group)
        {
            if (groupsToUpdateProps == null || groupId == null ||
                newProps == null || group == null) return;

            object newPropVal;
            // oldPropVal keeps the previous property's value until it is reassigned; it only feeds
            // the log lines.
            object oldPropVal = "";
            bool isUpadetProp;
            IDictionary<string, object> gropsProps = null;
            foreach (string propName in newProps.PropertyNames)
            {
                isUpadetProp = false;
                newPropVal = newProps[propName];
                if (propName == "Alias")
                {
                    oldPropVal = GetValueFromObject(group, "MailNickname");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}",
                        propName, oldPropVal, groupId);
                    // The comparison is case-insensitive, so "Sales" against "sales" counts as
                    // equal and produces no update, while a null on only one side counts as a
                    // change.
                    isUpadetProp = (StringComparer.OrdinalIgnoreCase.Compare(newPropVal, oldPropVal) != 0);
                }

                // Team creation is considered only for groups whose GroupTypes reads Unified. For
                // those, any CreateTeam value counts as a change while ResourceProvisioningOptions
                // is not Team; the desired value itself is not compared.
                if (propName == "CreateTeam")
                {
                    string groupTypes = GetValueFromObject(group, "GroupTypes");
                    if (StringComparer.OrdinalIgnoreCase.Compare("Unified", groupTypes) != 0)
                    {
                        continue;
                    }

                    oldPropVal = GetValueFromObject(group, "ResourceProvisioningOptions");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);
                    isUpadetProp = StringComparer.OrdinalIgnoreCase.Compare("Team", oldPropVal) != 0;
                }

                if (propName == "PrimarySmtpAddress")
                {
                    oldPropVal = GetValueFromObject(group, "Mail");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);
                    isUpadetProp = (StringComparer.OrdinalIgnoreCase.Compare(newPropVal, oldPropVal) != 0);
                }

                if (propName == "AllowGuests")
                {
                    oldPropVal = GetValueFromObject(group, "AllowGuests");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);
                    isUpadetProp = (StringComparer.OrdinalIgnoreCase.Compare(newPropVal, oldPropVal) != 0);
                }

                if (propName == "Privacy")
                {
                    oldPropVal = GetValueFromObject(group, "Visibility");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);
                    isUpadetProp = (StringComparer.OrdinalIgnoreCase.Compare(newPropVal, oldPropVal) != 0);
                }

                if (propName == "AutoSubscribeNewMembers")
                {
                    oldPropVal = GetValueFromObject(group, "AutoSubscribeNewMembers");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);
                    isUpadetProp = (StringComparer.OrdinalIgnoreCase.Compare(newPropVal, oldPropVal) != 0);
                }

                if (propName == "HiddenFromAddressListsEnabled")
                {
                    oldPropVal = GetValueFromObject(group, "HiddenFromAddressListsEnabled");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);
                    isUpadetProp = (StringComparer.OrdinalIgnoreCase.Compare(newPropVal, oldPropVal) != 0);
                }

                if (propName == "RequireSenderAuthenticationEnabled")
                {
                    oldPropVal = GetValueFromObject(group, "RequireSenderAuthenticationEnabled");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);
                    isUpadetProp = (StringComparer.OrdinalIgnoreCase.Compare(newPropVal, oldPropVal) != 0);
                }

                if (propName == "AcceptMessagesOnlyFrom")
                {
                    oldPropVal = GetValueFromObject(group, "AcceptMessagesOnlyFrom");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);

                    // Both values go through an as-string cast, so a non-string value becomes null
                    // before CompareStrings, whose result is used directly as the change flag.
                    string newVal = newPropVal as string;
                    string oldVal = oldPropVal as string;
                    isUpadetProp = CompareStrings(newVal, oldVal);
                }

                if (propName == "RejectMessagesFrom")
                {
                    oldPropVal = GetValueFromObject(group, "RejectMessagesFrom");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);

                    string newVal = newPropVal as string;
                    string oldVal = oldPropVal as string;
                    isUpadetProp = CompareStrings(newVal, oldVal);
                }

                if (propName == "Description")
                {
                    oldPropVal = GetValueFromObject(group, "Description");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);
                    isUpadetProp = StringComparer.OrdinalIgnoreCase.Compare(newPropVal, oldPropVal) != 0;
                }

                if (propName == "DisplayName")
                {
                    oldPropVal = GetValueFromObject(group, "DisplayName");
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);
                    isUpadetProp = StringComparer.OrdinalIgnoreCase.Compare(newPropVal, oldPropVal) != 0;
                }
                
                if (propName == "OwnerIds")
                {
                    oldPropVal = GetValueFromObject(group, "OwnerIds");
                    // Owners are compared as string arrays. A desired value that is not a string[]
                    // becomes null, and the CompareArrays result is used directly as the change
                    // flag.
                    string[] oldVal = ADInfoHeleper.GetStringArrayPropValue(group, "OwnerIds");
                    string[] newVal = newPropVal as string[];
                    isUpadetProp = CompareArrays(oldVal, newVal);
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, groupId: {2}", propName, oldPropVal, groupId);
                }

                if (isUpadetProp)
                {
                    // gropsProps is declared outside the loop, so once found or created it is
                    // reused for the remaining properties of this group.
                    if (groupsToUpdateProps.ContainsKey(groupId))
                    {
                        gropsProps = groupsToUpdateProps[groupId];
                    }
                    if (gropsProps == null)
                    {
                        gropsProps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        groupsToUpdateProps[groupId] = gropsProps;
                    }
                    gropsProps[propName] = newPropVal;
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, newPropVal: {2}, groupId: {3}", propName, oldPropVal, newPropVal, groupId);
                }
            }
            // gropsProps is set only after a detected change, so Type and mailEnabled never
            // trigger an update alone. They are sent along whenever at least one other property
            // differs.
            if (gropsProps != null)
            {
                string propName = "Type";
                if (newProps.PropertyNames.Contains(propName))
                {
                    object propValue = newProps[propName];
                    gropsProps[propName] = propValue;
                }
                propName = "mailEnabled";
                if (newProps.PropertyNames.Contains(propName))
                {
                    object propValue = newProps[propName];
                    gropsProps[propName] = propValue;
                }
            }
        }

        /// <summary>
        /// Active Directory variant: each desired property is compared, under the same name, with
        /// the group's current value using a case-insensitive comparison. Each differing property
        /// is stored in the group's case-insensitive entry in groupsToUpdateProps. Nothing is
        /// recorded when an argument is null or when all values match.
        /// </summary>
        static void CollectGroupsADToUpdateProperties(IDictionary<string, IDictionary<string, object>> groupsToUpdateProps, string groupId,
            GroupProperties newProps, PSObject group)
        {
            if (groupsToUpdateProps == null || groupId == null ||
                newProps == null || group == null) return;

            foreach (string propName in newProps.PropertyNames)
            {

                object newPropVal = newProps[propName];
                string oldPropVal = GetValueFromObject(group, propName);
                if (StringComparer.OrdinalIgnoreCase.Compare(newPropVal, oldPropVal) != 0)
                {
                    IDictionary<string, object> gropsProps = null;
                    if (groupsToUpdateProps.ContainsKey(groupId))
                    {
                        gropsProps = groupsToUpdateProps[groupId];
                    }
                    if (gropsProps == null)
                    {
                        gropsProps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        groupsToUpdateProps[groupId] = gropsProps;
                    }
                    gropsProps[propName] = newPropVal;
                    PolicyManagerWindowsService.GetLog().Trace("[CollectGroupsToUpdateProperties] propName: {0}, oldPropVal: {1}, newPropVal: {2}, groupId: {3}", propName, oldPropVal, newPropVal, groupId);
                }
            }
        }
    }
}
