/*
 * Applies one restricted group rule to directory groups and to the work items that the rule owns.
 * ProcessGroup handles scope: it either tears everything down for a deactivated rule, or sorts
 * groups into three sets on the shared RestrictedGroupContext: groups to mark, groups to publish
 * or unpublish, and groups to clean up. It then writes those changes through DbManager and
 * PimHelpers. The Enforce methods cancel or create time-bound membership work items, or record
 * member-count violations. The cancelled and created items collect on the context, and
 * ProcessNotification and ProcessWorkitemChangeHistory later send them to PowerShell commands on
 * the context's shared shell.
 */
using Cyverex.PolicyManager.Groups;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Text;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Has no state of its own apart from two read-only state arrays. All per-run data lives in the
    /// RestrictedGroupContext passed to each method, so the order in which a caller runs the
    /// methods decides what each one sees.
    /// </summary>
    internal static class RestrictedGroupEngine
    {
        /// <summary>
        /// States in which a removal is still pending. EnforceMembershipExpiration uses them to
        /// check whether a member already has a live removal work item.
        /// </summary>
        private static readonly WorkItemStateEnum[] ScheduledOpActiveStates = new[] { WorkItemStateEnum.ApprovalPending, WorkItemStateEnum.Scheduled, WorkItemStateEnum.ApprovalApprovedScheduled };

        /// <summary>
        /// Extends ScheduledOpActiveStates with ApprovalApprovedReady and ExecutionFailure. Every
        /// cancellation query uses this wider set, so failed executions are found as well.
        /// </summary>
        private static readonly WorkItemStateEnum[] AllActiveStates = new[] { WorkItemStateEnum.ApprovalPending, WorkItemStateEnum.Scheduled, WorkItemStateEnum.ApprovalApprovedScheduled, WorkItemStateEnum.ApprovalApprovedReady, WorkItemStateEnum.ExecutionFailure };

        /// <summary>
        /// Chooses which kinds of work item CancelWorkItems cancels. Approval covers addition items
        /// and ScheduledOp covers removal items.
        /// </summary>
        [Flags]
        private enum WorkItemToCancel
        {
            Approval = 0x1,
            ScheduledOp = 0x2,
            /// <summary>
            /// ~0 sets every bit, so HasFlag returns true for both Approval and ScheduledOp.
            /// </summary>
            All = ~0x0,
        }

        /// <summary>
        /// Throws when expiration is Limited or Unlimited but MaxPeriod is null, zero or negative.
        /// For any other expiration setting, or when RestrictionSettings is null, it returns
        /// without checking.
        /// </summary>
        internal static void ValidateConfiguration(PSGroupPolicyRule groupRule)
        {
            // Need to have defined limit in order to run enforcement routine
            if (groupRule.RestrictionSettings?.MembershipExpiration == MembershipExpiration.Limited ||
                groupRule.RestrictionSettings?.MembershipExpiration == MembershipExpiration.Unlimited)
            {
                // The negated comparison also catches a null MaxPeriod: null > 0 is false, so the
                // condition becomes true and the method throws.
                if (!(groupRule.RestrictionSettings?.MaxPeriod > 0))
                {
                    throw new ApplicationException(Resource.RgInvalidMembershipExpirationLimit);
                }
            }
        }

        /// <summary>
        /// Entry point for scope processing. Both arguments are required, and a null argument
        /// throws before anything is logged or changed.
        /// </summary>
        internal static void ProcessGroup(RestrictedGroupContext context, DbManager dbManager)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (dbManager == null)
            {
                throw new ArgumentNullException("dbManager");
            }

            PolicyManagerWindowsService.GetLog().Trace("ProcessGroup>>");

            if (context.Rule.Deactivated)
            {
                // A deactivated rule skips the scope evaluation entirely and only undoes what it
                // had set up earlier.
                DeactiveGroups(context, dbManager);
            }
            else
            {
                // The order matters. ProcessScopedGroups fills GroupsToMarkByRule, GroupsToPublish
                // and GroupsNotInScope. UpdateScopedGroups then writes the first two sets, and
                // CleanupGroupsNotInScope clears the third.
                ProcessScopedGroups(context, dbManager);
                UpdateScopedGroups(context, dbManager);
                CleanupGroupsNotInScope(context, dbManager);
            }

            PolicyManagerWindowsService.GetLog().Trace("ProcessGroup<<");
        }

        /// <summary>
        /// Does nothing unless NonEligibleMemberAction is Cancel. It cancels only removal work
        /// items (ScheduledOp) for members listed as not eligible in this group. Current members
        /// are found with a database query, and future members are looked up in the preloaded
        /// context.AllWorkitems.
        /// </summary>
        internal static void EnforceMembersEligibility(RestrictedGroupContext context, string groupId, DbManager dbManager)
        {
            PolicyManagerWindowsService.GetLog().Trace("EnforceMembersEligibility>>");

            // Current active members - cancel scheduled operations for current members
            if (context.Rule.RestrictionSettings?.NonEligibleMemberAction == NonEligibleMemberAction.Cancel)
            {
                // The result may be null when the group has no preloaded work items. In that case
                // the future-member pass is skipped.
                context.AllWorkitems.TryGetValue(groupId, out var groupWorkItems);

                // N.B. All work items target object and workitems must be keyed with group (object) GUID
                if (context.NotEligibleMembers.TryGetValue(groupId, out var members))
                {
                    // Queries the database once per member. Each query is limited to this rule,
                    // this group and that member's normalized object id.
                    foreach (var member in members)
                    {
                        // Search only for active scheduled op (remove) by using id of this restricted group rule only 
                        var workItemSearchQuery = new WorkItemSearchQuery()
                        {
                            Search = context.Rule.RuleId.ToString(),
                            TargetObjectSearch = RgUtils.PrepareIdForSearch(groupId),
                            Limit = int.MaxValue,
                            ByRestrictedRule = true,
                            MemberSearch = RgUtils.PrepareIdForSearch(RgUtils.GetObjectId(member.Value, context.TargetSystem))
                        };
                        // A failure for one member is logged, and the loop moves on to the
                        // remaining members.
                        try
                        {
                            var currentWorkItems = dbManager.GetWorkItems(workItemSearchQuery);
                            PolicyManagerWindowsService.GetLog().Trace("EnforceMembersEligibility Group: '{0}' Member: '{1}' Found workitems: '{2}'", groupId, member.Key, currentWorkItems.Count);
                            CancelWorkItems(context, dbManager, currentWorkItems, context.Rule.RuleId, WorkItemToCancel.ScheduledOp);
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Warn(ex, "EnforceMembersEligibility Failed.");
                        }
                    }
                }

                // Future members - cancel active work items of these members whenever they exist
                if (groupWorkItems != null && context.NotEligibleFutureMembers.TryGetValue(groupId, out var notEligibleFutureMembers))
                {
                    // Future members are matched by member.Key against the preloaded per-group
                    // work-item map. No database query is needed here.
                    foreach (var member in notEligibleFutureMembers)
                    {
                        if (groupWorkItems.TryGetValue(member.Key, out var workItems) && workItems != null)
                        {
                            try
                            {
                                PolicyManagerWindowsService.GetLog().Trace("EnforceMembersEligibility Group: '{0}' Member: '{1}' Found workitems: '{2}'", groupId, member.Key, workItems.Count);
                                CancelWorkItems(context, dbManager, workItems, context.Rule.RuleId, WorkItemToCancel.ScheduledOp);
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Warn(ex, "EnforceMembersEligibility Failed.");
                            }
                        }
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("EnforceMembersEligibility<<");
        }

        /// <summary>
        /// Creates a removal work item for every current member that has no live removal yet. This
        /// runs only when expiration is Limited and MaxPeriod is positive, and it returns early for
        /// a deactivated rule.
        /// </summary>
        internal static void EnforceMembershipExpiration(RestrictedGroupContext context, DbManager dbManager)
        {
            PolicyManagerWindowsService.GetLog().Trace("EnforceMembershipExpiration>>");

            if (context.Rule.Deactivated)
            {
                PolicyManagerWindowsService.GetLog().Trace("EnforceMembershipExpiration Rule is deactivated.");
                return;
            }

            if (context.Rule.RestrictionSettings?.MembershipExpiration == MembershipExpiration.Limited)
            {
                if (context.Rule.RestrictionSettings?.MaxPeriod > 0)
                {
                    List<WorkItem> workItems = null;
                    try
                    {
                        // Loads the rule's work items in ScheduledOpActiveStates. If the load
                        // throws, workItems stays null and this run creates no work items.
                        workItems = GetAllWorkItems(dbManager, context.Rule.RuleId, ScheduledOpActiveStates);
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Warn(ex, "EnforceMembershipExpiration Failed.");
                    }

                    if (workItems != null)
                    {
                        var removeWorkitems = new List<WorkItem>();

                        // Keys are TargetObjectSearch and then MemberSearch. The group and member
                        // ids below therefore go through the same PrepareIdForSearch normalization
                        // before each lookup.
                        var activeWorkitemMap = BuildWorkItemByTargetMap(workItems);
                        foreach (var grp in context.CurrentMembers)
                        {
                            // If the group has no active work items, an empty map is used, so
                            // every member of that group gets a new removal item.
                            var groupWorkItemMap = activeWorkitemMap.TryGetValue(RgUtils.PrepareIdForSearch(grp.Key), out var groupMembers)
                                ? groupMembers
                                : new Dictionary<string, List<WorkItem>>(StringComparer.OrdinalIgnoreCase);

                            foreach (var mbr in grp.Value)
                            {
                                var memberKey = RgUtils.PrepareIdForSearch(mbr.Key);
                                groupWorkItemMap.TryGetValue(memberKey, out var groupMemberActiveWi);

                                // Skips members that already have a pending removal, so repeated
                                // runs do not create a second removal for the same member.
                                if (TgmWorkitemHelpers.HasActiveRemoveWorkitem(groupMemberActiveWi))
                                {
                                    continue;
                                }

                                PSObject targetGrp = null;
                                // A removal can only be built from the group's PSObject. Groups
                                // missing from AllGroups are traced and skipped.
                                if (context.AllGroups.TryGetValue(grp.Key, out targetGrp))
                                {
                                    var removeWi = TgmWorkitemActions.NewRemoveWorkitem(context.Rule, context.TargetSystem, targetGrp, mbr.Value);
                                    removeWorkitems.Add(removeWi);
                                    continue;
                                }

                                PolicyManagerWindowsService.GetLog().Trace("EnforceMembershipExpiration Target group not found in context. '{0}'", grp.Key);
                            }
                        }

                        // Items are built first and saved afterwards, one at a time. If one save
                        // fails, it is logged as a failed removal and does not stop the others.
                        foreach (var wi in removeWorkitems)
                        {
                            try
                            {
                                // The id returned by the database is stored on the item before the
                                // item is added to CreatedWorkItems. Notification and history
                                // later read it from there.
                                wi.Id = dbManager.AddWorkItem(wi);
                                context.AddCreatedWi(wi);
                                context.LogSuccessRemoveScheduled(wi);
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace($"{nameof(EnforceMembershipExpiration)} Failed to create workitem: '{{0}}' Error: {{1}}", wi.Id, ex);
                                context.LogFailedRemoveScheduled(wi, ex.Message);
                            }
                        }
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("EnforceMembershipExpiration<<");
        }

        /// <summary>
        /// Only detects violations and changes no membership. A null, zero or negative
        /// MaxMembersCount turns the check off.
        /// </summary>
        internal static void EnforceMaxMembers(RestrictedGroupContext context, DbManager dbManager)
        {
            PolicyManagerWindowsService.GetLog().Trace("EnforceMaxMembers>>");

            if (context.Rule.Deactivated)
            {
                PolicyManagerWindowsService.GetLog().Trace("EnforceMaxMembers Rule is deactivated.");
                return;
            }

            int? maxMembersCount = context.Rule.RestrictionSettings?.MaxMembersCount;
            if (maxMembersCount != null && maxMembersCount.Value > 0)
            {
                foreach (var grp in context.CurrentMembers)
                {
                    // The check is strictly greater than the limit. With a limit of 5, a group
                    // with 5 members passes, while a group with 7 is recorded as 7 and audited
                    // with 7 and 5.
                    if (grp.Value.Count > maxMembersCount)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("EnforceMaxMembers Group: '{0}' with member count violation. Current members: '{1}' limit: '{2}'", grp.Key, grp.Value.Count, maxMembersCount);
                        context.ObjectWithMemberCountViolation[grp.Key] = grp.Value.Count;
                        // GetTargetObject may return null. In that case a null name is passed to
                        // the audit log.
                        context.LogMemberCountViolation(context.GetTargetObject(grp.Key)?.Name(), string.Format(Resource.RgAuditMessageMembershipLimitViolation, grp.Value.Count, maxMembersCount.Value));
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("EnforceMaxMembers<<");
        }

        /// <summary>
        /// Sends one notification batch covering all cancelled approvals, cancelled removals and
        /// created work items collected on the context during this run.
        /// </summary>
        internal static void ProcessNotification(RestrictedGroupContext context, DbManager dbManager)
        {
            PolicyManagerWindowsService.GetLog().Trace("ProcessNotification>>");

            var cwis = new List<WorkItem>();
            cwis.AddRange(context.CanceledApprovalWorkItems);
            cwis.AddRange(context.CanceledScheduledWorkItems);
            cwis.AddRange(context.CreatedWorkItems);
            var customData = new Hashtable();
            var initiator = RgUtils.GetServiceInititator();

            var workItemStates = new Hashtable();
            // Builds a lookup from numeric state id to state value for the notification command.
            // long.Parse runs outside the try block, so a non-numeric id throws out of this
            // method.
            foreach (var st in dbManager.GetWorkItemState())
            {
                workItemStates[long.Parse(st.Id)] = st.Val;
            }

            // The shell is shared across calls. Clearing its commands and error stream keeps
            // earlier commands from running again and keeps old errors out of this call.
            context.Shell.Commands.Clear();
            context.Shell.Streams.Error?.Clear();
            // Arguments are positional, in this order: work items, initiator, state map, and an
            // empty custom-data table.
            context.Shell.AddCommand("TgmSendTgmNotification").AddArgument(cwis).AddArgument(initiator).AddArgument(workItemStates).AddArgument(customData);

            try
            {
                // Only exceptions are caught. Errors that the command writes to the error stream
                // are not examined here.
                context.Shell.Invoke();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Warn(ex, "ProcessNotification failed.");
            }

            PolicyManagerWindowsService.GetLog().Trace("ProcessNotification<<");
        }

        /// <summary>
        /// Writes change-history entries in two separate batches, first for cancelled work items
        /// and then for created ones. A failure in the first batch does not stop the second.
        /// </summary>
        internal static void ProcessWorkitemChangeHistory(RestrictedGroupContext context, DbManager dbManager, ExecutionOperationContextInfo opContext)
        {
            PolicyManagerWindowsService.GetLog().Trace("ProcessWorkitemChangeHistory>>");

            var workItemStates = new Hashtable();
            foreach (var st in dbManager.GetWorkItemState())
            {
                workItemStates[long.Parse(st.Id)] = st.Val;
            }

            var workItemTypes = new Hashtable();
            foreach (var st in dbManager.GetWorkItemType())
            {
                workItemTypes[long.Parse(st.Id)] = st.Val;
            }

            context.Shell.Commands.Clear();
            context.Shell.Streams.Error?.Clear();
            // These values are stored as runspace session variables under the given names. That
            // makes them available to the commands invoked afterwards on this shell.
            context.Shell.Runspace.SessionStateProxy.SetVariable("WorkItemStates", workItemStates);
            context.Shell.Runspace.SessionStateProxy.SetVariable("WorkItemTypes", workItemTypes);
            context.Shell.Runspace.SessionStateProxy.SetVariable("IntRuleID", context.Rule.RuleId.ToString());
            context.Shell.Runspace.SessionStateProxy.SetVariable("CHExecutionOperationContext", opContext);

            var cwis = new List<WorkItem>();
            cwis.AddRange(context.CanceledApprovalWorkItems);
            cwis.AddRange(context.CanceledScheduledWorkItems);

            context.Shell.AddCommand("WriteCancelWorkitemCHBatch").AddParameter("wis", cwis).AddParameter("additionalProperties", null);

            try
            {
                context.Shell.Invoke();
                // Non-terminating errors are turned into a single exception holding every error
                // line. They are then logged by the same catch block as thrown errors.
                if (context.Shell.Streams.Error != null && context.Shell.Streams.Error.Count > 0)
                {
                    var errSb = new StringBuilder();
                    foreach (var err in context.Shell.Streams.Error)
                    {
                        errSb.AppendLine(err.ToString());
                    }

                    throw new Exception(errSb.ToString());
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Warn(ex, "ProcessWorkitemChangeHistory (1) failed.");
            }

            // Resets the shell so the cancel batch, and its errors, are not repeated or
            // re-reported during the creation batch.
            context.Shell.Commands.Clear();
            context.Shell.Streams.Error?.Clear();

            // Log WorkitemCreation histry entry
            cwis = new List<WorkItem>();
            cwis.AddRange(context.CreatedWorkItems);

            context.Shell.AddCommand("WriteCreateWorkitemCHBatch").AddParameter("wis", cwis).AddParameter("changedProperties", null).AddParameter("additionalProperties", null);
            try
            {
                context.Shell.Invoke();
                if (context.Shell.Streams.Error != null && context.Shell.Streams.Error.Count > 0)
                {
                    var errSb = new StringBuilder();
                    foreach (var err in context.Shell.Streams.Error)
                    {
                        errSb.AppendLine(err.ToString());
                    }

                    throw new Exception(errSb.ToString());
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Warn(ex, "ProcessWorkitemChangeHistory (2) failed.");
            }

            PolicyManagerWindowsService.GetLog().Trace("ProcessWorkitemChangeHistory<<");
        }

        /// <summary>
        /// Cancels all of the rule's active work items and clears the rule-id and published
        /// attributes from every group the rule has marked. It then audits each cleanup. Groups
        /// whose MarkedGroups value is true are also audited as unpublished.
        /// </summary>
        private static void DeactiveGroups(RestrictedGroupContext context, DbManager dbManager)
        {
            PolicyManagerWindowsService.GetLog().Trace("DeactiveGroups>>");

            // Cancell all work items that are not in final state 
            CancelAllWorkItems(context, dbManager, context.Rule.RuleId);

            // Cleanup virtual attributes
            ClearVirtualAttributes(dbManager, context.MarkedGroups.Keys);

            foreach (var grp in context.MarkedGroups)
            {
                // Cleanup
                context.LogGroupCleanup(grp.Key);

                if (grp.Value == true)
                {
                    // The PSObject is preferred so the audit can show the group's details. When
                    // the group is not loaded, the audit falls back to the bare id.
                    if (context.AllGroups.TryGetValue(grp.Key, out PSObject targetObject) && targetObject != null)
                    {
                        context.LogUnPublishGroup(targetObject);
                    }
                    else
                    {
                        context.LogUnPublishGroup(grp.Key);
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("DeactiveGroups<<");
            return;
        }

        /// <summary>
        /// Sorts groups by their virtual attributes and this rule's scope. Its results are written
        /// later by UpdateScopedGroups and CleanupGroupsNotInScope.
        /// </summary>
        private static void ProcessScopedGroups(RestrictedGroupContext context, DbManager dbManager)
        {
            PolicyManagerWindowsService.GetLog().Trace($"{nameof(ProcessScopedGroups)}>> Rule: {context.Rule.RuleId}");

            foreach (var obj in context.AllObjectsWithVa)
            {
                // Only objects that carry a restricted rule id take part in this first pass.
                if (RgUtils.TryGetRestrictedRuleId(obj.Key, obj.Value, out var ruleId))
                {
                    PSObject evaluatedObject = null;
                    context.AllGroups.TryGetValue(obj.Key, out evaluatedObject);

                    // A group found in AllGroups is in scope. If another rule owns it, the group
                    // is recorded as a conflict and this pass does nothing more with it.
                    if (evaluatedObject != null)
                    {
                        // Object is assigned to the different rule - conflicting rules conditions
                        if (ruleId != context.Rule.RuleId)
                        {
                            context.AddObjectManagedByOtherRule(obj.Key);
                            PolicyManagerWindowsService.GetLog().Warn("ProcessScopedGroups Object: '{0}' is managed by other rule: '{1}'", obj.Key, ruleId);
                        }

                        // Object is assigned to the same rule or different rule - continue with processing it
                        continue;
                    }

                    // Object is not in the scope - check if object is associated with this rule in this case we need to cleaup object
                    if (ruleId == context.Rule.RuleId)
                    {
                        context.AddGroupNotInScope(obj.Key);
                        PolicyManagerWindowsService.GetLog().Warn("ProcessScopedGroups Object is no more in the scope (cleanup): '{0}'", obj.Key);
                        var isPublished = RgUtils.GetIsPublished(obj.Value);
                        if (!context.GroupsNotInScopeToUnPublish.Contains(obj.Key) && isPublished)
                        {
                            context.GroupsNotInScopeToUnPublish.Add(obj.Key);
                        }
                    }
                }
            }

            // In case of target system = ActiveDirectory remove all dynamic and synced groups
            if (context.TargetSystem == VaSystemEnum.AD)
            {
                // Runs before the second pass so that synced and dynamic-membership groups are
                // already excluded and added to GroupsNotInScope.
                ExcludeGroupsFromScope(context);
            }

            foreach (var obj in context.GroupsToProcess)
            {
                // Stays Guid.Empty when the group has no virtual-attribute entry. Such a group
                // counts as unpublished and unowned.
                Guid ruleId = Guid.Empty;
                bool isPublished = false;
                if (context.AllObjectsWithVa.TryGetValue(obj.Key, out var objectVa))
                {
                    RgUtils.TryGetRestrictedRuleId(obj.Key, objectVa, out ruleId);
                    isPublished = RgUtils.GetIsPublished(objectVa);
                }

                // Queues the group whenever its published flag differs from the rule's setting, in
                // either direction. For example, a published group under a rule with
                // PublishToSelfService false is queued and later unpublished.
                if (isPublished != context.Rule.PublishToSelfService)
                {
                    context.GroupsToPublish[obj.Key] = obj.Value;
                }

                // N.B. Touch only object that are not managed by any other rule
                if (ruleId == Guid.Empty)
                {
                    context.GroupsToMarkByRule[obj.Key] = obj.Value;
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("ProcessScopedGroups<<");
        }

        /// <summary>
        /// Moves synced and dynamic-membership groups from this rule's control into the
        /// not-in-scope set, and queues any that are published for unpublishing.
        /// </summary>
        private static void ExcludeGroupsFromScope(RestrictedGroupContext context)
        {
            PolicyManagerWindowsService.GetLog().Trace("ExcludeGroupsFromScope<<");

            var dynamicGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var syncedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var obj in context.GroupsToProcess)
            {
                var groupObj = obj.Value;
                // The synced test runs first. A group that is both synced and dynamic is therefore
                // excluded only through the synced path.
                if (groupObj.IsSyncedObject())
                {
                    if (PolicyManagerWindowsService.IsLoggingEnabled(out var log2))
                        PolicyManagerWindowsService.GetLog().Warn("ProcessScopedGroups Object: '{0}' is synced to on-premises (cleanup): '{1}'", obj.Key, obj.Value.Name());

                    dynamicGroups.Add(obj.Key);
                }
                else if (groupObj.IsDynamicMembershipGroup())
                {
                    if (PolicyManagerWindowsService.IsLoggingEnabled(out var log1))
                        PolicyManagerWindowsService.GetLog().Warn("ProcessScopedGroups Object: '{0}' has DynamicMembership (cleanup): '{1}'", obj.Key, obj.Value.Name());

                    syncedGroups.Add(obj.Key);
                }
            }

            // These ids end up in GroupsNotInScope. That means CleanupGroupsNotInScope clears
            // their attributes and cancels their work items.
            foreach (var objId in dynamicGroups)
            {
                context.ExcludeControlledGroupDueToSynced(objId);
                context.AddGroupNotInScope(objId);

                // All exclused groups which were published needs to be unpublished
                if (context.AllObjectsWithVa.TryGetValue(objId, out var vaData) && RgUtils.GetIsPublished(vaData))
                {
                    // The Contains check stops an id that ProcessScopedGroups already queued from
                    // being added twice.
                    if (!context.GroupsNotInScopeToUnPublish.Contains(objId))
                    {
                        context.GroupsNotInScopeToUnPublish.Add(objId);
                    }
                }
            }

            foreach (var objId in syncedGroups)
            {
                context.ExcludeControlledGroupDueToDunamicMembership(objId);
                context.AddGroupNotInScope(objId);

                // All exclused groups which were published needs to be unpublished
                if (context.AllObjectsWithVa.TryGetValue(objId, out var vaData) && RgUtils.GetIsPublished(vaData))
                {
                    if (!context.GroupsNotInScopeToUnPublish.Contains(objId))
                    {
                        context.GroupsNotInScopeToUnPublish.Add(objId);
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("ExcludeGroupsFromScope>>");
        }

        /// <summary>
        /// Clears the rule's attributes from out-of-scope groups, audits the unpublishing and
        /// cleanup, and cancels each group's active work items. An empty set results only in trace
        /// logging.
        /// </summary>
        private static void CleanupGroupsNotInScope(RestrictedGroupContext context, DbManager dbManager)
        {
            PolicyManagerWindowsService.GetLog().Trace("CleanupGroupsNotInScope>> Objects to cleanup: {0}", context.GroupsNotInScope.Count);

            if (context.GroupsNotInScope.Count > 0)
            {
                dbManager.ClearVirtualAttributes(context.GroupsNotInScope, new[] { "csvaRestrictedGroupRuleId", "csvaPublishedGroup" });

                foreach (var grpId in context.GroupsNotInScopeToUnPublish)
                {
                    var targetObject = context.AllGroups.TryGetValue(grpId, out var result) ? result : null;
                    // Uses the group's display name when it is loaded, and otherwise the raw id.
                    var name = targetObject?.Name() ?? grpId;
                    context.LogUnPublishGroup(name);
                }

                // N.B. this way we cancel all work items including execution items
                CancelWorkItemsForTargetObjects(context, dbManager, context.Rule.RuleId, context.GroupsNotInScope);
            }

            foreach (var grpId in context.GroupsNotInScope)
            {
                var targetObject = context.AllGroups.TryGetValue(grpId, out var result) ? result : null;
                var name = targetObject?.Name() ?? grpId;

                // Cleanup
                context.LogGroupCleanup(name);
            }

            PolicyManagerWindowsService.GetLog().Trace("CleanupGroupsNotInScope<<");
            return;
        }

        /// <summary>
        /// Writes the two pending changes in order: first the rule id on groups to mark, then the
        /// published flag on groups to publish. Each write is audited for every group, as a success
        /// or as a failure.
        /// </summary>
        private static void UpdateScopedGroups(RestrictedGroupContext context, DbManager dbManager)
        {
            // Process groups which have to be published 
            List<string> savedObjects = null;
            var success = true;
            string errorMsg = null;
            try
            {
                // We need to mark all groups - objects could be already processed by previous rules with publish = true 
                success = PimHelpers.SetRestrictedRuleId(dbManager, context.GroupsToMarkByRule.Keys, context.TargetSystem, context.Rule.RuleId, null, out savedObjects);
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                success = false;
            }

            // With commit on, all samples should be succesfuly processed or all samples are failed
            if (success)
            {
                foreach (var obj in context.GroupsToMarkByRule)
                {
                    context.LogAddNewGroup(obj.Value);
                }
            }
            else
            {
                // Something bad happen - partially commited, naive algdorithm - touch them one by one
                foreach (var obj in context.GroupsToMarkByRule)
                {
                    if (savedObjects != null && savedObjects.Contains(obj.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        context.LogAddNewGroup(obj.Value);
                        continue;
                    }

                    context.LogAddNewGroupFailed(obj.Value, errorMsg);
                }
            }

            try
            {
                // Only the published flag is written, set to the rule's PublishToSelfService
                // value. GroupsToPublish holds exactly the groups whose flag differs from it.
                success = PimHelpers.SetPublishedGroupId(dbManager, context.GroupsToPublish.Keys, context.TargetSystem, context.Rule.PublishToSelfService, null, out savedObjects);
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                success = false;
            }

            if (success)
            {
                // The rule's setting decides whether the change is audited as a publish or an
                // unpublish.
                if (context.Rule.PublishToSelfService)
                {
                    foreach (var grp in context.GroupsToPublish)
                    {
                        context.LogPublishGroup(grp.Value);
                    }
                }
                else
                {
                    foreach (var grp in context.GroupsToPublish)
                    {
                        context.LogUnPublishGroup(grp.Value);
                    }
                }
            }
            else
            {
                // Something bad happen - partially commited, naive algdorithm - touch them one by one
                foreach (var grp in context.GroupsToPublish)
                {
                    if (savedObjects != null && savedObjects.Contains(grp.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        if (context.Rule.PublishToSelfService)
                        {
                            context.LogPublishGroup(grp.Value);
                        }
                        else
                        {
                            context.LogUnPublishGroup(grp.Value);
                        }
                    }
                    else
                    {
                        if (context.Rule.PublishToSelfService)
                        {
                            context.LogPublishGroupFailed(grp.Value, errorMsg);
                        }
                        else
                        {
                            context.LogUnPublishGroupFailed(grp.Value, errorMsg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes both virtual attributes from the given objects. The id list is joined into a
        /// string only when trace logging is on, so that string is not built on every call.
        /// </summary>
        private static void ClearVirtualAttributes(DbManager dbManager, IEnumerable<string> targetObjects)
        {
            PolicyManagerWindowsService.GetLog().Trace("ClearVirtualAttributes>>");

            if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
            {
                PolicyManagerWindowsService.GetLog().Trace("ClearVirtualAttributes: Obejcts to cleanup pim information: {0}", string.Join(",", targetObjects));
            }

            dbManager.ClearVirtualAttributes(targetObjects, new[] { "csvaRestrictedGroupRuleId", "csvaPublishedGroup" });
            PolicyManagerWindowsService.GetLog().Trace("ClearVirtualAttributes<<");
        }

        /// <summary>
        /// Queries every work item linked to the rule. Each state is cast to its long value and the
        /// values are joined with commas. A null or empty state array leaves StateFilter null.
        /// </summary>
        private static List<WorkItem> GetAllWorkItems(DbManager dbManager, Guid ruleId, WorkItemStateEnum[] states)
        {
            var workItemSearchQuery = new WorkItemSearchQuery()
            {
                Search = ruleId.ToString(),
                Limit = int.MaxValue,
                ByRestrictedRule = true,
                StateFilter = (states == null || states.Length == 0) ? null : string.Join(",", states.Select(s => (long)s)),
            };

            return dbManager.GetWorkItems(workItemSearchQuery);
        }

        /// <summary>
        /// A failed query is logged and nothing is cancelled. Failures for individual items are
        /// handled inside CancelWorkItems.
        /// </summary>
        private static void CancelAllWorkItems(RestrictedGroupContext context, DbManager dbManager, Guid ruleId)
        {
            try
            {
                var workItems = GetAllWorkItems(dbManager, ruleId, AllActiveStates);
                CancelWorkItems(context, dbManager, workItems, ruleId);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Warn(ex, "CancelAllWorkItems Failed.");
            }
        }

        /// <summary>
        /// Runs one query per target object, so a failure for one group does not stop cancellation
        /// for the others.
        /// </summary>
        private static void CancelWorkItemsForTargetObjects(RestrictedGroupContext context, DbManager dbManager, Guid ruleId, IEnumerable<string> targetObjects)
        {
            foreach (var target in targetObjects)
            {
                try
                {
                    var workItemSearchQuery = new WorkItemSearchQuery()
                    {
                        Search = ruleId.ToString(),
                        Limit = int.MaxValue,
                        ByRestrictedRule = true,
                        StateFilter = string.Join(",", AllActiveStates.Select(s => (long)s)),
                        TargetObjectSearch = RgUtils.PrepareIdForSearch(target)
                    };

                    var workItems = dbManager.GetWorkItems(workItemSearchQuery);
                    PolicyManagerWindowsService.GetLog().Info("CancelWorkItemsForTargetObjects Found '{0}' workitems for target: '{1}'", workItems.Count, target);

                    // Cancle all work items including execution
                    CancelWorkItems(context, dbManager, workItems, ruleId);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Warn(ex, "CancelWorkItemsForTargetObjects Failed.");
                }
            }
        }

        /// <summary>
        /// Lets the helpers choose and change the items to cancel. It then saves each changed item
        /// and files it on the context as a cancelled approval or a cancelled removal, which
        /// notification and change history read later.
        /// </summary>
        private static void CancelWorkItems(RestrictedGroupContext context, DbManager dbManager, IEnumerable<WorkItem> workItems, Guid initiatorRule, WorkItemToCancel workItemToCancel = WorkItemToCancel.All)
        {
            // Get modified work items
            List<WorkItem> modified = new List<WorkItem>();

            if (workItemToCancel.HasFlag(WorkItemToCancel.ScheduledOp))
            {
                // For scheduled operations (remove group)
                var scheduledOpWorkItems = workItems.Where(a => a.Type == (long)WorkItemTypeEnum.TimeBoundGroupMembershipRemoval && a.State != (long)WorkItemStateEnum.ExecutionSuccess && a.State != (long)WorkItemStateEnum.ExecutionFailure).ToList();
                modified.AddRange(TgmWorkitemActions.CancelTgmWorkitems(scheduledOpWorkItems, initiatorRule.ToString(), RgUtils.GetServiceInititatorString()));
            }

            if (workItemToCancel.HasFlag(WorkItemToCancel.Approval))
            {
                // Get all workitems which are in the (ApprovalPending, ApprovalApprovedScheduled) states
                var approvalWorkItems = workItems.Where(a => a.Type == (long)WorkItemTypeEnum.TimeBoundGroupMembershipAddition && (a.State == (long)WorkItemStateEnum.ApprovalPending || a.State == (long)WorkItemStateEnum.ApprovalApprovedScheduled)).ToList();
                modified.AddRange(TgmWorkitemActions.CancelApprovalWorkitems(approvalWorkItems, null, initiatorRule.ToString(), RgUtils.GetServiceInititatorString()));
            }

            foreach (var wi in modified)
            {
                try
                {
                    // Only items the helpers returned are saved, using the state, rule and comment
                    // that the helpers set.
                    dbManager.UpdateWorkItem(wi.Id, wi.State, RgUtils.GetServiceInititatorString(), wi.LastUpdatedByRule, wi.LastUpdateComment);

                    // An item whose update throws is never added to the cancelled lists. It
                    // therefore gets a failure audit but no notification and no history entry.
                    if (wi.Type == (long)WorkItemTypeEnum.TimeBoundGroupMembershipAddition)
                    {
                        context.AddCanceledApprovalWi(wi);
                    }
                    else if (wi.Type == (long)WorkItemTypeEnum.TimeBoundGroupMembershipRemoval)
                    {
                        context.AddCanceledScheduledWi(wi);
                    }

                    context.LogSuccessCancellation(wi);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Warn(ex, "CancelWorkItems Failed to cancel work item: {0}", wi.Id);
                    context.LogFailedCancellation(wi, ex.Message);
                }
            }
        }

        // Build map keyed by WorkItem.TargetObjectSearch -> WorkItem.MemberSearch -> List<WorkItem>
        private static Dictionary<string, Dictionary<string, List<WorkItem>>> BuildWorkItemByTargetMap(IEnumerable<WorkItem> workItems)
        {
            // Both levels ignore case, and items missing either key are skipped. For example,
            // (G1,M1), (g1,M2) and (G1,m1) become {G1: {M1: [first, third], M2: [second]}}.
            var map = new Dictionary<string, Dictionary<string, List<WorkItem>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var wi in workItems)
            {
                if (string.IsNullOrWhiteSpace(wi.TargetObjectSearch) || string.IsNullOrWhiteSpace(wi.MemberSearch))
                {
                    continue;
                }

                if (!map.TryGetValue(wi.TargetObjectSearch, out var target))
                {
                    map[wi.TargetObjectSearch] = target = new Dictionary<string, List<WorkItem>>(StringComparer.OrdinalIgnoreCase);
                }

                if (!target.TryGetValue(wi.MemberSearch, out var member))
                {
                    target[wi.MemberSearch] = member = new List<WorkItem>();
                }

                member.Add(wi);
            }

            return map;
        }
    }
}
