/*
 * Builds property hashtables for new family groups in Active Directory or Microsoft 365, and runs
 * the session's PowerShell commands that create those groups and remove their members. It also
 * records family-group virtual attributes through the session's DbManager. CreateGroup calls
 * BuildGroupParameters, which picks the AD or Microsoft 365 builder by the rule's TargetExtension.
 * CreateGroup then runs the extension's AddConstructedGroup command and unpacks its
 * "Error"/"Group" reply. Each method that runs PowerShell reuses the session's single PowerShell
 * instance. For that reason each one clears that instance's commands and error stream before
 * adding its own command. FGExecutionContext carries the per-run state: account and domain
 * settings and the case-insensitive dictionaries of planned and actual group changes.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Tasks;
using Cyverex.PolicyManager.Common.WInterfaces.Log;
using Cyverex.PolicyManager.DB;
using Cyverex.PolicyManager.WinService.Common.Diagres;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Cyverex.PolicyManager.FamilyGroups
{
    /// <summary>
    /// Reads information from Active Directory 
    /// and constructs new groups
    /// </summary>
    internal static partial class GroupEngineFGs
    {
        #region internal fields

        /// <summary>
        /// Per-run state for family group processing. Every dictionary uses OrdinalIgnoreCase, so
        /// keys that differ only in letter case refer to the same entry.
        /// </summary>
        internal class FGExecutionContext
        {
            /// <summary>
            /// Id of the connection account. BuildO365GroupParameters adds it to the owner list
            /// when GroupsOwner equals FGDefaultValues.DefaultConnectionAccount, and also when
            /// SAAccountAsOwnerSettings is Always.
            /// </summary>
            public string CAExtAccountId
            {
                get;
                set;
            }
            public object CAExtAccount { get; set; }

            /// <summary>
            /// When GroupEmailSuffix is the literal "$AD_DefaultDomain", this value becomes the
            /// mail suffix, with any leading '@' trimmed.
            /// </summary>
            public string ADDefaultDomain
            {
                get;
                set;
            }
          

            /// <summary>
            /// Dictionary of PSFamilyGroupPolicyRule.FamilyGroupKeyName/PSFamilyGroupPolicyRule.FamilyGroupValues to 
            /// collection of PSObjects to be added to groups formed from the key name/value pair.
            /// </summary>
            public IDictionary<string, IList<PSObject>> ToAdd = new Dictionary<string, IList<PSObject>>(StringComparer.OrdinalIgnoreCase);

            public IDictionary<string, IList<PSObject>> ToRemove = new Dictionary<string, IList<PSObject>>(StringComparer.OrdinalIgnoreCase);

            public IDictionary<string, Collection<PSObject>> ActualAdded = new Dictionary<string, Collection<PSObject>>(StringComparer.OrdinalIgnoreCase);

            public IDictionary<string, Collection<PSObject>> ActualRemoved = new Dictionary<string, Collection<PSObject>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Dictionary of key name to groups that are created.
            /// </summary>
            public IDictionary<string, PSObject> CreatedGroups = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);

            public IDictionary<string, GroupInfo> CreationGroupsErrors = new Dictionary<string, GroupInfo>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Dictionary of key name/value pair to removed group. Value will be null if no group was removed.
            /// </summary>
            public IDictionary<string, PSObject> RemovedGroups = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Groups created in previous executions that does not belong to formed groups set
            /// </summary>
            public IDictionary<string, PSObject> GroupsToRemove = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Existing groups that match the name created from Family Group template.
            /// </summary>
            public IDictionary<string, PSObject> ExistingGroups = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Nested per-group property dictionaries keyed by group. The inner dictionaries use
            /// the default comparer, not the case-insensitive one.
            /// </summary>
            public IDictionary<string, IDictionary<string, object>> GroupsToUpdateProps = new Dictionary<string, IDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            public IDictionary<string, IDictionary<string, object>> GroupsUpdatedProps = new Dictionary<string, IDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            public IDictionary<string, IDictionary<string, object>> GroupsToUpdatePropsCreated = new Dictionary<string, IDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            public IDictionary<string, IDictionary<string, object>> GroupsUpdatedPropsCreated = new Dictionary<string, IDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Key name/value pair to formed FamilyGroup.
            /// Group in Active Directory is created from thid info.
            /// </summary>
            public IDictionary<string, GroupInfo> GroupInfos = new Dictionary<string, GroupInfo>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Dictionary of all groups sets to add that are excluded (ValueToExclude). Key: key name/value pair.
            /// </summary>
            public IDictionary<string, IList<PSObject>> MembSetsNewExcluded = new Dictionary<string, IList<PSObject>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Dictionary of key name/value pair to existing groups that were skipped. Value will be null to indicate that no group was removed.
            /// </summary>
            public IDictionary<string, GroupInfo> IgnoredExistingGroups = new Dictionary<string, GroupInfo>(StringComparer.OrdinalIgnoreCase);

            public IDictionary<string, GroupInfo> JoinedExistingGroups = new Dictionary<string, GroupInfo>(StringComparer.OrdinalIgnoreCase);
            public IDictionary<string, GroupInfo> JoinedExistingGroupsErrors = new Dictionary<string, GroupInfo>(StringComparer.OrdinalIgnoreCase);
        }
        #endregion

        #region internal methods
        /// <summary>
        /// Builds the Hashtable passed to the Microsoft 365 add-group command. The group type, the
        /// security and mail flags and the mail-related keys all follow from
        /// FamilySettings.TypeOfGroup. A key is added only when its value is usable, so the command
        /// receives no blank entries for display name, description, path, owners or alias.
        /// </summary>
        internal static Hashtable BuildO365GroupParameters(string keyVal, PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, string name,
            FGExecutionContext execContext)
        {
            string defaultADDomain = execContext.ADDefaultDomain;
            //init group info            
            name = name ?? familyGroupRule.Name + "-" + keyVal;
            string displayName = name;
            string description = familyGroupRule.FamilySettings.GroupsDescription;
            // CreateGroupsInId wins over CreateGroupsIn when both are set. The result is sent
            // under the AAUId key.
            string path = familyGroupRule.FamilySettings.CreateGroupsInId ?? familyGroupRule.FamilySettings.CreateGroupsIn;
            bool createTeam = familyGroupRule.FamilySettings.CreateTeamPerGroup == YesOrNoEnum.Yes;
            string typeOfGroup = familyGroupRule.FamilySettings.TypeOfGroup;
            string sGroupsOwner = familyGroupRule.FamilySettings.GroupsOwner;
            string[] arrOwners;
            //Add connection account as member of groups: SAAccountAsOwnerSettings                
            if (sGroupsOwner == FGDefaultValues.DefaultConnectionAccount)
            {
                //connection account is an owner.
                arrOwners = new string[] { execContext.CAExtAccountId };
            }
            else
            {
                // Owners are a semicolon-separated list. "a;b" gives ["a","b"], a trailing ";"
                // leaves an empty entry, and a null GroupsOwner leaves arrOwners null.
                arrOwners = sGroupsOwner?.Split(';');
            }
            // With Always, the connection account ends up in the owners exactly once. A null list
            // becomes just that account, and ["a","b"] becomes ["a","b",account]. The Contains
            // check compares ordinally and is case-sensitive, so a differently cased id would be
            // appended again.
            if (familyGroupRule.FamilySettings.SAAccountAsOwnerSettings == SAAccountAsOwnerSettings.Always)
            {
                //special case - for SecurityGroups when SAAccountAsOwnerSettings == 'Yes'
                if (arrOwners == null) // must be to have at least one member in security groups
                {
                    arrOwners = new string[] { execContext.CAExtAccountId };
                }
                else if (!arrOwners.Contains(execContext.CAExtAccountId))
                {
                    Array.Resize(ref arrOwners, arrOwners.Length + 1);
                    arrOwners[arrOwners.Length - 1] = execContext.CAExtAccountId;
                }
            }
            if (PolicyManagerWindowsService.GetLog() != null)
                PolicyManagerWindowsService.GetLog().Trace("CreateGroup displayName: {0}, description: {1}, path: {2}, typeOfGroup: {3}, ownerIds: {4}",
                displayName, description, path, typeOfGroup, arrOwners);
            Hashtable groupProps = new Hashtable();
            // Hashtable.Add throws on a duplicate key, so each property key must be added only
            // once in this method.
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                groupProps.Add(O365GrouDefCols.DisplayName, displayName);
            }
            if (!string.IsNullOrWhiteSpace(description))
            {
                groupProps.Add(O365GrouDefCols.Description, description);
            }

            if (!string.IsNullOrWhiteSpace(path))
            {
                groupProps.Add(O365GrouDefCols.AAUId, path);
            }

            // An empty owner array is left out rather than sent as an empty list.
            if (arrOwners != null && arrOwners.Length > 0)
            {
                groupProps.Add(O365GrouDefCols.OwnerIds, arrOwners);
            }
            //"Security", "Distribution" and "Unified"
            string type = O365GroupsTypes.Security; 

            // Only MS365GroupsTeams becomes a Unified group and gets the team, privacy,
            // auto-subscribe and guest keys. A privacy setting other than Private is sent as
            // Public.
            if (typeOfGroup == AllGroupTypes.MS365GroupsTeams)
            {
                //create  Microsoft 365 Groups and Teams
                type = O365GroupsTypes.Unified;
                bool privacy = familyGroupRule.FamilySettings.PrivacyTeamSettings == PrivacyTeamSettings.Private ? true : false;
                bool subscribe = familyGroupRule.FamilySettings.SendCopiesOfConversations == YesOrNoEnum.Yes ? true : false;
                bool allowGuests = familyGroupRule.FamilySettings.AllowGuests == YesOrNoEnum.Yes ? true : false;
                groupProps.Add(O365GrouDefCols.CreateTeam, createTeam);
                groupProps.Add(O365GrouDefCols.Privacy, privacy ? O365GroupsPrivacyTypes.Private : O365GroupsPrivacyTypes.Public);
                groupProps.Add(O365GrouDefCols.AutoSubscribeNewMembers, subscribe); //bool
                groupProps.Add(O365GrouDefCols.AllowGuests, allowGuests);
            }
            // MS365DLs switches the type to Distribution. Every other TypeOfGroup value keeps
            // Security as the type.
            if (typeOfGroup == AllGroupTypes.MS365DLs)
            {
                //create  Microsoft 365 DLs
                type = O365GroupsTypes.Distribution;
            }

            
            groupProps.Add(O365GrouDefCols.Type, type);
            //connectors (Outlook filters): "securityEnabled", "mailEnabled"
            bool securityEnabled = false;
            // The resulting flags per type: MS365SecurityGroups gives security only;
            // MS365MeSecurityGroups gives both security and mail; MS365DLs and MS365GroupsTeams
            // give mail only. Any other value gives neither.
            if (typeOfGroup == AllGroupTypes.MS365SecurityGroups || typeOfGroup == AllGroupTypes.MS365MeSecurityGroups)
            {
                securityEnabled = true;
            }
            groupProps.Add(O365GrouDefCols.securityEnabled, securityEnabled);
            bool mailEnabled = false;
            if (typeOfGroup == AllGroupTypes.MS365DLs || typeOfGroup == AllGroupTypes.MS365MeSecurityGroups || typeOfGroup == AllGroupTypes.MS365GroupsTeams)
            {
                mailEnabled = true;
            }
            groupProps.Add(O365GrouDefCols.mailEnabled, mailEnabled);
            // Mail-enabled types also get the address, alias, GAL visibility and
            // message-restriction keys.
            if (typeOfGroup == AllGroupTypes.MS365DLs || typeOfGroup == AllGroupTypes.MS365MeSecurityGroups || typeOfGroup == AllGroupTypes.MS365GroupsTeams)
            {
                string param = O365GrouDefCols.PrimarySmtpAddress;
                string tptype = familyGroupRule?.FamilySettings?.GroupEmailPrefixTemplate;
                string mailPrefix;
                // SetToGroupName uses the group name as the prefix. Any other value is treated as
                // a template that GetGroupName expands for this key value.
                if (tptype == FGDefaultValues.SetToGroupName) mailPrefix = name;
                else mailPrefix = GetGroupName(session, familyGroupRule, keyVal, tptype);
                // The prefix is passed through ExcludeInvalidSymbols with the email-prefix length
                // limit before the address is assembled.
                mailPrefix = ExcludeInvalidSymbols(mailPrefix, true, MaxADobjectLengths.MaxGroupEmailPrefix_256, "", true);
                string suffixType = familyGroupRule?.FamilySettings?.GroupEmailSuffix;
                string mailSuffix;
                if (suffixType == "$AD_DefaultDomain") mailSuffix = defaultADDomain.TrimStart('@');
                else mailSuffix = suffixType;
                // The address is always prefix@suffix, whichever way each part was chosen.
                string email = $"{mailPrefix}@{mailSuffix}";
                if (!string.IsNullOrWhiteSpace(email))
                {
                    groupProps.Add(param, email);
                }
                param = O365GrouDefCols.Alias;
                // The alias follows the email-prefix setting. With SetToGroupName the alias is the
                // group name and GroupAliasTemplate is ignored. Otherwise the alias template is
                // expanded on its own. From here on, email holds the alias, not the address.
                if (tptype == FGDefaultValues.SetToGroupName) email = name;
                else
                {
                    tptype = familyGroupRule?.FamilySettings?.GroupAliasTemplate;
                    email = GetGroupName(session, familyGroupRule, keyVal, tptype);
                }
                email = ExcludeInvalidSymbols(email, true, MaxADobjectLengths.MaxGroupEmailAliasLength_256, "", true);
                if (!string.IsNullOrWhiteSpace(email))
                {
                    groupProps.Add(param, email);
                }
                param = O365GrouDefCols.HiddenFromAddressListsEnabled;
                bool hidden = familyGroupRule?.FamilySettings?.HideFromGAL == YesOrNoEnum.Yes ? true : false;
                // This key and the three after it are added only when the cleaned alias is not
                // blank.
                if (!string.IsNullOrWhiteSpace(email))
                {
                    groupProps.Add(param, hidden);
                }
                param = O365GrouDefCols.RequireSenderAuthenticationEnabled;
                // Sender authentication is required unless AllowExternalSenders is exactly Yes. A
                // missing setting therefore also requires it.
                bool requireSenderAuthenticationEnabled = familyGroupRule?.FamilySettings?.AllowExternalSenders != YesOrNoEnum.Yes ? true : false;
                if (!string.IsNullOrWhiteSpace(email))
                {
                    groupProps.Add(param, requireSenderAuthenticationEnabled);
                }
                param = O365GrouDefCols.AcceptMessagesOnlyFrom;
                string acceptmsg = familyGroupRule?.FamilySettings?.AcceptMessagesFrom;
                if (!string.IsNullOrWhiteSpace(email))
                {
                    // The accept and reject lists are added even when the setting is null, in
                    // which case the key carries a null value.
                    groupProps.Add(param, acceptmsg);
                }
                param = O365GrouDefCols.RejectMessagesFrom;
                string rejectmsg = familyGroupRule?.FamilySettings?.DeclineMessagesFrom;
                if (!string.IsNullOrWhiteSpace(email))
                {
                    groupProps.Add(param, rejectmsg);
                }
            }
            return groupProps;
        }

        /// <summary>
        /// Chooses the builder by TargetExtension. An extension other than ActiveDirectory or
        /// Microsoft365 returns null.
        /// </summary>
        internal static Hashtable BuildGroupParameters(string keyVal, PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, string name,
            FGExecutionContext execContext)
        {
            Hashtable groupProps = null;

            if (familyGroupRule.TargetExtension == AllExts.ActiveDirectory)
            {
                groupProps = BuildADGroupParameters(keyVal, session, familyGroupRule, name, execContext);
            }
            if (familyGroupRule.TargetExtension == AllExts.Microsoft365)
            {
                groupProps = BuildO365GroupParameters(keyVal, session, familyGroupRule, name, execContext);
            }
            return groupProps;
        }

        /// <summary>
        /// Runs the extension's AddConstructedGroup command with one Hashtable argument. The out
        /// parameter groupProps gets that Hashtable even when creation fails. When the first result
        /// wraps a Hashtable, its "Error" value becomes error and its "Group" value is returned; if
        /// "Group" holds something other than a PSObject, the cast throws. Any other result sets
        /// error to "Create group failed." and returns that first result, which may be null.
        /// </summary>
        internal static PSObject CreateGroup(string keyVal, PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule, string name,
            FGExecutionContext execContext, out string error, out Hashtable groupProps)
        {
            error = null;
            PowerShell ps = session.GetPowerShell();
            // The PowerShell instance is shared through the session. Without clearing it, earlier
            // commands would stay in the pipeline and old errors would remain in the stream.
            ps.Commands.Clear();
            if (ps.Streams.Error != null)
            {
                ps.Streams.Error.Clear();
            }
            // The command name comes from the session's FixedNames entry for the rule's target
            // extension.
            string addGroupCmd = session.FixedNames[familyGroupRule.TargetExtension].AddConstructedGroup;
            if (PolicyManagerWindowsService.GetLog() != null)
                PolicyManagerWindowsService.GetLog().Trace("Add-ConstructedGroup>>Command:{0}", addGroupCmd);
            //arguments
            Hashtable groupProps2 = BuildGroupParameters(keyVal, session, familyGroupRule, name, execContext);
            groupProps = groupProps2;
            ps.AddCommand(addGroupCmd)
                .AddArgument(groupProps2);

            if (PolicyManagerWindowsService.GetLog() != null)
                PolicyManagerWindowsService.GetLog().Trace("Invoke>>");
            Collection<PSObject> res = ps.Invoke();
            var retVal = res.FirstOrDefault();
            if (retVal != null && retVal.BaseObject is Hashtable)
            {
                Hashtable retVal2 = (Hashtable)retVal.BaseObject;
                error = retVal2["Error"] as String;
                return (PSObject)retVal2["Group"];

            }
            error = "Create group failed.";
            return retVal;
        }

        /// <summary>
        /// Removes members from a group using already connected session
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="resultSetRemove"></param>
        /// <param name="session"></param>
        /// <returns>Returns collection of login names that were removed.</returns>
        internal static Collection<PSObject> RemoveMembersFromGroup(string groupId, Collection<PSObject> resultSetRemove, PSGenericSession session, PSGroupPolicyRule retPolicy)
        {
            // An empty member set returns null without invoking anything. A null set throws from
            // Any.
            if (!resultSetRemove.Any())
            {
                return null;
            }

            PowerShell ps = session.GetPowerShell();
            ps.Commands.Clear();
            if (ps.Streams.Error != null)
            {
                ps.Streams.Error.Clear();
            }

            string addGroupCmd = session.FixedNames[retPolicy.TargetExtension].RemoveConstructedGroupMembers;
            if (PolicyManagerWindowsService.GetLog() != null)
                PolicyManagerWindowsService.GetLog().Trace("Remove-ConstructedGroupMember >>Command:{0}", addGroupCmd);

            // The group id and the member collection are passed as two positional arguments. The
            // raw PowerShell output is returned unchanged.
            ps.AddCommand(addGroupCmd)
                .AddArgument(groupId)
                .AddArgument(resultSetRemove);
            if (PolicyManagerWindowsService.GetLog() != null)
                PolicyManagerWindowsService.GetLog().Trace("Incremental update Invoke>>");

            return ps.Invoke();
        }

        /// <summary>
        /// Removes members from a group using already connected session
        /// </summary>
        /// <param name="groupId">Group MS GUID</param>
        /// <param name="resultSetRemove"></param>
        /// <param name="session"></param>
        /// <returns>Returns collection of login names that were removed.</returns>
        internal static Collection<PSObject> RemoveMembersFromGroup(string groupId, IList<PSObject> resultSetRemove, PSGenericSession session, PSGroupPolicyRule retPolicy, ref int allRemoved)
        {
            // Wraps the list in a Collection for the other overload. The command must return
            // exactly one object wrapping a Hashtable; any other reply throws. The members
            // returned are those whose key property matches an entry in the reply's "Removed"
            // list.
            Collection<PSObject> res = new Collection<PSObject>(resultSetRemove);
            Collection<PSObject> collToRemove = RemoveMembersFromGroup(groupId, res, session, retPolicy);
            Collection<PSObject> objOk = new Collection<PSObject>();
            if (collToRemove.Count == 1 && collToRemove[0].BaseObject is Hashtable hashtable)
            {
                IEnumerable removed = Common.PsValueUtils.GetEnumerable(hashtable["Removed"]);
                if (removed != null)
                {
                    List<string> listRemoved = removed.Cast<object>()
                                        .Select(x => x.ToString())
                                        .ToList();

                    // Entries in "Removed" are matched against each member's Id, or against
                    // DistinguishedName for Active Directory. The match uses case-sensitive string
                    // equality.
                    string keepProp = "Id";
                    if (retPolicy.TargetExtension == AllExts.ActiveDirectory)
                    {
                        keepProp = "DistinguishedName";
                    }
                    // Results follow the order of "Removed". For each removed entry, only the
                    // first matching member is taken.
                    foreach (string dn in listRemoved)
                    {
                        foreach(PSObject member in resultSetRemove)
                        {
                            string memberDN = GetValueFromObject(member, keepProp);
                            if(memberDN == dn)
                            {
                                objOk.Add(member);
                                break;
                            }
                        }
                    }
                    // The counter grows by every entry in "Removed", matched or not. If "Removed"
                    // lists 3 values but only 2 match members, allRemoved rises by 3 while 2
                    // members are returned.
                    allRemoved = allRemoved + listRemoved.Count;
                }
            }
            else
            {
                throw new Exception("Remove-ConstructedGroupMembers function failed.");
            }
            return objOk;
        }

        /// <summary>
        /// groupId must parse as a Guid, or Guid.Parse throws FormatException. Records are removed
        /// with period 0. The removal runs twice, and the returned value is the second call's
        /// result.
        /// </summary>
        internal static int RemoveGroupObjectsFromVA(string groupId, PSGenericSession session)
        {
            List<Guid> guids = new List<Guid>();
            guids.Add(Guid.Parse(groupId));
            List<Guid> deletedObs = new List<Guid>();
            //we must remove objInfo records as well because Reader will see familyGroupId ValAttr in not yet updated group.
            var removed = session.DbManager.RemoveRecordsForDeletedVaObjects(guids, period: 0, deletedObs);
            PolicyManagerWindowsService.GetLog().Trace("[RemoveGroupObjectsFromVA] [1] groupId: {0}, res: {1}", groupId, removed);
            //we must remove objInfo records as well because Reader will see familyGroupId ValAttr in not yet updated group.
            removed = session.DbManager.RemoveRecordsForDeletedVaObjects(guids, period: 0, deletedObs);
            PolicyManagerWindowsService.GetLog().Trace("[RemoveGroupObjectsFromVA] [2] groupId: {0}, res: {1}", groupId, removed);

            return removed;
        }

        /// <summary>
        /// Writes one virtual attribute, the family group id, to the object's Actual values. Its
        /// value is FGKeyInfo XML built from the template's attribute name, the key value and the
        /// rule id. The return value is the DbManager result.
        /// </summary>
        internal static bool AddGroupObjectsToVA(string objectId, string keyVal, PSGenericSession session, PSFamilyGroupPolicyRule familyGroupRule)
        {
            List<VaData> list = new List<VaData>();
            VaData vaFamID = new VaData();
            vaFamID.AttrId = VirtualAttributesDefs.csvaFamilyGroupId;
            vaFamID.AttrName = "csvaFamilyGroup ";
            FGKeyInfo keyInfo = new FGKeyInfo(familyGroupRule.FamilySettings.FamilyGroupTemplate.AttributeName, keyVal);
            keyInfo.IdOfFG = familyGroupRule.RuleId.ToString();
            vaFamID.ValueStr = keyInfo.ToXml();
            list.Add(vaFamID);
            string fuid = null;
            return session.DbManager.UpdateVirtualAttributes(objectId, list, VaSystemEnum.Actual, fuid);
        }
        #endregion
    }
}
