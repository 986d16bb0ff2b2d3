/*
 * Builds and cancels work items for time-bound group membership. NewRemoveWorkitem turns a group
 * and a member into a Scheduled RemoveMember work item that expires after the rule's MaxPeriod
 * hours. The two cancel methods change the given items in place to a cancelled state, fill in the
 * update fields, and return the same sequence. SetCancelledByReason then overwrites the comment on
 * items that were cancelled because a newer work item replaced them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Groups {
    internal static class TgmWorkitemActions {

        /// <summary>
        /// The group's display name falls back to its name property when the display name is blank
        /// or whitespace.
        /// </summary>
        internal static WorkItem NewRemoveWorkitem(PSGroupPolicyRule groupRule, VaSystemEnum targetSystem,
            PSObject groupObject, PSObject memberObject) {
            string groupId = RgUtils.GetObjectId(groupObject, targetSystem);
            string dispayName = groupObject.GetPropValueAsString("displayName");

            if (string.IsNullOrWhiteSpace(dispayName)) {
                dispayName = groupObject.GetPropValueAsString("name");
            }

            string groupName = dispayName;

            // AD targets carry the id as objectGuid, and other systems carry it as id; the chosen
            // object is serialized into TargetObject.
            object target = targetSystem == VaSystemEnum.AD ?
                 (object) new WorkItemADTargetObjectInfo {
                    objectGuid = groupId,
                    mail = groupObject.GetPropValueAsString("mail"),
                    text = dispayName,
                    type = groupObject.GetGraphObjectType("CGraphType")
                }
                :
            new WorkItemOfficeTargetObjectInfo {
                id = groupId,
                mail = groupObject.GetPropValueAsString("mail"),
                text = dispayName,
                type = groupObject.GetGraphObjectType("CGraphType")
            };

            // calculate expiration date 
            int? maxPeriod = groupRule.RestrictionSettings?.MaxPeriod;
            // This is the same rule as TgmWorkitemHelpers.IsUnlimitedExpiration. A MaxPeriod of 24
            // gives an expiration of UTC now plus 24 hours, while null, 0 or a negative value
            // gives no date at all.
            bool unlimitedExpiration = maxPeriod == null || maxPeriod.Value <= 0;
            DateTime? expiration = unlimitedExpiration ?
                (DateTime?) null
                :
                DateTime.UtcNow.AddHours(maxPeriod.Value);

            // The member id follows the same ObjectGuid-or-ObjectId rule as the group id.
            string memberId = RgUtils.GetObjectId(memberObject, targetSystem);
            ScheduleOperationInfo scheduledOpInfo = new ScheduleOperationInfo {
                Type = ScheduledOperationType.RemoveMember,
                Date = expiration,
                Member = targetSystem == VaSystemEnum.AD ? memberObject.ToScheduledOperationADMemberData(memberId) :
                memberObject.ToScheduledOperationO365MemberData(memberId)
            };


            // The expiration is converted to local time to match the local CreationTimestamp,
            // while the scheduled operation keeps the UTC date. With no limit, ExpirationTimestamp
            // becomes DateTime.MaxValue. The search fields hold the ids with braces and hyphens
            // removed.
            WorkItem workitem = new WorkItem {
                Type = (long)WorkItemTypeEnum.TimeBoundGroupMembershipRemoval,
                State = (long)WorkItemStateEnum.Scheduled,
                Payload = null,
                Title = string.Format(Resource.ScheduleWorkItemTitle, groupName),
                CreationTimestamp = DateTime.Now,
                ExpirationTimestamp = expiration == null ? DateTime.MaxValue : expiration.Value.ToLocalTime(),
                AssignedTo = null,
                AssignedToSearch = null,
                TargetObject = JsonConvert.SerializeObject(target),
                Initiator = RgUtils.GetServiceInititatorString(),
                InitiatorSearch = null,
                AllParticipants = null,
                CreatedByRule = groupRule.RuleId.ToString(),
                CreationComment = null,
                LastUpdateTimestamp = null,
                LastUpdatedByPerson = null,
                LastUpdatedByRule = null,
                LastUpdateComment = null,
                TargetObjectSearch = RgUtils.PrepareIdForSearch(groupId),
                ScheduledOperation = JsonConvert.SerializeObject(scheduledOpInfo),
                MemberSearch = RgUtils.PrepareIdForSearch(memberId),
                ApprovalWorkItemId = null,
                RelatedRuleId = groupRule.RuleId
            };

            return workitem;
        }

        /// <summary>
        /// A null input gives an empty array. Otherwise each item is changed in place, and the same
        /// sequence object is returned to the caller.
        /// </summary>
        internal static IEnumerable<WorkItem> CancelTgmWorkitems(
            IEnumerable<WorkItem> workitems, string ruleId, string initiator) {
            if (workitems == null) {
                return new WorkItem[0];
            }
            foreach (WorkItem workitem in workitems) {
                PolicyManagerWindowsService.GetLog().Info("CancelTgmWorkitems Scheduled WorkItem to cancel: '{0}' Current state: '{1}'", workitem.Id, workitem.State);
                workitem.State = (long)WorkItemStateEnum.ScheduledOpCancelled;
                workitem.LastUpdatedByRule = ruleId;
                workitem.LastUpdatedByPerson = initiator;
                // The target text is read from the item's target object information and is null
                // when that information is missing.
                workitem.LastUpdateComment = string.Format(Resource.TgmWorkitemCancellationReasonMemberRemoved, workitem.GetAdTargetObjectInformation()?.text);
            }

            return workitems;
        }

        /// <summary>
        /// Same in-place pattern as CancelTgmWorkitems, but with the approval-cancelled state and a
        /// comment supplied by the caller.
        /// </summary>
        internal static IEnumerable<WorkItem> CancelApprovalWorkitems(
            IEnumerable<WorkItem> workitems, string reason, string ruleId, string initiator) {
            if (workitems == null) {
                return new WorkItem[0];
            }
            foreach (WorkItem workitem in workitems) {
                PolicyManagerWindowsService.GetLog().Info("CancelApprovalWorkitems Approval WorkItem to cancel: '{0}' Current state: '{1}'", workitem.Id, workitem.State);
                workitem.State = (long)WorkItemStateEnum.ApprovalCancelled;
                workitem.LastUpdatedByRule = ruleId;
                workitem.LastUpdatedByPerson = initiator;
                workitem.LastUpdateComment = reason;
            }
            return workitems;
        }

        /// <summary>
        /// For each replacing work item key, every cancelled item whose Id is in that key's list
        /// gets a comment naming the key's Id. For example, {item 50: [12, 13]} makes the comments
        /// of items 12 and 13 refer to 50. This must run after the cancel methods, which write
        /// LastUpdateComment themselves. An item listed under several keys keeps the comment of the
        /// last key in enumeration order.
        /// </summary>
        internal static void SetCancelledByReason(Dictionary<WorkItem, List<long>> cancelledBy,
            IEnumerable<WorkItem> cancelledWorkitems) {
            if (cancelledWorkitems == null || cancelledBy == null) {
                return;
            }

            foreach (KeyValuePair<WorkItem, List<long>> kvp in cancelledBy) {
                // ToList takes a snapshot of the matches before their comments are written.
                foreach (WorkItem wi in cancelledWorkitems.Where(a => kvp.Value.Contains(a.Id)).ToList()) {
                    wi.LastUpdateComment = string.Format(Resource.TgmWorkitemCancellationReasonNewRequestSubmitted,
                        kvp.Key.Id);
                }
            }
        }
    }
}
