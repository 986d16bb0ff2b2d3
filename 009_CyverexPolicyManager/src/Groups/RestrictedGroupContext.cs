using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;

namespace Cyverex.PolicyManager.Groups {
    /// <summary>
    /// Per-run state for one restricted group rule on one target system: candidate groups,
    /// memberships, non-eligible members, work items to create or cancel, and the audit log. All
    /// string-keyed collections compare keys case-insensitively.
    /// </summary>
    internal sealed class RestrictedGroupContext {
        internal PSGroupPolicyRule Rule { get; set; }
        internal PowerShell Shell { get; set; }
        internal VaSystemEnum TargetSystem { get; set; }

        /// <summary>
        /// Returns the groups still to process, keyed by the reverse-remapped id rather than the
        /// key held in GroupsToProcess. A group with no entry in GroupsIdRemapReverse is left out
        /// of the result, so the remap must be filled before this is called.
        /// </summary>
        internal Dictionary<string, PSObject> GetGroupsToProcess() {
            Dictionary<string, PSObject> res = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, PSObject> kvp in GroupsToProcess) {
                if (GroupsIdRemapReverse.TryGetValue(kvp.Key, out string value)) {
                    res[value] = kvp.Value;
                }
            }
            return res;
        }

        internal PSObject GetTargetObject(string targetId) {
            AllGroups.TryGetValue(targetId, out PSObject target);
            return target;
        }

        /// <summary>
        /// Takes a group out of this run and records a violation because another rule controls it.
        /// An id missing from AllGroups is ignored silently, with no audit entry and no removal.
        /// </summary>
        internal void AddObjectManagedByOtherRule(string targetId) {
            if (AllGroups.TryGetValue(targetId, out PSObject target)) {
                AuditLog.AddAuditItem(type:
                    RgAuditItemType.ObjectManagedByOtherRule, status: RgAuditItemStatus.Violation,
                    target: target.Name());
                GroupsToProcess.Remove(targetId);
            }
        }

        /// <summary>
        /// Same pattern as AddObjectManagedByOtherRule: the group is logged and dropped from
        /// GroupsToProcess only if it is present in AllGroups.
        /// </summary>
        internal void ExcludeControlledGroupDueToSynced(string targetId) {
            if (AllGroups.TryGetValue(targetId, out PSObject target)) {
                AuditLog.AddAuditItem(type: RgAuditItemType.SyncedObjectExcludedFromScope,
                    status: RgAuditItemStatus.Violation, target: target.Name(),
                    errorMessage: Resource.RgAuditMessageSyncedObjectExcludedFromScope);
                GroupsToProcess.Remove(targetId);
            }
        }

        /// <summary>
        /// Same pattern as AddObjectManagedByOtherRule, for groups whose membership is dynamic.
        /// </summary>
        internal void ExcludeControlledGroupDueToDunamicMembership(string targetId) {
            if (AllGroups.TryGetValue(targetId, out PSObject target)) {
                AuditLog.AddAuditItem(type: RgAuditItemType.DynamicMembershipGroupExcludedFromScope,
                    status: RgAuditItemStatus.Violation, target: target.Name(),
                    errorMessage: Resource.RgAuditMessageDynamicMembershipGroupExcludedFromScope);
                GroupsToProcess.Remove(targetId);
            }
        }

        internal void AddGroupNotInScope(string id) {
            if (!GroupsNotInScope.Contains(id)) {
                GroupsNotInScope.Add(id);
            }
        }

        /// <summary>
        /// Member keys are remapped so they match the keys used in NotEligibleMembers;
        /// RemoveNotEligibleMembers depends on both using the same id form. A null member map
        /// stores an empty map, so the group still counts as having a known membership.
        /// </summary>
        internal void SetCurrentMembership(string groupId, Dictionary<string, PSObject> members) {
            Dictionary<string, PSObject> remappedMembers = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);
            if (members != null) {
                foreach (KeyValuePair<string, PSObject> kvp in members) {
                    string targetId = RgUtils.RemapMemberId(TargetSystem, kvp.Key, kvp.Value);
                    // Indexer assignment, so two source keys that remap to the same id keep only
                    // the last member.
                    remappedMembers[targetId] = kvp.Value;
                }
            }
            CurrentMembers[groupId] = remappedMembers;
        }

        /// <summary>
        /// Applies a successful removal to the cached membership and logs one success per member.
        /// Nothing is logged if the group has no cached membership, even when non-eligible members
        /// are recorded.
        /// </summary>
        internal void RemoveNotEligibleMembers(string groupId) {
            if (NotEligibleMembers.TryGetValue(groupId, out Dictionary<string, PSObject> notEligible)) {
                if (CurrentMembers.TryGetValue(groupId, out Dictionary<string, PSObject> current)) {
                    foreach (KeyValuePair<string, PSObject> kvp in notEligible) {
                        // Remove is a no-op for ids absent from the current map, but the success
                        // entry is still written.
                        current.Remove(kvp.Key);

                        AuditLog.MemberRemoved(status: RgAuditItemStatus.Success, target: GetTargetObject(groupId)?.Name(),
                        memberName: kvp.Value.Name());
                    }
                }
            }
        }

        /// <summary>
        /// Writes one failure entry per recorded non-eligible member, all sharing the same error.
        /// Cached membership is left unchanged.
        /// </summary>
        internal void RemoveNotEligibleMembersFailed(string groupId, string error) {
            if (NotEligibleMembers.TryGetValue(groupId, out Dictionary<string, PSObject> notEligible)) {
                foreach (KeyValuePair<string, PSObject> kvp in notEligible) {
                    AuditLog.MemberRemoved(status: RgAuditItemStatus.Failure, target: GetTargetObject(groupId)?.Name(),
                        memberName: kvp.Value.Name(), error: error);
                }
            }
        }

        /// <summary>
        /// Records a member as non-eligible under its remapped id. The violation is audited only in
        /// LogOnly mode, which is also the mode used when the rule has no restriction settings.
        /// Other modes rely on the removal result being logged later.
        /// </summary>
        internal void AddNotEligibleMember(string groupId, string memberId, PSObject member) {
            if (!NotEligibleMembers.TryGetValue(groupId, out Dictionary<string, PSObject> notEligibleMembers)) {
                NotEligibleMembers[groupId] =
                    notEligibleMembers = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);
            }

            string targetId = RgUtils.RemapMemberId(TargetSystem, memberId, member);
            notEligibleMembers[targetId] = member;

            NonEligibleMemberAction action = Rule.RestrictionSettings?.NonEligibleMemberAction ??
                                             NonEligibleMemberAction.ReportOnly;
            if (action == NonEligibleMemberAction.ReportOnly) {
                PSObject group = GetTargetObject(groupId);
                AuditLog.AddAuditItem(type: RgAuditItemType.NotEligibleMemberFound,
                status: RgAuditItemStatus.Violation, target: group?.Name(), memberName: member.Name(),
                errorMessage: Resource.RgAuditMessageNonEligibleMemberIdentitifed);
            }
        }

        internal void AddCanceledScheduledWi(WorkItem wi) {
            CanceledScheduledWorkItems.Add(wi);
        }

        internal void AddCanceledApprovalWi(WorkItem wi) {
            CanceledApprovalWorkItems.Add(wi);
        }

        internal void AddCreatedWi(WorkItem wi) {
            CreatedWorkItems.Add(wi);
        }

        internal void LogGroupCleanup(string target) {
            AuditLog.GroupCleanup(status: RgAuditItemStatus.Success, target: target);
        }

        /// <summary>
        /// Only approval and membership-modification work items are audited; other types produce no
        /// entry.
        /// </summary>
        internal void LogSuccessCancellation(WorkItem wi, string message = null) {
            if (wi.Type == (long)WorkItemType.ApprovalRequest) {
                AuditLog.ApprovalCancelled(status: RgAuditItemStatus.Success,
                target: wi.GetAdTargetObjectInformation()?.text,
                workItemId: wi.Id, message: message);
            } else if (wi.Type == (long)WorkItemType.MembershipModification) {
                AuditLog.TgmCancelled(status: RgAuditItemStatus.Success,
                target: wi.GetAdTargetObjectInformation()?.text,
                memberName: wi.GetScheduledOperation()?.Member?.text,
                workItemId: wi.Id, message: message);
            }
        }

        /// <summary>
        /// Mirrors LogSuccessCancellation with a failure status. Other work item types are not
        /// logged.
        /// </summary>
        internal void LogFailedCancellation(WorkItem wi, string message) {
            if (wi.Type == (long)WorkItemType.ApprovalRequest) {
                AuditLog.ApprovalCancelled(status: RgAuditItemStatus.Failure,
                target: wi.GetAdTargetObjectInformation()?.text,
                workItemId: wi.Id, message: message);
            } else if (wi.Type == (long)WorkItemType.MembershipModification) {
                AuditLog.TgmCancelled(status: RgAuditItemStatus.Failure,
                target: wi.GetAdTargetObjectInformation()?.text,
                memberName: wi.GetScheduledOperation()?.Member?.text,
                workItemId: wi.Id, message: message);
            }
        }

        internal void LogSuccessRemoveScheduled(WorkItem wi, string message = null) {
            AuditLog.MemberRemoveScheduled(status: RgAuditItemStatus.Success,
                target: wi.GetAdTargetObjectInformation()?.text,
                memberName: wi.GetScheduledOperation()?.Member?.text,
                workItemId: wi.Id, message: message);
        }

        internal void LogFailedRemoveScheduled(WorkItem wi, string message) {
            AuditLog.MemberRemoveScheduled(status: RgAuditItemStatus.Failure,
                target: wi.GetAdTargetObjectInformation()?.text,
                memberName: wi.GetScheduledOperation()?.Member?.text,
                workItemId: wi.Id, message: message);
        }

        internal void LogMemberCountViolation(string target, string message) {
            AuditLog.AddAuditItem(type: RgAuditItemType.MemberCountViolation, status: RgAuditItemStatus.Violation,
                target: target, memberName: null, workItemId: null, errorMessage: message);
        }

        internal void LogAddNewGroup(PSObject target) {
            AuditLog.NewGroup(status: RgAuditItemStatus.Success, target: target?.Name());
        }

        internal void LogAddNewGroupFailed(PSObject target, string message) {
            AuditLog.NewGroup(status: RgAuditItemStatus.Failure, target: target?.Name(), message: message);
        }

        internal void LogPublishGroup(PSObject target) {
            AuditLog.PublishGroup(status: RgAuditItemStatus.Success, target: target?.Name());
        }

        internal void LogPublishGroupFailed(PSObject target, string message) {
            AuditLog.PublishGroup(status: RgAuditItemStatus.Failure, target: target?.Name(), message: message);
        }

        internal void LogUnPublishGroup(PSObject target) {
            AuditLog.UnpublishGroup(status: RgAuditItemStatus.Success, target: target?.Name());
        }

        internal void LogUnPublishGroup(string targetName) {
            AuditLog.UnpublishGroup(status: RgAuditItemStatus.Success, target: targetName);
        }

        internal void LogUnPublishGroupFailed(PSObject target, string message) {
            AuditLog.UnpublishGroup(status: RgAuditItemStatus.Failure, target: target?.Name(), message: message);
        }

        /// <summary>
        /// Get-only, so one audit log collects every entry for the lifetime of this context.
        /// </summary>
        internal RestrictedGroupAuditLog AuditLog { get; } = new RestrictedGroupAuditLog();
        internal Dictionary<string, PSObject> AllGroups { get; set; } = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cached re-map is used if target system if O365 only. 
        /// The map store Object ID [KEY] and Object GUID[VALUE]
        /// the reason of re-mapping is that Exchange Online extensionattr1 multi-valued attribute 
        /// works as intersection between different object and Object ID is the same for different objects
        /// </summary>
        internal Dictionary<string, string> GroupsIdRemap { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reversed mapping of GroupsIdRemap
        /// </summary>
        internal Dictionary<string, string> GroupsIdRemapReverse { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by the original group id; GetGroupsToProcess converts the keys through
        /// GroupsIdRemapReverse.
        /// </summary>
        internal Dictionary<string, PSObject> GroupsToProcess { get; } = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, PSObject> GroupsToMarkByRule { get; } = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, PSObject> GroupsToPublish { get; } = new Dictionary<string, PSObject>(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> GroupsNotInScopeToUnPublish { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, bool> MarkedGroups { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        internal Dictionary<string, List<VaData>> AllObjectsWithVa { get; set; } = new Dictionary<string, List<VaData>>(StringComparer.OrdinalIgnoreCase);
        // map group id->(map member id->work items)
        internal Dictionary<string, Dictionary<string, List<WorkItem>>> AllWorkitems { get; set; } = new Dictionary<string, Dictionary<string, List<WorkItem>>>(StringComparer.OrdinalIgnoreCase);

        internal HashSet<string> GroupsNotInScope { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, Dictionary<string, PSObject>> NotEligibleMembers { get; } = new Dictionary<string, Dictionary<string, PSObject>>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, Dictionary<string, ScheduledOperationMemberData>> NotEligibleFutureMembers { get; } = new Dictionary<string, Dictionary<string, ScheduledOperationMemberData>>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, Dictionary<string, PSObject>> CurrentMembers { get; } = new Dictionary<string, Dictionary<string, PSObject>>(StringComparer.OrdinalIgnoreCase);

        internal Dictionary<string, int> ObjectWithMemberCountViolation { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal List<WorkItem> CanceledScheduledWorkItems { get; } = new List<WorkItem>();
        internal List<WorkItem> CanceledApprovalWorkItems { get; } = new List<WorkItem>();
        internal List<WorkItem> CreatedWorkItems { get; } = new List<WorkItem>();
    }
}
