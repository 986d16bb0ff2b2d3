/*
 * Builds a preview of what a family-group rule would do, without applying it, and returns the
 * preview rows from PrepareDataForPreview. The rule's membership cmdlets produce one member set
 * per value of the rule's attribute. Each set is matched to target-system groups in two ways: by
 * the generated group name, and by the group ids already stored for this rule. For each matched
 * group the method works out members to add and remove, whole groups to remove, and property
 * updates. When the attribute is "manager" and nesting is on, it also nests each manager's group
 * inside the group of that manager's manager. All planned work is collected in one
 * FGExecutionContext, which PrepareDataForPreview turns into the result. A missing or wrong rule
 * throws to the caller. Failures after that are logged and give a null result.
 */
using Cyverex.PolicyManager.Groups;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.FamilyGroups
{

    internal static partial class GroupEngineFGs
    {
        public static List<PpObj> MakePreviewGroupOperationFamily(PSGenericSession session, PolicyTaskInfo input, bool fgMembershipPreview)
        {
            // Entry trace; the finally block writes the matching exit trace on every path,
            // including exceptions.
            PolicyManagerWindowsService.GetLog().Trace("MakePreviewGroupOperationFamily>>");

            PowerShell powerShell = session.GetPowerShell();

            List<PmExtension> extensions = null;
            // Finds the rule by the task's ParamGuid. The 'as' cast also gives null when the
            // stored object is not a PSGroupPolicyRule, so that case reports "not found" as well.
            PSGroupPolicyRule parentPolcy = session.DbManager.GetGroupsObj().Find(x => x.RuleId == input.ParamGuid) as PSGroupPolicyRule;

            // Stays null unless PrepareDataForPreview finishes, so a caller gets null for any
            // failure caught further down.
            List<PpObj> result = null;

            // This try has only a finally. The two validation throws below, and any failure before
            // the inner try, reach the caller instead of becoming a null result.
            try
            {
                if (parentPolcy == null)
                    throw new Exception("Group family rule is not found");

                var fgrule = parentPolcy as PSFamilyGroupPolicyRule;
                // Both checks are needed: the rule type must be Group and the object must be the
                // family subtype that carries FamilySettings.
                if ((parentPolcy.RuleType != RuleTypeEnum.Group) || (fgrule == null))
                    throw new Exception("Group family rule required.");


                var attrName = fgrule.FamilySettings.FamilyGroupTemplate.AttributeName;
                // Property updates for existing groups are planned only when the update setting is
                // UpdateNow.
                bool needUpdateGroupsPoperties = fgrule.FamilySettings.UpdateGroupsSettings == Common.Interfaces.UpdateGroupsSettings.UpdateNow;
                bool processHierarchy = fgrule.FamilySettings.NestHierarchicalProperties == Common.Interfaces.YesOrNoEnum.Yes;
                // Manager nesting further down runs only when this is true and the
                // nest-hierarchical setting is Yes. The match ignores case, so "Manager" also
                // counts.
                bool isManager = StringComparer.OrdinalIgnoreCase.Compare(fgrule.FamilySettings.FamilyGroupTemplate.AttributeName, "manager") == 0;

                PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] processHierarchy: {0}, isManager: {1}", processHierarchy, isManager);

                // The context collects every planned change. PrepareDataForPreview reads it at the
                // end.
                var executionContext = new FGExecutionContext();

                object caextAccount = null;
                // Resolves the account used for the operation: its DN-style id is returned and the
                // account object comes back through the out parameter. Both are stored on the
                // context.
                executionContext.CAExtAccountId = GetADAccountDN(session, fgrule, out caextAccount);
                executionContext.CAExtAccount = caextAccount;

                // The default domain comes from the runspace: the AD default-domain variable for
                // an Active Directory target, and the Office 365 UPN-suffix variable for any other
                // target.
                executionContext.ADDefaultDomain =
                    (parentPolcy.TargetExtension == AllExts.ActiveDirectory
                        ? (string)powerShell.Runspace.SessionStateProxy.GetVariable("AD_DefaultDomain")
                        : (string)powerShell.Runspace.SessionStateProxy.GetVariable("Office365_UNPSuffix"));

                // These locals are references to the context's own collections. Adding to them
                // here is what fills the context that PrepareDataForPreview later reads.
                var groupInfos = executionContext.GroupInfos;
                var toRemove = executionContext.ToRemove;
                var toAdd = executionContext.ToAdd;
                var groupsToRemove = executionContext.GroupsToRemove;
                var groupsToUpdateProps = executionContext.GroupsToUpdateProps;
                var membSetsNewExcluded = executionContext.MembSetsNewExcluded;
                var ignoredExistingGroups = executionContext.IgnoredExistingGroups;
                var joinedExistingGroups = executionContext.JoinedExistingGroups;
                var joinedExistingGroupsErrors = executionContext.JoinedExistingGroupsErrors;
                var existingGroups = executionContext.ExistingGroups;
                // The same transformation map shapes the member-set keys in GetMembsets and is
                // passed on to PrepareDataForPreview.
                var transformationMap = GetTransformationMap(fgrule);

                #region body

                // Every exception thrown inside this try ends in the catch at the bottom, which
                // logs it and does not rethrow. The method then returns null.
                try
                {
                    extensions = session.GetModules();
                    PSGroupPolicyRule policy = parentPolcy;

                    // A family rule with no membership rules cannot produce members, so it fails
                    // here, before any extension or PowerShell work.
                    if (policy.MembershipRules == null || !policy.MembershipRules.Any())
                        throw new Exception(Resource.Error_MembershipCmdletwasntspecified);


                    #region Check target ext
                    try
                    {
                        // Collects every cmdlet command used by the CMDLets and CMDLets_and_Ext
                        // membership rules. UsedInRules can then report every extension the
                        // preview will touch.
                        List<CmdLetCommand> metadataRules = new List<CmdLetCommand>();

                        foreach (GroupMembershipRule r in policy.MembershipRules)
                        {
                            if (r.Type == MembershipTypenum.CMDLets_and_Ext || r.Type == MembershipTypenum.CMDLets)
                            {
                                metadataRules.AddRange(r.RuleQueryCommands);
                            }
                        }

                        // An empty command that only carries the target extension id. It makes the
                        // target extension count as "used" even when no membership cmdlet comes
                        // from it.
                        var extMetadataCommand = new CmdLetCommand();
                        extMetadataCommand.ExtModuleID = policy.TargetExtension;
                        metadataRules.Add(extMetadataCommand);

                        HashSet<string> usedExt;
                        // The commands are wrapped in a throwaway query rule only so that
                        // UsedInRules can scan them. The extension ids it finds come back in
                        // usedExt.
                        RuleManager.UsedInRules(new PSQueryPolicyRule { QueryCommands = new List<CmdLetCommand>(metadataRules) },
                                                extensions, false,
                                                out usedExt);

                        // The disabled-status map is pushed into the runspace and then checked. A
                        // used extension that can be disabled and has a stored value of false
                        // stops the preview with an error naming it.
                        var disables = session.DbManager.GetExtDisabledStatus();
                        CPSHost.InitExtEnabledVariable(powerShell, disables);

                        foreach (var ext in extensions)
                        {
                            if (usedExt.Contains(ext.Id))
                            {
                                if (ext.CanBeDisabled && disables.ContainsKey(ext.Id) && disables[ext.Id] == false)
                                {
                                    throw new Exception(string.Format(Resource.Error_ExtensionIsDisabled, ext.Name));
                                }
                            }
                        }

                        // Sets the session variables, including the task's input parameters,
                        // before any membership cmdlet runs.
                        CPSHost.InitVariables(powerShell, extensions, session.DbManager, null, input.Parameters);
                        var allCommandLetsInfos = session.AllCommandLetsInfos;

                        try
                        {
                            // The target extension is looked up by id, ignoring case. Without it
                            // there is nothing to create or update groups in.
                            var targetPmExtension = extensions.Find(f => string.Compare(f.Id, policy.TargetExtension, StringComparison.OrdinalIgnoreCase) == 0);

                            if (targetPmExtension == null) throw new Exception("Extension wasn't found.");

                            #region Exclude Domains

                            // The excluded domains are built from the managed-domain settings and
                            // handed to BuildMembershipList, which filters members with them.
                            var exDomains = new ExcludedDomains(powerShell, CPSHost.GetCurrentManagedDomainSettings(session.DbManager));

                            #endregion


                            #region BuildMembershipList
                            //get members from Ext using DataRows and Groups (By Members and By Membership)
                            //here groups names are prefixed with ext id.
                            List<string> buildLists_errors;
                            Dictionary<string, PSObject> memberships;

                            Dictionary<string, string> membershipsNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);//name-id

                            // Runs the membership rules and returns all matching members. It also
                            // fills membershipsNames and memberships. Errors it collects are only
                            // traced and do not stop the preview.
                            Collection<PSObject> allMembers = GroupEngine.BuildMembershipList(powerShell, policy, extensions, allCommandLetsInfos, session.FixedNames, membershipsNames, exDomains, out buildLists_errors, out memberships, false);
                            if ((buildLists_errors != null) && (buildLists_errors.Count > 0))
                            {
                                string errors = string.Join(";", buildLists_errors);
                                PolicyManagerWindowsService.GetLog().Trace("BuildMembershipList errors: {0}", errors);
                            }
                            #endregion

                            // The second argument, true, is passed as is. The key check later
                            // upper-cases the key value before comparing, so matching depends on
                            // the case of the returned values.
                            string[] valuesForExclude = GetValuesForExclude(fgrule, true);
                            var cleanupEmptyGroups = GetCleanupEmptyGroups(fgrule);
                            // Splits the members into sets keyed by the rule attribute's value,
                            // after transformation and exclusions. Newly excluded values are
                            // passed back through membSetsNewExcluded.
                            var membsets = GetMembsets(allMembers, fgrule, valuesForExclude, transformationMap, ref membSetsNewExcluded);
                            // membsetsNames is a case-insensitive copy of membsets. A key is
                            // removed from it each time the key is matched to an existing group,
                            // so whatever remains at the end becomes new groups. The copied values
                            // are the same list objects, so members appended through membsetsNames
                            // also appear in membsets.
                            var membsetsNames = new Dictionary<string, IList<PSObject>>(membsets, StringComparer.OrdinalIgnoreCase);

                            PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [1]");

                            #region Get existing Groups joinion logic


                            // createGroupForNullValue decides whether an empty attribute value may
                            // keep its own group.
                            string ruleId = fgrule.RuleId.ToString();
                            bool createGroupForNullValue = fgrule.FamilySettings.CreateGroupForNullValue == Common.Interfaces.YesOrNoEnum.Yes;
                            // Group ids already recorded for this rule, each mapped to key info
                            // that holds the attribute value. On a rerun, this is how groups made
                            // earlier by this rule are found again.
                            var groupsForFGFromVAs = GetGroupsForFGFromVAs(session, VaSystemEnum.ThirdParty, ruleId);
                            // Maps each member-set key value to the group name the rule's template
                            // gives it.
                            var fgGroupsInfo = GetGroupNames(membsetsNames.Keys, session, fgrule, null);
                            // Looks up target groups by those names. A per-name status comes back
                            // for names whose lookup did not succeed.
                            var existingGroupsByGroupName = GetExistingGroupsByNames(fgGroupsInfo.Values, session, fgrule, out var groupsByGroupNameStatus);

                            //we create group info entities to better and unified processing further
                            foreach (KeyValuePair<string, string> groupIngo in fgGroupsInfo)
                            {
                                var groupKeyValue = groupIngo.Key;
                                var groupName = groupIngo.Value;

                                PSObject psGroup = null;
                                if (existingGroupsByGroupName.ContainsKey(groupName))
                                {
                                    psGroup = existingGroupsByGroupName[groupName];
                                }


                                string status = FGStatuses.OK;

                                if (groupsByGroupNameStatus.ContainsKey(groupName))
                                {
                                    status = groupsByGroupNameStatus[groupName];
                                }

                                var groupInfo = new GroupInfo(attrName, groupKeyValue, psGroup, status) { GroupName = groupName };

                                groupInfos[groupKeyValue] = groupInfo;
                            }

                            #region Check the join of existing Groups to the family

                            // With IgnoreExistingAndReport, a same-named group is reported as
                            // skipped instead of joined. A null FamilySettings gives false, which
                            // means join.
                            bool ignoreExistingGroups = fgrule?.FamilySettings?.ExistingGroupsProcessing == Common.Interfaces.ExistingGroupsProcessing.IgnoreExistingAndReport;
                            // ObjectGUID identifies objects in Active Directory and Id on other
                            // targets. The same property is used below to compare member ids.
                            var groupIdKey = (policy.TargetExtension == AllExts.ActiveDirectory ? "ObjectGUID" : "Id");

                            foreach (KeyValuePair<string, string> groupInfo in fgGroupsInfo)
                            {
                                //keyValue - from ValueAttributeNew
                                string keyValue = groupInfo.Key;
                                string groupName = groupInfo.Value;

                                // Only key values whose generated name matched a target group
                                // reach this branch. Key values without a match stay candidates
                                // for new groups.
                                if (existingGroupsByGroupName.ContainsKey(groupName))
                                {
                                    GroupInfo gInfo = groupInfos[keyValue];

                                    // A group whose name lookup failed is neither joined nor
                                    // ignored. Its key value also stays in membsetsNames.
                                    if (gInfo.IsError)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] Group info shows error state, keyVal: {0}, error: {1}", keyValue, gInfo.Status);
                                        continue;
                                    }

                                    PSObject foundGroup = gInfo.Group;

                                    if (foundGroup == null)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] Group is not found (null) for group name: {0}", groupName);
                                        continue;
                                    }

                                    string groupId = GetValueFromObject(foundGroup, groupIdKey);
                                    PolicyManagerWindowsService.GetLog().Debug("[MakePreviewGroupOperationFamily] [Check the join of existing Groups to the family] groupId: {0}", groupId);

                                    #region check if group is joined to FG

                                    string fgGroupId;
                                    // When the stored ids already tie this key value to the same
                                    // group, the group is handled in the loop over stored groups
                                    // below. Here it only leaves the new-group candidates.
                                    if (ContainsKeyVal(keyValue, groupsForFGFromVAs, out fgGroupId))
                                    {
                                        if (groupId == fgGroupId)
                                        {
                                            PolicyManagerWindowsService.GetLog().Debug("[MakePreviewGroupOperationFamily] Existing group found in FG. keyVal: {0}, groupId: {1}", keyValue, groupId);
                                            //existing group should be ignored, membsets processing is not required
                                            membsetsNames.Remove(keyValue);
                                            continue;
                                        }
                                        else
                                        {
                                            // The ids differ, so processing goes on: the
                                            // same-named group is ignored or joined below like any
                                            // other existing group.
                                            PolicyManagerWindowsService.GetLog().Debug("[MakePreviewGroupOperationFamily] Group for this keyVal found in FG but group ids are different. NOT Skipped. keyVal: {0}, groupId: {1}, fgGroupId: {2}", keyValue, groupId, fgGroupId);
                                            //Changing of group is not impemented, we just add a group built on membset
                                        }
                                    }

                                    #endregion

                                    // Both paths take the key value out of the new-group
                                    // candidates at the end, so no duplicate group is planned for
                                    // it. Ignored groups get no membership work, while joined
                                    // groups are treated like groups this rule already owns.
                                    if (ignoreExistingGroups)
                                    {
                                        gInfo.Status = FGStatuses.Skipped;
                                        gInfo.Operation = FGOperations.ExistingThirdPartyGroupSkipped;
                                        ignoredExistingGroups[groupId] = gInfo;
                                        PolicyManagerWindowsService.GetLog().Debug("[MakePreviewGroupOperationFamily] Existing group ignored");
                                    }
                                    else //join existing
                                    {
                                        gInfo.IsJoined = true;
                                        joinedExistingGroups[groupId] = gInfo;
                                    }

                                    membsetsNames.Remove(keyValue);

                                    PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] Group removed from the new groups candidate list, keyVal: {0}", keyValue);
                                }
                            }

                            // Joined groups are added to the stored-id map, so the next loop
                            // compares and updates their members exactly as it does for groups
                            // made earlier. Dictionary.Add throws if a group id is already a key
                            // in the map.
                            if (joinedExistingGroups.Count > 0)
                            {
                                foreach (var info in joinedExistingGroups)
                                {
                                    var groupId = info.Key;
                                    var groupValues = info.Value.KeyInfo;

                                    groupsForFGFromVAs.Add(groupId, groupValues);
                                }
                            }

                            #endregion

                            #endregion


                            // Fetches every stored or joined group by id in one call. A status
                            // comes back for ids that could not be fetched.
                            var foundExistingGroups = GetExistingGroupsByIds(groupsForFGFromVAs.Keys, session, fgrule, out var groupsByIdStatus);

                            #region Existing groups processing

                            // Group names are read from Name in Active Directory and from
                            // DisplayName on other targets.
                            var groupNameKey = (policy.TargetExtension == AllExts.ActiveDirectory ? "Name" : "DisplayName");

                            foreach (var groupId in groupsForFGFromVAs.Keys)
                            {
                                #region Get keyValue and group info

                                //this is a required block for reruns when groups exist/recall of approval process.

                                var keyInfo = groupsForFGFromVAs[groupId];
                                // Each stored id carries the key value it was created for. That
                                // key links the id back to a member set and a GroupInfo.
                                var keyVal = keyInfo.KeyValue;

                                PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] fgKeyValue: {0}", keyVal);

                                GroupInfo fgGroupInfo = null;

                                // A GroupInfo made from a name match is reused and gets the id. A
                                // group known only from the stored ids gets a new GroupInfo built
                                // from its key info.
                                if (groupInfos.ContainsKey(keyVal))
                                {
                                    fgGroupInfo = groupInfos[keyVal];
                                    fgGroupInfo.GroupId = groupId;
                                }
                                else
                                {
                                    fgGroupInfo = new GroupInfo(keyInfo, groupId, false);
                                    groupInfos[keyVal] = fgGroupInfo;
                                }

                                #endregion


                                #region Update group props to build list of groups to remove due to memberships is empty

                                PSObject foundGroup = null;

                                // A stored id that no longer resolves in the target system is
                                // removed from the stored records. Its GroupInfo status is set to
                                // the reported status, or to "Group not found in target system"
                                // when none was reported.
                                if (!foundExistingGroups.ContainsKey(groupId))
                                {
                                    RemoveGroupObjectsFromVA(groupId, session);
                                    PolicyManagerWindowsService.GetLog().Trace("Remove group from VAs, group id: {0}", groupId);

                                    var reason1 = "Group not found in target system";
                                    if (groupsByIdStatus.ContainsKey(groupId))
                                    {
                                        reason1 = groupsByIdStatus[groupId];
                                    }
                                    fgGroupInfo.Status = reason1;
                                }

                                // Only GroupInfos not in an error state go on to the indexer
                                // below.
                                if (fgGroupInfo.IsError)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] FG group excluded from processing due to error, error: {0}, group id: {1}", fgGroupInfo.Status, groupId);
                                    continue;
                                }

                                foundGroup = foundExistingGroups[groupId];

                                #endregion

                                var groupName = GetValueFromObject(foundGroup, groupNameKey);

                                fgGroupInfo.GroupName = groupName;
                                fgGroupInfo.Group = foundGroup;


                                // An empty or whitespace key value is marked excluded and skipped
                                // unless the rule allows a group for empty values. Such a group
                                // gets no membership changes.
                                if (string.IsNullOrWhiteSpace(keyVal) && (!createGroupForNullValue))
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Null or empty value skipped.");
                                    fgGroupInfo.Operation = FGOperations.ExcludedValue;
                                    fgGroupInfo.Status = FGStatuses.Skipped;
                                }
                                else if ((valuesForExclude != null) && valuesForExclude.Contains(keyVal.ToUpper()))
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Value {0} skipped. It found in 'Exclude these values' setting.", keyVal);
                                    fgGroupInfo.Operation = FGOperations.ExcludedValue;
                                    fgGroupInfo.Status = FGStatuses.Skipped;
                                }
                                else
                                {
                                    var attriName = fgrule.FamilySettings.FamilyGroupTemplate.AttributeName;

                                    // Reads the group's current members. On error the status holds
                                    // the message and the group is skipped, so it never enters
                                    // existingGroups.
                                    Collection<PSObject> membersList = GetGroupMembership(session, policy.TargetExtension, groupId, attriName, out var getGroupMembEror);
                                    if (getGroupMembEror != null)
                                    {
                                        fgGroupInfo.Status = getGroupMembEror;
                                        PolicyManagerWindowsService.GetLog().Trace("Value {0} skipped due to GetGroupMembership error: {1}", keyVal, getGroupMembEror);
                                        continue;
                                    }

                                    // Attaches the key value to the group object so that later
                                    // steps can tell which member set it belongs to.
                                    foundGroup.Properties.Add(new PSNoteProperty("KeyAttrValue", keyVal));

                                    existingGroups.Add(groupId, foundGroup);

                                    // A stored group whose value has no member set any more is
                                    // queued for removal and marked EmptyGroupIgnored.
                                    if (!membsets.ContainsKey(keyVal))
                                    {
                                        if (!groupsToRemove.ContainsKey(groupId))
                                        {
                                            groupsToRemove.Add(groupId, foundGroup);
                                            fgGroupInfo.Operation = FGOperations.EmptyGroupIgnored;
                                            PolicyManagerWindowsService.GetLog().Trace("Group {0} added to groupsToRemove. Reason: Not one membset found.", groupId);
                                        }

                                        //add all memebers from group to groupToRemove only if cleanupEmpty operation selected for FG (UI).
                                        if (cleanupEmptyGroups)
                                        {
                                            foundGroup.Properties.Add(new PSNoteProperty("Members", membersList));
                                            fgGroupInfo.Operation = FGOperations.EmptyGroupRemoved;
                                            continue;
                                        }
                                    }

                                    // The key value now belongs to an existing group, so it is no
                                    // longer a new-group candidate.
                                    membsetsNames.Remove(keyVal);


                                    var curMembers = membersList;
                                    // A diff by id, ignoring case. The remove list starts as all
                                    // current members, and each member found in the set is taken
                                    // off it. Set members not found are added to toAdd. Example:
                                    // current A and B, set B and C give toRemove = A and toAdd =
                                    // C.
                                    var membersToRemove = new List<PSObject>(curMembers);

                                    if (membsets.Keys.Contains(keyVal))
                                    {
                                        foreach (PSObject member in membsets[keyVal])//primary key (field) from ADInfoCMDLets
                                        {

                                            if (string.IsNullOrEmpty(groupIdKey))
                                            {
                                                PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] IdField is not found!");
                                                continue;
                                            }

                                            var idNew = ADInfoHeleper.GetPropValueAsString(member, groupIdKey);//Id

                                            PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] idNew: {0}", idNew);

                                            bool memberFound = false;
                                            foreach (var groupMember in curMembers)
                                            {
                                                var idCurrent = ADInfoHeleper.GetPropValueAsString(groupMember, groupIdKey);//Id

                                                if (string.Compare(idCurrent, idNew, true) == 0)
                                                {
                                                    bool isRemoved = membersToRemove.Remove(groupMember);
                                                    PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] isRemoved: {0}, id: {1}", isRemoved, idCurrent);
                                                    memberFound = true;
                                                    // After a match the inner loop stops, so each new
                                                    // member clears at most one current entry.
                                                    break;
                                                }
                                            }
                                            if (!memberFound)
                                            {
                                                IList<PSObject> membersToAdd = null;
                                                if (toAdd.ContainsKey(groupId))
                                                {
                                                    membersToAdd = toAdd[groupId];
                                                }
                                                else
                                                {

                                                    membersToAdd = new List<PSObject>();
                                                    // The add list is created only when the first
                                                    // unmatched member appears.
                                                    toAdd.Add(groupId, membersToAdd);
                                                }

                                                membersToAdd.Add(member);
                                            }
                                        }
                                    }

                                    if (membersToRemove.Count > 0)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [9] membersToRemove.Count: {0}", membersToRemove.Count);
                                        // Dictionary.Add is used because each group id is visited
                                        // only once in this loop.
                                        toRemove.Add(groupId, membersToRemove);
                                    }

                                    PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [10]");

                                    // Queues the whole group for removal only when all current
                                    // members go, an add list exists for it and is empty, and it
                                    // is not queued yet. Otherwise the group stays and may get a
                                    // property update.
                                    if (membersToRemove.Count == curMembers.Count && toAdd.ContainsKey(groupId) && toAdd[groupId].Count == 0 && !groupsToRemove.ContainsKey(groupId))
                                    {
                                        groupsToRemove.Add(groupId, foundGroup);
                                        PolicyManagerWindowsService.GetLog().Trace("Group {0} added to groupsToRemove. Reason: All members are going to remove.", groupId);
                                    }
                                    else
                                    {
                                        #region Group properties update

                                        if (needUpdateGroupsPoperties)
                                        {

                                            PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [11]");

                                            // Works out the properties the group should have for
                                            // its key info. CollectGroupsToUpdateProperties then
                                            // records the group in groupsToUpdateProps, compared
                                            // against the fetched group object.
                                            GroupProperties massUpdateReqProps = GetGroupPropertiesByFgGroupInfo(groupId, keyInfo, session, fgrule, executionContext);
                                            CollectGroupsToUpdateProperties(groupsToUpdateProps, groupId, fgrule, massUpdateReqProps, foundGroup);
                                        }
                                        PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] 12");

                                        #endregion
                                    }
                                }
                            }

                            #endregion

                            #region Managere Check

                            // Here each member set's key is a manager's DN. Each set's group is
                            // nested into the group of that manager's own manager.
                            if (processHierarchy && isManager)
                            {
                                foreach (var countryInfo in membsets)
                                {
                                    var keyValueCur = countryInfo.Key;
                                    var membersCur = countryInfo.Value;

                                    if (membersCur.Count == 0)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [Hierarchy] members.Count == 0 continue");
                                        continue;
                                    }

                                    GroupInfo gInfo = null;
                                    if (!groupInfos.TryGetValue(keyValueCur, out gInfo))
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [Hierarchy] group info not found - continue");
                                        continue;
                                    }

                                    // Every member of a set shares the same manager value, so the
                                    // first member gives the set's manager DN. Empty sets were
                                    // skipped just above.
                                    var curDN = GetValueFromObject(membersCur[0], "manager");
                                    // Finds the manager of that manager among the member sets. Its
                                    // DN is the key of the parent group's GroupInfo.
                                    var parentManagerDN = GetManagerOfManager(membsets, curDN);

                                    if (parentManagerDN == null)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [Hierarchy] not found manager for managerDN: {0}", curDN);
                                        continue;
                                    }

                                    GroupInfo parentGroupInfo = null;
                                    if (!groupInfos.TryGetValue(parentManagerDN, out parentGroupInfo))
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [Hierarchy] parent group info not found - continue");
                                        continue;
                                    }

                                    var groupIdCur = gInfo.GroupId;

                                    // The parent is an existing group of this rule, so the child
                                    // group is planned as a member change on the parent's id.
                                    if (parentGroupInfo.IsFGExisting)
                                    {
                                        var managerGroupId = parentGroupInfo.GroupId;
                                        var updated = false;

                                        // If the current diff would remove the child group from
                                        // its existing parent, the removal is cancelled so the
                                        // nesting stays. An add list left empty for the parent is
                                        // dropped.
                                        if (gInfo.IsFGExisting && toRemove.ContainsKey(managerGroupId))
                                        {
                                            IList<PSObject> members = toRemove[managerGroupId];
                                            foreach (PSObject member in members)
                                            {
                                                var memberGid = ADInfoHeleper.GetPropValueAsString(member, groupIdKey);//Id
                                                if (StringComparer.OrdinalIgnoreCase.Equals(memberGid, groupIdCur))
                                                {
                                                    // The loop breaks right after Remove, so the list is
                                                    // not enumerated again after the change.
                                                    members.Remove(member);
                                                    if (members.Count == 0)
                                                    {
                                                        toRemove.Remove(managerGroupId);
                                                    }
                                                    updated = true;
                                                    PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [Hierarchy update] Remove member id {0} from membersToRemove for groupIdParent {1}", memberGid, managerGroupId);
                                                    break;
                                                }
                                            }
                                        }

                                        // The child was not in the parent's remove list, so it is
                                        // planned as an addition. An existing child is represented
                                        // by its fetched group object. A child that will be newly
                                        // created gets a placeholder object carrying only its
                                        // group name.
                                        if (!updated)
                                        {
                                            //add member
                                            PSObject member = null;
                                            if (gInfo.IsFGExisting)
                                            {
                                                if (!foundExistingGroups.TryGetValue(groupIdCur, out member))
                                                {
                                                    member = new PSObject();

                                                    var groupNameCurr = gInfo.GroupName;
                                                    member.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupNameCurr));
                                                }
                                            }
                                            else
                                            {
                                                member = new PSObject();

                                                var groupNameCur = gInfo.GroupName;

                                                member.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupNameCur));
                                            }

                                            IList<PSObject> members = null;
                                            if (toAdd.ContainsKey(managerGroupId))
                                            {
                                                members = toAdd[managerGroupId];
                                            }
                                            else
                                            {
                                                members = new List<PSObject>();
                                                toAdd.Add(managerGroupId, members);
                                            }

                                            // The same child is never added twice to one parent.
                                            // Entries are compared on the id property, ignoring
                                            // case.
                                            var needAdd2 = true;
                                            foreach (PSObject group2 in members)
                                            {
                                                var groupIdCurr2 = ADInfoHeleper.GetPropValueAsString(group2, groupIdKey);//Id

                                                if (StringComparer.OrdinalIgnoreCase.Equals(groupIdCurr2, groupIdCur))
                                                {
                                                    PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [Hierarchy update] Member found, id {0}, groupIdParent {1}", groupIdCur, managerGroupId);
                                                    needAdd2 = false;
                                                    break;
                                                }
                                            }

                                            if (needAdd2)
                                            {
                                                members.Add(member);
                                                PolicyManagerWindowsService.GetLog().Trace("MakePreviewGroupOperationFamily] [Hierarchy update] Member added, id {0}, groupIdParent {1}", groupIdCur, managerGroupId);
                                            }
                                        }
                                    }
                                    else if (membsetsNames.ContainsKey(parentManagerDN))
                                    {
                                        //к этому месту логики мы снова придем для parentGroup, когда потом найдется fg info
                                        IList<PSObject> members = membsetsNames[parentManagerDN];

                                        PSObject member = null;
                                        if (gInfo.IsFGExisting)
                                        {
                                            if (!foundExistingGroups.TryGetValue(groupIdCur, out member))
                                            {
                                                member = new PSObject();

                                                var groupNameCurr = gInfo.GroupName;
                                                member.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupNameCurr));
                                            }
                                        }
                                        else
                                        {
                                            member = new PSObject();

                                            var groupNameCurr = gInfo.GroupName;

                                            member.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupNameCurr));
                                        }

                                        members.Add(member);
                                        PolicyManagerWindowsService.GetLog().Trace("[MakePreviewGroupOperationFamily] [Hierarchy] to add group with managerDN {0} to group with key=managerManagerDN {1}", curDN, parentManagerDN);
                                    }
                                }
                            }

                            #endregion

                            #region PreviewList Create

                            // Turns the context, the remaining new-group candidates and the
                            // per-value names into the preview rows. This is the only place the
                            // result gets a value.
                            result = PrepareDataForPreview(fgrule, executionContext, transformationMap, fgGroupsInfo, membsetsNames, fgMembershipPreview);

                            #endregion
                        }
                        catch (Exception e)
                        {
                            // For the AD extension the domain controllers are validated before the
                            // error is recorded. The session is then marked with the message and
                            // checked, and the exception is rethrown.
                            if (policy.TargetExtension == "PM.Ext.AD")
                                GroupEngine.ValidateADDomainControllers(powerShell);

                            session.RiseError(e.Message);
                            session.ValidateSession();
                            PolicyManagerWindowsService.GetLog().Trace(e, "MakePreviewGroupOperationFamily [1] >>");
                            throw;
                        }

                        #region clean vars
                        // On success, any error left on the session is cleared before it is
                        // validated.
                        session.ResetError();
                        session.ValidateSession();
                        #endregion
                    }
                    catch (Exception e)
                    {
                        // Logs and rethrows to the outermost catch, which logs again and swallows
                        // the exception.
                        PolicyManagerWindowsService.GetLog().Trace(e, "MakePreviewGroupOperationFamily [2] >>");
                        throw;
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    PolicyManagerWindowsService.GetLog().Trace(e, "MakePreviewGroupOperationFamily [3] >>");
                }
                #endregion
            }
            finally
            {
                PolicyManagerWindowsService.GetLog().Trace("MakePreviewGroupOperationFamily<<");
            }

            // Null whenever a step inside the body failed, because every such failure is swallowed
            // above.
            return result;
        }
    }
}
