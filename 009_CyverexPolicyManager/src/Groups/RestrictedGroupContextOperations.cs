/*
 * Builds and updates the RestrictedGroupContext used while processing one restricted group rule.
 * CreateContext checks its arguments, picks AD or Office as the target system from the rule's
 * extension name, and then loads from DbManager the objects that carry the rule's virtual
 * attributes and the awaiting work items for the rule. AddTargetGroups registers the groups to
 * process and builds a forward map from caller keys to object ids, plus a reverse map. The
 * per-group methods take a caller key, translate it with RemapTargetId and then read or update the
 * context under the object id. BuildNotEligableFutureMembers combines the eligible member list,
 * the current not-eligible members and the loaded work items, so it depends on LoadAllTgmWorkitems
 * having run.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager.Groups
{
    internal static class RestrictedGroupContextOperations
    {
        /// <summary>
        /// Creates the restricted group context.
        /// </summary>
        /// <param name="groupRule">The group rule.</param>
        /// <param name="dbManager">The db manager.</param>
        /// <param name="ps">The ps.</param>
        /// <returns>New RestrictedGroupContext.</returns>
        internal static RestrictedGroupContext CreateContext(PSGroupPolicyRule groupRule, DbManager dbManager, PowerShell ps)
        {
            // Only the rule and the database manager are checked; ps is stored in Shell as given,
            // even when null.
            if (groupRule == null)
            {
                throw new ArgumentNullException("groupRule");
            }

            if (dbManager == null)
            {
                throw new ArgumentNullException("dbManager");
            }

            PolicyManagerWindowsService.GetLog().Trace("CreateContext<<");
            // The comparison is an exact, case-sensitive string match, so any extension other than
            // "PM.Ext.AD", including null, selects Office.
            VaSystemEnum target = groupRule.TargetExtension == "PM.Ext.AD" ? VaSystemEnum.AD : VaSystemEnum.Office;
            var result = new RestrictedGroupContext()
            {
                Rule = groupRule,
                TargetSystem = target,
                Shell = ps
            };

            // Both loaders read Rule and TargetSystem, so they must run after the context above is
            // constructed. The work items go into AllWorkitems, keyed by target object id and then
            // member id.
            LoadAllVAs(result, dbManager);
            LoadAllTgmWorkitems(result, dbManager);
            PolicyManagerWindowsService.GetLog().Trace("CreateContext>>");
            return result;
        }

        /// <summary>
        /// Adds the target groups.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="targetGroups">The target groups.</param>
        internal static void AddTargetGroups(RestrictedGroupContext context, Dictionary<string, PSObject> targetGroups)
        {
            PolicyManagerWindowsService.GetLog().Trace("AddTargetGroups<<");
            // The forward map goes from the caller's key to the object id. Lookups ignore case, so
            // keys differing only in case share one entry.
            var allGroups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var revMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kvp in targetGroups)
            {
                string id = RgUtils.GetObjectId(kvp.Value, context.TargetSystem);
                // AllGroups is keyed by object id, so two keys that resolve to the same id keep
                // only the last group object.
                context.AllGroups[id] = kvp.Value;
                allGroups[kvp.Key] = id;

                // for cloud objects primary key is also not the objectId
                if (context.TargetSystem == VaSystemEnum.AD)
                {
                    // For AD the reverse map is filled in the same pass, going from object id back
                    // to the caller's key.
                    revMap[id] = kvp.Key;
                }
            }

            if (context.TargetSystem == VaSystemEnum.Office)
            {
                // For cloud targets the reverse map is built from the forward map, going from
                // object id back to the caller's key.
                foreach (var pair in allGroups)
                {
                    // If two keys share one object id, the reverse entry holds whichever key is
                    // enumerated last. For example, key "Sales" with id "a1" gives
                    // allGroups["Sales"] = "a1" and revMap["a1"] = "Sales".
                    revMap[pair.Value] = pair.Key;
                }
            }

            // Both maps are replaced rather than merged, so a second call drops the mappings from
            // the first. AllGroups and GroupsToProcess keep accumulating across calls.
            context.GroupsIdRemap = allGroups;
            context.GroupsIdRemapReverse = revMap;

            // Copies every entry of AllGroups, including groups added by earlier calls, into the
            // processing set under the object id.
            foreach (var group in context.AllGroups)
            {
                context.GroupsToProcess[group.Key] = group.Value;
            }

            PolicyManagerWindowsService.GetLog().Trace("AddTargetGroups>>");
        }

        /// <summary>
        /// Adds the not found group.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="message">The message.</param>
        internal static void AddNotFoundGroup(RestrictedGroupContext context, string groupId, string message)
        {
            // The id is logged as given, without remapping. The row has Error status, but
            // RestrictedGroupAuditLog.GetErrorsCount does not count GroupNotFound rows.
            context.AuditLog.AddAuditItem(RgAuditItemType.GroupNotFound, RgAuditItemStatus.Error, groupId, null, null, message);
        }

        /// <summary>
        /// Adds the not eligable member.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="memberId">The member identifier.</param>
        /// <param name="member">The member.</param>
        internal static void AddNotEligableMember(RestrictedGroupContext context, string groupId, string memberId, PSObject member)
        {
            // The caller's key is translated to the object id so that this entry matches the keys
            // used by AllWorkitems and the other per-group data.
            var gid = RemapTargetId(context, groupId);
            context.AddNotEligibleMember(gid, memberId, member);
        }

        /// <summary>
        /// Builds the not eligable future members.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="eligibleMembersRaw">The eligible members raw.</param>
        internal static void BuildNotEligableFutureMembers(RestrictedGroupContext context, string groupId, Dictionary<string, PSObject> eligibleMembersRaw)
        {
            // Records members that have an awaiting work item for this group but are neither
            // eligible nor already current not-eligible members. For example, with work items for
            // m1, m2 and m3, where m1 is eligible and m2 is a current not-eligible member, only m3
            // is added, holding its scheduled operation's member data.
            var gid = RemapTargetId(context, groupId);

            Dictionary<string, PSObject> notEligibleMembers;
            // The value stays null when the group has no current not-eligible members; the
            // null-conditional check further down treats that as an empty set.
            context.NotEligibleMembers.TryGetValue(gid, out notEligibleMembers);

            // create unique members, becuase we can't trust to eligibleMember info
            var uniqueMemberIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null eligible list counts as empty, so every member with a work item becomes a
            // candidate.
            if (eligibleMembersRaw != null)
            {
                foreach (var item in eligibleMembersRaw)
                {
                    // Member ids are remapped so they can be compared with work-item member ids,
                    // which key the inner dictionaries of AllWorkitems.
                    var memberId = RgUtils.RemapMemberId(context.TargetSystem, item.Key, item.Value);
                    if (!uniqueMemberIds.Contains(memberId))
                    {
                        uniqueMemberIds.Add(memberId);
                    }
                }
            }

            Dictionary<string, List<WorkItem>> memberWorkitems;
            if (context.AllWorkitems.TryGetValue(gid, out memberWorkitems) && memberWorkitems != null)
            {
                Dictionary<string, ScheduledOperationMemberData> futureMembers;
                // The future-member dictionary is created only for groups that have work items, so
                // groups without work items get no entry at all.
                if (!context.NotEligibleFutureMembers.TryGetValue(gid, out futureMembers))
                {
                    context.NotEligibleFutureMembers[gid] = futureMembers = new Dictionary<string, ScheduledOperationMemberData>(StringComparer.OrdinalIgnoreCase);
                }

                foreach (var item in memberWorkitems)
                {
                    if (uniqueMemberIds.Contains(item.Key))
                    {
                        continue;
                    }

                    // if found, object is not eligible but exists in current members
                    if (notEligibleMembers?.ContainsKey(item.Key) == true)
                    {
                        continue;
                    }

                    // An existing entry is kept, so repeated calls for the same group do not
                    // overwrite earlier data.
                    if (futureMembers.ContainsKey(item.Key))
                    {
                        continue;
                    }

                    // Only the first work item stored for a member is used, in the order
                    // GetWorkItems returned them.
                    var wi = item.Value.FirstOrDefault();
                    if (wi == null)
                    {
                        continue;
                    }

                    var op = wi.GetScheduledOperation();
                    if (op == null || op.Member == null)
                    {
                        continue;
                    }

                    futureMembers[item.Key] = op.Member;
                }
            }
        }

        /// <summary>
        /// Removes the not eligible member.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="groupId">The group identifier.</param>
        internal static void RemoveNotEligibleMembersSuccess(RestrictedGroupContext context, string groupId)
        {
            var gid = RemapTargetId(context, groupId);
            context.RemoveNotEligibleMembers(gid);
        }

        /// <summary>
        /// Removes the not eligible members failed.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="error">The error.</param>
        internal static void RemoveNotEligibleMembersFailed(RestrictedGroupContext context, string groupId, string error)
        {
            var gid = RemapTargetId(context, groupId);
            context.RemoveNotEligibleMembersFailed(gid, error);
        }

        /// <summary>
        /// Sets the current membership.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="members">The eligiable members.</param>
        internal static void SetCurrentMembership(RestrictedGroupContext context, string groupId, Dictionary<string, PSObject> members)
        {
            var gid = RemapTargetId(context, groupId);
            context.SetCurrentMembership(gid, members);
        }

        /// <summary>
        /// Translates a caller's group key to its object id, ignoring case because of the map's
        /// comparer. An unknown key is returned unchanged; for example, "x" with no entry yields
        /// "x".
        /// </summary>
        internal static string RemapTargetId(RestrictedGroupContext context, string id)
        {
            string newId;
            if (!context.GroupsIdRemap.TryGetValue(id, out newId))
            {
                newId = id;
            }

            return newId;
        }

        private static void LoadAllVAs(RestrictedGroupContext context, DbManager dbManager)
        {
            // Finds objects carrying either virtual attribute for the target system.
            // AllObjectsWithVa keeps all of them, including objects belonging to other rules.
            var vas = dbManager.SearchForPresentVirtualAttributes(new string[] { "csvaRestrictedGroupRuleId", "csvaPublishedGroup" }, context.TargetSystem);
            context.AllObjectsWithVa = vas;
            foreach (var va in vas)
            {
                Guid ruleId;
                // Only objects whose stored rule id equals this rule's id become marked groups,
                // with the value holding their published flag.
                if (RgUtils.TryGetRestrictedRuleId(va.Key, va.Value, out ruleId) && ruleId == context.Rule.RuleId)
                {
                    context.MarkedGroups[va.Key] = RgUtils.GetIsPublished(va.Value);
                }
            }
        }

        private static void LoadAllTgmWorkitems(RestrictedGroupContext context, DbManager dbManager)
        {
            // Only work items in the Awaiting state are loaded.
            var states = new WorkItemStateEnum[] { WorkItemStateEnum.Awaiting };

            var allWis = dbManager.GetWorkItems(new WorkItemSearchQuery()
            {
                Search = context.Rule.RuleId.ToString(),
                ByRestrictedRule = true,
                StateFilter = string.Join(",", states.Select(a => ((int)a).ToString())),
                Limit = int.MaxValue,
            });

            foreach (var item in allWis)
            {
                string targetObjectId = null;
                // The target group id comes from the AD object GUID or from the Office object id,
                // matching the system chosen in CreateContext. Work items without that id are
                // skipped.
                if (context.TargetSystem == VaSystemEnum.AD)
                {
                    var wiTargetAd = item.GetAdTargetObjectInformation();
                    if (wiTargetAd == null || string.IsNullOrWhiteSpace(wiTargetAd.objectGuid))
                    {
                        continue;
                    }

                    targetObjectId = wiTargetAd.objectGuid.ToString();
                }
                else
                {
                    var wiTargetAd = item.GetO365TargetObjectInformation();
                    if (wiTargetAd == null || string.IsNullOrWhiteSpace(wiTargetAd.id))
                    {
                        continue;
                    }

                    targetObjectId = wiTargetAd.id;
                }

                var op = item.GetScheduledOperation();
                // The member id becomes the inner key, so work items without one cannot be filed
                // and are skipped.
                if (op == null || op.Member == null || string.IsNullOrWhiteSpace(op.Member.id))
                {
                    continue;
                }

                Dictionary<string, List<WorkItem>> memberWi;
                if (!context.AllWorkitems.TryGetValue(targetObjectId, out memberWi))
                {
                    // Inner dictionaries compare member ids ignoring case, which matches the
                    // member id set built in BuildNotEligableFutureMembers.
                    context.AllWorkitems[targetObjectId] = memberWi = new Dictionary<string, List<WorkItem>>(StringComparer.OrdinalIgnoreCase);
                }

                List<WorkItem> wis;
                if (!memberWi.TryGetValue(op.Member.id, out wis))
                {
                    memberWi[op.Member.id] = wis = new List<WorkItem>();
                }

                // Several work items for one member accumulate in order;
                // BuildNotEligableFutureMembers reads only the first.
                wis.Add(item);
            }
        }
    }
}
