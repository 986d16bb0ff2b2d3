/*
 * Turns the planned changes of a family-group policy run into preview rows, and wraps the
 * PowerShell calls that read groups, write group properties and read group membership.
 * PrepareDataForPreview reads the dictionaries held in an FGExecutionContext. It builds one
 * PSObject row per planned change, with note properties such as Member, KeyAttrValue, GroupName,
 * Operation, Status and GroupLocation, and passes the collection to RuleManager.GetFromOutData.
 * GetExistingGroupsByIds, SetGroupProperties and GetGroupMembership each look up a function name
 * in session.FixedNames for the extension, clear the session's shared PowerShell commands and
 * error stream, and invoke that function. Each then unpacks the single Hashtable the function is
 * expected to return into its Errors and data entries.
 */
using System;
using System.Collections.Generic;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Exceptions;
using Cyverex.PolicyManager.SourceAD;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManager.NacAD;
using Cyverex.PolicyManager.NacM365;
using log4net;
using Cyverex.PolicyManager.ViewModels;
using Microsoft.Win32;
using System.Linq;
using System.Collections.Concurrent;
using Cyverex.PolicyManager.FamilyGroups;
using System.Collections;
using System.Management.Automation;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;

namespace Cyverex.PolicyManager.FamilyGroups
{
    internal static partial class GroupEngineFGs
    {
        /// <summary>
        /// Builds the preview in one of two shapes chosen by fgMembershipPreview. When true, it
        /// writes one row per member per group: new-group members, added members, removed members,
        /// and members of groups deleted as empty. When false, it writes one summary row per group
        /// or key value. Members and names for new groups come in as arguments; everything else
        /// comes from execContext. Any exception in the body is logged and swallowed, so the caller
        /// gets null instead of an exception.
        /// </summary>
        private static List<PpObj> PrepareDataForPreview(PSFamilyGroupPolicyRule retPolicy, FGExecutionContext execContext,
            IDictionary<string, string> transformationMap, Dictionary<string, string> newGroupNamesByKeys,
            Dictionary<string, IList<PSObject>> membSetsForNewGroups, bool fgMembershipPreview)
        {
            PolicyManagerWindowsService.GetLog().Trace("PrepareDataForPreview>>");

            // Some of these aliases are null-checked before use. groupsToRemove, groupInfos,
            // joinableExistingGroups and existingGroups are dereferenced directly, so if any of
            // them is null the whole preview fails and returns null.
            var membSetsAdd = execContext.ToAdd;
            var membSetsRemove = execContext.ToRemove;
            var existingGroups = execContext.ExistingGroups;
            var groupsToRemove = execContext.GroupsToRemove;
            var groupsToUpdateProps = execContext.GroupsToUpdateProps;
            var groupInfos = execContext.GroupInfos;
            var membSetsExcl = execContext.MembSetsNewExcluded;
            var ignoredExistingGroups = execContext.IgnoredExistingGroups;
            var joinableExistingGroups = execContext.JoinedExistingGroups;

            // CreateGroupsIn is the fallback GroupLocation for rows whose group object supplies no
            // location of its own.
            string generalGroupLocation = retPolicy.FamilySettings.CreateGroupsIn;

            // Stays null if anything below throws, and that null is what the method returns.
            List<PpObj> retPolicies = null;
            // This flag only matters in the membership preview, where it decides whether the
            // members of groups scheduled for removal are listed.
            bool cleanupEmptyGroups = GetCleanupEmptyGroups(retPolicy);
            // For ActiveDirectory, people are identified by DistinguishedName; for every other
            // extension, by UserPrincipalName. The two fields below switch on the same test, so a
            // change to the extension check affects all three.
            string personUniqueField = retPolicy.TargetExtension == AllExts.ActiveDirectory ?
                FGPropertyNames.DistinguishedName :
                FGPropertyNames.UserPrincipalName;

            // Used to read a group's location text: the DistinguishedName in ActiveDirectory,
            // otherwise the DisplayName.
            string groupDisplayField = retPolicy.TargetExtension == AllExts.ActiveDirectory ?
                FGPropertyNames.DistinguishedName :
                FGPropertyNames.DisplayName;

            // Fallback for naming a member that has no value in personUniqueField: GroupName in
            // ActiveDirectory, DisplayName elsewhere.
            string groupFixedNameField = retPolicy.TargetExtension == AllExts.ActiveDirectory ?
                FGPropertyNames.GroupName :
                FGPropertyNames.DisplayName ;

            try
            {
                // Both branches append to this one collection, and it is converted in a single
                // call at the end.
                Collection<PSObject> outData = new Collection<PSObject>();
                // In membership mode each member gets its own row; otherwise each group or key
                // value gets a single summary row.
                if (fgMembershipPreview)
                {
                    // create
                    if (membSetsForNewGroups.Count > 0)
                    {
                        // Keys here are key-attribute values, and both lookups use the key
                        // directly. A missing entry is only logged: groupName stays null and the
                        // operation falls back to AddMemberToNewGroup.
                        foreach (string keyVal in membSetsForNewGroups.Keys)
                        {
                            string groupName = null;
                            if (!newGroupNamesByKeys.TryGetValue(keyVal, out groupName))
                            {
                                PolicyManagerWindowsService.GetLog().Trace("PrepareDataForPreview>> Group name not found for keyVal: {0}", keyVal);
                            }

                            GroupInfo groupInfo = null;
                            if (!groupInfos.TryGetValue(keyVal, out groupInfo))
                            {
                                PolicyManagerWindowsService.GetLog().Trace("PrepareDataForPreview>> Group info not found for keyVal: {0}", keyVal);
                            }

                            // A GroupInfo with its own Operation overrides the default. For
                            // example, a key with no GroupInfo entry gets AddMemberToNewGroup.
                            string operation = groupInfo?.Operation ?? FGOperations.AddMemberToNewGroup;
                            foreach (var member in membSetsForNewGroups[keyVal])
                            {
                                PSObject outObj = new PSObject();
                                // The fallback triggers on blank values, not just missing ones.
                                // For example, an ActiveDirectory member with an empty
                                // DistinguishedName is shown by its GroupName value.
                                var uniqueVal = GetValueFromObject(member, personUniqueField);
                                if (string.IsNullOrWhiteSpace(uniqueVal))
                                {
                                    uniqueVal = GetValueFromObject(member, groupFixedNameField);
                                }

                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Member, uniqueVal));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyVal));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, generalGroupLocation));
                                outData.Add(outObj);
                            }
                        }
                    }

                    // add
                    if (membSetsAdd != null && membSetsAdd.Count > 0)
                    {
                        // Keys of the add and remove sets are resolved through GetGroupInfoById,
                        // and each row shows the GroupInfo's KeyInfo value rather than the raw
                        // key.
                        foreach (string keyVal in membSetsAdd.Keys)
                        {
                            GroupInfo groupInfo = GetGroupInfoById(keyVal, groupInfos);

                            string keyAttrValue = groupInfo?.KeyInfo?.KeyValue;
                            // Groups flagged IsJoined are reported with the third-party add
                            // operation. A missing GroupInfo counts as not joined.
                            string operation = (groupInfo?.IsJoined ?? false) ?
                                FGOperations.ExistingThirdPartyGroupAddMember : FGOperations.AddMember;
                            string groupName = groupInfo?.GroupName;
                            string groupLocation = generalGroupLocation;
                            // When the group object is known, the location is its
                            // DistinguishedName for every extension. Otherwise CreateGroupsIn is
                            // kept.
                            if (groupInfo?.Group != null)
                            {
                                groupLocation = GetValueFromObject(groupInfo?.Group, FGPropertyNames.DistinguishedName);
                            }

                            foreach (var member in membSetsAdd[keyVal])
                            {
                                PSObject outObj = new PSObject();

                                // Unlike the new-group branch, this reads the properties directly.
                                // The fallback applies only when the person property is absent,
                                // not when it is empty. A member with neither property produces a
                                // row with no Member column at all, and a non-string value gives a
                                // null Member.
                                PSPropertyInfo memberName = member.Properties[personUniqueField];
                                memberName = memberName ?? member.Properties[groupFixedNameField];
                                if (memberName != null)
                                {
                                    string memberNamePr = memberName.Value as string;
                                    outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Member, memberNamePr));
                                }

                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, groupLocation));
                                outData.Add(outObj);
                            }
                        }
                    }

                    // remove
                    if (membSetsRemove != null)
                    {
                        foreach (string keyVal in membSetsRemove.Keys)
                        {
                            GroupInfo groupInfo = GetGroupInfoById(keyVal, groupInfos);

                            string keyAttrValue = groupInfo?.KeyInfo?.KeyValue;
                            string operation = (groupInfo?.IsJoined ?? false) ?
                                FGOperations.ExistingThirdPartyGroupRemoveMember : FGOperations.RemoveMember;
                            string groupName = groupInfo?.GroupName;
                            // Starts as CreateGroupsIn and is replaced from the group object
                            // whenever a GroupInfo was found.
                            string groupLocation = generalGroupLocation;
                            var grObj = groupInfo?.Group;
                            if (groupInfo != null)
                            {

                                groupLocation = GetValueFromObject(grObj, personUniqueField);
                            }

                            foreach (var member in membSetsRemove[keyVal])
                            {
                                PSObject outObj = new PSObject();
                                // A member lacking the person field yields a null Member value.
                                string memberName = member.Properties[personUniqueField]?.Value as string;

                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Member, memberName));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));
                                outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, groupLocation));
                                outData.Add(outObj);
                            }
                        }
                    }

                    // group to be removed because of emptyness
                    if (groupsToRemove.Count > 0)
                    {
                        // Rows are produced only when cleanup is enabled and the group object
                        // carries a non-empty Members collection. With cleanup off, this section
                        // adds nothing to the membership preview.
                        foreach (string keyVal in groupsToRemove.Keys)
                        {
                            PSObject grPSO = groupsToRemove[keyVal];
                            Collection<PSObject> members = null;
                            if (cleanupEmptyGroups)
                            {
                                // Members must be a Collection<PSObject>. Any other type reads as
                                // null, and the group is skipped.
                                members = grPSO.Properties["Members"]?.Value as Collection<PSObject>;
                            }

                            if (members != null && members.Count != 0)
                            {
                                // The group object must carry a KeyAttrValue property. If it does
                                // not, the indexer yields null, reading Value throws, and the
                                // method returns null through the catch.
                                string keyAttrValue = grPSO.Properties[FGPropertyNames.KeyAttrValue].Value as string;
                                string groupName = GetValueFromObject(grPSO, FGPropertyNames.Name);
                                string operation = FGOperations.RemoveMemberWithGroupDeletion;

                                string groupLocation = GetValueFromObject(grPSO, groupDisplayField);

                                foreach (var member in members)
                                {
                                    PSObject outObj = new PSObject();
                                    // Members of a group being deleted are named only by the
                                    // person field, with no fallback to groupFixedNameField.
                                    string memberName = GetValueFromObject(member, personUniqueField);

                                    outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Member, memberName));
                                    outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));
                                    outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                                    outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));
                                    // Among the per-member rows, only these carry a Status column,
                                    // and it is always OK.
                                    outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, FGStatuses.OK));
                                    outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, groupLocation));
                                    outData.Add(outObj);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // update membership existing groups
                    if (membSetsAdd != null && membSetsAdd.Count > 0)
                    {
                        // Summary mode writes one UpdateMembership row per group that gains
                        // members. Its GroupLocation is CreateGroupsIn in every case.
                        foreach (string keyVal in membSetsAdd.Keys)
                        {
                            GroupInfo groupInfo = GetGroupInfoById(keyVal, groupInfos); ;

                            string keyAttrValue = groupInfo?.KeyInfo?.KeyValue;
                            string operation = FGOperations.UpdateMembership;
                            string groupName = groupInfo?.GroupName;
                            var grObj = groupInfo?.Group;

                            if (grObj != null)
                            {
                                string custGroupLocation = GetValueFromObject(grObj, groupDisplayField);
                            }

                            PSObject outObj = new PSObject();
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, generalGroupLocation));
                            outData.Add(outObj);
                        }
                    }

                    // update membership existing groups - removed group
                    if (membSetsRemove != null)
                    {
                        foreach (string keyVal in membSetsRemove.Keys)
                        {
                            // A group with both additions and removals already got a row above, so
                            // it is skipped here. Example: add keys {A, B} and remove keys {B, C}
                            // give rows for A, B, then C.
                            if (membSetsAdd != null && membSetsAdd.Count > 0 && membSetsAdd.ContainsKey(keyVal))
                            {
                                // groups to add were processed in one of the previous loops
                                continue;
                            }

                            GroupInfo groupInfo = GetGroupInfoById(keyVal, groupInfos); ;

                            string keyAttrValue = groupInfo?.KeyInfo?.KeyValue;
                            string operation = FGOperations.UpdateMembership;
                            string groupName = groupInfo?.GroupName;
                            var grObj = groupInfo?.Group;

                            if (groupInfo != null)
                            {
                                string custGroupLocation = GetValueFromObject(grObj, groupDisplayField);
                            }

                            PSObject outObj = new PSObject();
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, generalGroupLocation));
                            outData.Add(outObj);
                        }
                    }

                    // new groups
                    if (membSetsForNewGroups.Count > 0)
                    {
                        // Keys here are key-attribute values. A missing name leaves GroupName
                        // null, and a missing GroupInfo gives Status OK and Operation
                        // CreateNewGroup.
                        foreach (string keyVal in membSetsForNewGroups.Keys)
                        {
                            PSObject outObj = new PSObject();

                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyVal));
                            string groupName;
                            newGroupNamesByKeys.TryGetValue(keyVal, out groupName);
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                            GroupInfo outInfo = null;
                            groupInfos.TryGetValue(keyVal, out outInfo);
                            // Both values come from the GroupInfo when one exists, so a failed or
                            // special new group shows its own status and operation.
                            string status = outInfo?.Status ?? FGStatuses.OK;


                            string operation = outInfo?.Operation ?? FGOperations.CreateNewGroup;

                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Status, status));
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, generalGroupLocation));
                            outData.Add(outObj);
                        }
                    }

                    // third-party joined groups
                    if (joinableExistingGroups.Count > 0)
                    {
                        // Each joined third-party group gets a TakeOver row. Its location falls
                        // back to CreateGroupsIn only when the read returns null; an empty string
                        // is kept.
                        foreach (KeyValuePair<string, GroupInfo> kvp in joinableExistingGroups)
                        {
                            string keyVal = kvp.Key;
                            var jGrInfo = kvp.Value;

                            PSObject outObj = new PSObject();

                            string keyAttrValue = jGrInfo?.KeyInfo?.KeyValue;
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));
                            string groupName = jGrInfo?.GroupName;
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                            string operation = FGOperations.ExistingThirdPartyGroupTakeOver;
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));
                            groupName = GetValueFromObject(jGrInfo.Group, groupDisplayField) ?? generalGroupLocation;

                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, groupName));

                            outData.Add(outObj);
                        }
                    }

                    // groups to be removed because of emptyness
                    if (groupsToRemove.Count > 0)
                    {
                        // In summary mode every group in groupsToRemove is listed, whatever the
                        // cleanup setting or member count. A GroupInfo Operation, when set,
                        // replaces EmptyGroupRemoved.
                        foreach (string keyVal in groupsToRemove.Keys)
                        {
                            PSObject outObj = new PSObject();

                            GroupInfo groupInfo = GetGroupInfoById(keyVal, groupInfos);

                            string keyAttrValue = groupInfo?.KeyInfo?.KeyValue;
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));
                            string groupName = groupInfo?.GroupName;
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                            string operation = groupInfo?.Operation ?? FGOperations.EmptyGroupRemoved;
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));
                            // Location is read from the removal entry's own PSObject rather than
                            // from GroupInfo.Group.
                            groupName = GetValueFromObject(groupsToRemove[keyVal], groupDisplayField) ?? generalGroupLocation;

                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, groupName));

                            outData.Add(outObj);
                        }
                    }

                    // properties to  update existing groups
                    if (groupsToUpdateProps != null)
                    {
                        // Every key in groupsToUpdateProps must also be present in existingGroups.
                        // Otherwise the indexer throws KeyNotFoundException, and the catch turns
                        // that into a null result.
                        foreach (string idVal in groupsToUpdateProps.Keys)
                        {
                            PSObject outObj = new PSObject();

                            PSObject grPSO = existingGroups[idVal];
                            GroupInfo groupInfo = GetGroupInfoById(idVal, groupInfos);

                            string keyAttrValue = groupInfo?.KeyInfo?.KeyValue;
                            string groupName = groupInfo?.GroupName;

                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));

                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, FGOperations.UpdateGroupSettings));

                            // Blank or whitespace values fall back to CreateGroupsIn, unlike the
                            // ?? fallbacks above, which only catch null.
                            string groupDistinguishedName = GetValueFromObject(grPSO, groupDisplayField);
                            if (string.IsNullOrWhiteSpace(groupDistinguishedName))
                            {
                                groupDistinguishedName = generalGroupLocation;
                            }
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, groupDistinguishedName));

                            outData.Add(outObj);
                        }
                    }

                    // excluded members
                    if (membSetsExcl != null && membSetsExcl.Count > 0)
                    {
                        // Excluded key values are listed even when no group exists for them;
                        // GroupName then reads "N/A".
                        foreach (string keyVal in membSetsExcl.Keys)
                        {

                            PSObject outObj = new PSObject();
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyVal));
                            GroupInfo outInfo;
                            groupInfos.TryGetValue(keyVal, out outInfo);
                            string groupName = outInfo?.GroupName ?? "N/A";
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));
                            string operation = FGOperations.ExcludedValue;
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, generalGroupLocation));
                            outData.Add(outObj);
                        }
                    }

                    // Ignored third-party groups each get a Skipped row. The location falls back
                    // to CreateGroupsIn when the read is blank.
                    if (ignoredExistingGroups != null && ignoredExistingGroups.Count > 0)
                    {
                        foreach (var kvp in ignoredExistingGroups)
                        {
                            string keyVal = kvp.Key;
                            var igGrInfo = kvp.Value;

                            PSObject outObj = new PSObject();
                            // Each ignored entry must hold a GroupInfo, because KeyInfo and Group
                            // are read from it without a null check on the entry itself.
                            string keyAttrValue = igGrInfo.KeyInfo?.KeyValue;
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.KeyAttrValue, keyAttrValue));

                            string operation = FGOperations.ExistingThirdPartyGroupSkipped;
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.Operation, operation));

                            string groupName = igGrInfo?.GroupName;
                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupName, groupName));

                            groupName = GetValueFromObject(igGrInfo.Group, groupDisplayField);
                            if (string.IsNullOrWhiteSpace(groupName))
                            {
                                groupName = generalGroupLocation;
                            }

                            outObj.Properties.Add(new PSNoteProperty(FGPropertyNames.GroupLocation, groupName));

                            outData.Add(outObj);
                        }
                    }
                };

                // Converts every collected row into a PpObj. When nothing changed, this still
                // runs, with an empty collection.
                retPolicies = RuleManager.GetFromOutData(outData);
            }
            catch (Exception ex)
            {
                // The error is logged, not rethrown, so callers must be ready for a null list.
                PolicyManagerWindowsService.GetLog().Error(ex, "PrepareDataForPreview: error");
            }

            return retPolicies;
        }

        /// <summary>
        /// Fetches existing groups through the extension's GetGroupsByIds function, passing all ids
        /// in one call. The reply must be exactly one Hashtable holding Errors (id to message) and
        /// GroupsByIds (id to group). Any other reply returns null without throwing. errorsByIds is
        /// always a new dictionary, even on that null path, and the returned dictionary matches ids
        /// without regard to case.
        /// </summary>
        internal static Dictionary<string, PSObject> GetExistingGroupsByIds(ICollection<string> groupIds,
            PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule,
             out IDictionary<string, string> errorsByIds)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetExistingGroupsByIds>>");
            errorsByIds = new Dictionary<string, string>();

            PowerShell powerShell = session.GetPowerShell();
            // An unset function name throws before anything is sent to PowerShell.
            string getGrGrByIadFunctionName = session.FixedNames[familyGroupRule.TargetExtension].GetGroupsByIds;
            if (string.IsNullOrWhiteSpace(getGrGrByIadFunctionName))
            {
                string err = $"{getGrGrByIadFunctionName} functon wasn't found.";
                PolicyManagerWindowsService.GetLog().Trace(err);
                throw new Exception(err);
            }

            // The session's PowerShell instance is shared, so leftover commands and errors from
            // earlier calls are cleared before this command is added.
            powerShell.Commands.Clear();
            if (powerShell.Streams.Error != null)
            {
                powerShell.Streams.Error.Clear();
            }

            // The second script argument is true only for Microsoft365 rules whose
            // UpdateGroupsSettings is None; what it changes is decided inside the PowerShell
            // function.
            bool getManagerLess = familyGroupRule.TargetExtension == AllExts.Microsoft365 &&
                familyGroupRule.FamilySettings.UpdateGroupsSettings == Common.Interfaces.UpdateGroupsSettings.None;

            // The whole id collection is passed as one positional argument, not one call per id.
            powerShell.AddCommand(getGrGrByIadFunctionName).AddArgument(groupIds).AddArgument(getManagerLess);

            Collection<PSObject> psRetObjects = null;
            psRetObjects = powerShell.Invoke();

            // Zero output objects, several objects, or a non-Hashtable all fall through to the
            // null return.
            if (psRetObjects != null && psRetObjects.Count == 1 && psRetObjects[0].BaseObject is Hashtable)
            {
                Hashtable retHt = (Hashtable)psRetObjects[0].BaseObject;

                Hashtable errHt = retHt["Errors"] as Hashtable;
                
                if (errHt != null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[GetExistingGroupsByIds] _errors.Count: {0}", errHt.Count);
                    if (powerShell.Streams.Error != null)
                    {
                        powerShell.Streams.Error.Clear();
                    }

                    foreach (DictionaryEntry errEntry in errHt)
                    {
                        // Keys and messages are cast to string, so a non-string entry throws
                        // InvalidCastException. Entries with a null message are dropped.
                        string key = (string)errEntry.Key;
                        string val = (string)errEntry.Value;
                        if (val != null)
                        {
                            errorsByIds.Add(key, val);
                        }
                    }
                }

                Hashtable retGroups = retHt != null ? retHt["GroupsByIds"] as Hashtable : null;

                // Because of OrdinalIgnoreCase, two returned keys that differ only by case make
                // Add throw.
                Dictionary<string, PSObject> retGroupsD = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);
                // If GroupsByIds is missing or not a Hashtable, retGroups is null and no groups
                // are returned.
                if (retGroups != null)
                foreach (string key in retGroups.Keys)
                {
                    // Entries whose value is not a PSObject are left out of the result silently.
                    PSObject grObj = retGroups[key] as PSObject;
                    if (grObj != null)
                    {
                        retGroupsD.Add(key, grObj);
                    }
                }

                return retGroupsD;
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Trace("GetExistingGroupsByIds<<");
                return null;
            }
        }

        /// <summary>
        /// Sends all pending property changes in one call to the extension's SetGroupProperties
        /// function, with CreateGroupsIn as the second argument. Ids listed in the reply's
        /// GroupsByIds are counted in groupsUpdated, and their requested properties are copied into
        /// groupsUpdatedProps; per-id failures come back in errorsByIds. A reply that is not a
        /// single Hashtable leaves groupsUpdated at 0 and errorsByIds empty, without throwing.
        /// </summary>
        internal static void SetGroupProperties(IDictionary<string, IDictionary<string, object>> groupsToUpdateProps,
            IDictionary<string, IDictionary<string, object>> groupsUpdatedProps,
            PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule,
            out int groupsUpdated, out IDictionary<string, string> errorsByIds)
        {
            PolicyManagerWindowsService.GetLog().Trace("SetGroupProperties>>");
            errorsByIds = new Dictionary<string, string>();
            groupsUpdated = 0;

            PowerShell powerShell = session.GetPowerShell();
            string setGrPropFunctionName = session.FixedNames[familyGroupRule.TargetExtension].SetGroupProperties;
            if (string.IsNullOrWhiteSpace(setGrPropFunctionName))
            {
                string err = $"{setGrPropFunctionName} functon wasn't found.";
                PolicyManagerWindowsService.GetLog().Trace(err);
                throw new Exception(err);
            }

            powerShell.Commands.Clear();
            if (powerShell.Streams.Error != null)
            {
                powerShell.Streams.Error.Clear();
            }

            // If FamilySettings or CreateGroupsIn is null, null is passed to the script as the
            // location.
            string generalGroupLocation = familyGroupRule?.FamilySettings?.CreateGroupsIn;
            powerShell.AddCommand(setGrPropFunctionName).AddArgument(groupsToUpdateProps).AddArgument(generalGroupLocation);

            

            Collection<PSObject> psRetObjects = null;
            psRetObjects = powerShell.Invoke();

            if (psRetObjects != null && psRetObjects.Count == 1 && psRetObjects[0].BaseObject is Hashtable)
            {
                Hashtable retHt = (Hashtable)psRetObjects[0].BaseObject;

                // Errors are copied with the same rules as in GetExistingGroupsByIds: values must
                // be strings, and null messages are dropped.
                Hashtable errHt = retHt["Errors"] as Hashtable;

                if (errHt != null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("[SetGroupProperties] _errors.Count: {0}", errHt.Count);
                    if (powerShell.Streams.Error != null)
                    {
                        powerShell.Streams.Error.Clear();
                    }

                    foreach (DictionaryEntry errEntry in errHt)
                    {
                        string key = (string)errEntry.Key;
                        string val = (string)errEntry.Value;
                        if (val != null)
                        {
                            errorsByIds.Add(key, val);
                        }
                    }
                }

                Hashtable retGroups = retHt != null ? retHt["GroupsByIds"] as Hashtable : null;
                // The count adds only the groups the script returned. With no GroupsByIds the
                // count is 0 and nothing is recorded.
                groupsUpdated += (retGroups != null) ? retGroups.Count : 0;

                if (retGroups != null)
                foreach (string id in retGroups.Keys)
                {
                    // Every returned id must be a key of groupsToUpdateProps and must not already
                    // be in groupsUpdatedProps; otherwise the indexer or Add throws. Example: sent
                    // {g1, g2} with reply GroupsByIds {g1} gives groupsUpdated 1, and only g1 is
                    // copied.
                    var grProps = groupsToUpdateProps[id];
                    groupsUpdatedProps.Add(id, grProps);
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("SetGroupProperties<<");
        }

        /// <summary>
        /// Reads one group's current members through the extension's GetGroupMembership function,
        /// passing groupId and attrName. The reply must be one Hashtable; anything else throws.
        /// Errors are joined into error, but members are still returned alongside them. Members are
        /// collected only when the reply carries a non-blank Id.
        /// </summary>
        internal static Collection<PSObject> GetGroupMembership(PSGenericSession session,
            string caExtension, string groupId, string attrName, out string error)
        {
            error = null;
            var ps = session.GetPowerShell();
            Collection<PSObject> outMembers = new Collection<PSObject>();

            string membFunName = session.FixedNames[caExtension].GetGroupMembership;
            if (string.IsNullOrWhiteSpace(membFunName))
            {
                throw new Exception("Get-GroupMembership functon wasn't found.");
            }

            PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership>>Command:{0}", membFunName);

            ps.Commands.Clear();
            if (ps.Streams.Error != null)
            {
                ps.Streams.Error.Clear();
            }
            // Both arguments are passed positionally, so their order must match the PowerShell
            // function's parameters.
            ps.AddCommand(membFunName).AddArgument(groupId).AddArgument(attrName);

            Collection<PSObject> retGroupsObjects = null;
            retGroupsObjects = ps.Invoke();
            string compareMembershipId = string.Empty;
            // Any output other than a single Hashtable is treated as failure and throws in the
            // else branch.
            if (retGroupsObjects.Count == 1 && retGroupsObjects[0].BaseObject is Hashtable)
            {
                Hashtable retHt = (Hashtable)retGroupsObjects[0].BaseObject;
                string errString = string.Empty;
                IEnumerable errs = retHt["Errors"] as IEnumerable;
                if (errs != null)
                {
                    // Each error is turned into text with ToString. For example, entries "a" and
                    // "b" give error "a,b". An empty list leaves error null.
                    string[] errsArr = errs.Cast<object>().Select(e => e.ToString()).ToArray();
                    if (errsArr.Length > 0)
                    {
                        errString = string.Join(",", errsArr);
                        error = errString;
                    }
                }
                // A missing or non-string Id yields null, and then no members are returned even
                // when Members is filled.
                compareMembershipId = retHt["Id"] as string;
                PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership - compareMembershipID: {0} ", compareMembershipId ?? "");

                IEnumerable members = retHt["Members"] as IEnumerable;
                // A single member can arrive as a bare PSObject, which is not enumerable. It is
                // wrapped in a one-item list so both reply shapes go through the same loop.
                if (members == null && retHt["Members"] != null && retHt["Members"] is PSObject)
                {
                    members = new List<PSObject> { (PSObject)retHt["Members"] };
                }

                if (members != null && !string.IsNullOrWhiteSpace(compareMembershipId))
                {
                    foreach (var mbe in members)
                    {
                        // Every member must be a PSObject; the first item of any other type aborts
                        // the call with an exception.
                        if (mbe is PSObject mbPso)
                        {
                            outMembers.Add(mbPso);
                        }
                        else
                        {
                            throw new Exception("Get-GroupMembership functon has returned unknown objects.");
                        }
                    }
                }

                PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership - Current membership count: {0} ", outMembers.Count);
                PolicyManagerWindowsService.GetLog().Trace("Get-GroupMembership<<");
            }
            else
            {
                throw new Exception("Get-GroupMembership function failed.");
            }

            return outMembers;
        }
        
        /// <summary>
        /// Asks the database manager for present virtual attributes under a fixed attribute name in
        /// the ExternalSystem scope, then reports whether groupId is among the returned keys. The
        /// query itself does not use groupId, and the membership check uses the returned
        /// dictionary's own key comparer.
        /// </summary>
        private static bool GroupContainsInFamilyGroups(PSGenericSession session,
            string groupId)
        {
            PolicyManagerWindowsService.GetLog().Trace("[GroupContainsInFamilyGroups] groupId: {0}", groupId);

            var data = session.DbManager.SearchForPresentVirtualAttributes(new []{ "csvaFamilyGroup " }, VaSystemEnum.ExternalSystem);
            
            bool ret = data.ContainsKey(groupId);
            PolicyManagerWindowsService.GetLog().Trace("[GroupContainsInFamilyGroups] ret: {0}", ret);

            return ret;
        }
    }
}
