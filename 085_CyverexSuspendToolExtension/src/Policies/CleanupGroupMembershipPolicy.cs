/*
 * Empties an Active Directory group's member attribute and can later add those members back.
 * Execute reads the group's member DNs, looks up each member's GUID and SID, stores them as
 * GroupMembersDetails on an OpAction named by ActionClearMembership, and then clears the attribute
 * in one commit. Undo finds that action in the earlier operation's data and, only if it succeeded,
 * re-adds each recorded member with its own commit, collecting errors per member. Both methods
 * return a status paired with OperationData holding one OpAction, except when Execute stops for
 * missing config and records none.
 */
using Cyverex.SuspendTool.Extension.Core;
using Cyverex.SuspendTool.Extension.AD;
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// Policy with a forward step (Execute) and a reverse step (Undo) that talk only through the
    /// OpAction stored in the operation data.
    /// </summary>
    internal class CleanupGroupMembershipPolicy : IBasePolicy
    {
        /// <summary>
        /// Undo searches earlier operations by this name, so changing it stops Undo from finding
        /// actions recorded under the old name.
        /// </summary>
        private const string ActionClearMembership = "clearMembership";

        private const string ActionUndoClearMembership = "undoClearMembership";

        public string Description
        {
            get
            {
                return Resources.PolicyDescription_CleanupGroupMembership;
            }
        }

        public Guid PolicyId { get; set; }

        public string PolicyDisplayName
        {
            get
            {
                return Resources.CleanupGroupMembershipPolicy_DisplayName;
            }
        }

        /// <summary>
        /// Clears the group's members when the config asks for it. Status starts as Success and is
        /// overwritten only by a missing config or an exception.
        /// </summary>
        public KeyValuePair<OperationResult, OperationData> Execute(IExecutionContext context)
        {
            ADUCMenuExtension.GetLogger().Trace("Execute>>");

            OperationData operationInfo = new OperationData()
            {
                ArrObjects = new List<OpAction>(),
                ObjectId = context.ObjectGuid,
                Target = TargetSystem.Ad,
                ObjectRawDN = context.RawDN
            };

            KeyValuePair<OperationResult, OperationData> policyInfo = new KeyValuePair<OperationResult, OperationData>(new OperationResult(), operationInfo);
            policyInfo.Key.Status = ExecutionResult.Success;

            // The config is fetched by type; a missing or wrong-typed config gives null here.
            CleanupGroupMembershipPolicyConfig config = context.GetPolicyConfig(typeof(CleanupGroupMembershipPolicyConfig)) as CleanupGroupMembershipPolicyConfig;
            // Without config the method returns Failed with an empty action list, so nothing is
            // cleared.
            if (config == null)
            {
                ADUCMenuExtension.GetLogger().Error("Policy parameters weren't specified.");
                policyInfo.Key.ErrorMessage = Resources.Policy_Parameters_Werent_Specified;
                policyInfo.Key.Status = ExecutionResult.Failed;
                return policyInfo;
            }

            ADOperationsMgr adMgr = new ADOperationsMgr(context.ConnectionManager);

            ADUCMenuExtension.GetLogger().Info(string.Format("[Cleanup membership] Option: {0}", config.CleanupMembership));

            // Result starts as Success; each branch below either keeps it or sets Skiped or
            // Failed.
            OpAction membershipOp = new OpAction()
            {
                ActionName = CleanupGroupMembershipPolicy.ActionClearMembership,
                ActionDisplay = Resources.PolicyStep_CleanupGroupMembership_Members,
                Result = ActionResult.Success
            };

            if (config.CleanupMembership)
            {
                try
                {
                    var membership = adMgr.GetMembership(context.ObjectAdsPath, "member");
                    // An empty group is reported as Skiped with no change, and no write is made.
                    if (membership.Count > 0)
                    {
                        var grpMemberDetails = new GroupMembersDetails() { Records = new List<GroupMemberInfo>() };

                        foreach (var item in membership)
                        {
                            var memberGuid = System.Guid.Empty;
                            System.Security.Principal.SecurityIdentifier memberSid = null;

                            // A member that cannot be looked up is only logged. It is still
                            // recorded with Guid.Empty and a null SID, so Undo can fall back to
                            // its DN.
                            try
                            {
                                using (DirectoryEntry memberEntry = context.ConnectionManager.CreateDirectoryEntry(item, false))
                                {
                                    memberGuid = memberEntry.Guid;
                                    memberSid = Utility.GetSidAttribute(memberEntry.Properties, "objectSid");
                                }
                            }
                            catch(Exception ex)
                            { 
                                ADUCMenuExtension.GetLogger().ErrorException("[get member info]", ex);
                            }

                            grpMemberDetails.Records.Add(new GroupMemberInfo() { objectDn = item, objectGuid = memberGuid, ObjectSid = memberSid, HasError = false });
                        }

                        // Details are attached before the clear. If the clear then throws, the
                        // action is marked Failed, and Undo skips it because it requires Success.
                        membershipOp.Details = grpMemberDetails;

                        using (DirectoryEntry groupEntry = context.ConnectionManager.CreateDirectoryEntry(context.ObjectAdsPath, true))
                        {
                            ADUCMenuExtension.GetLogger().Trace(string.Format("Clear membership"));
                            // Clearing the whole attribute and committing once removes every
                            // member in a single write, after all of them have been captured
                            // above.
                            groupEntry.Properties["member"].Clear();
                            groupEntry.CommitChanges();
                            ADUCMenuExtension.GetLogger().Trace(string.Format("Success"));
                        }

                        // The removed members are kept in Details, not in OldVal, so OldVal stays
                        // empty.
                        membershipOp.OldVal = string.Empty;
                        membershipOp.NewVal = Resources.PolicyStep_CleanupGroupMembership_Success;
                    }
                    else
                    {
                        membershipOp.Result = ActionResult.Skiped;
                        membershipOp.NewVal = Resources.Report_NoChange;
                    }

                    policyInfo.Key.Status = ExecutionResult.Success;
                    ADUCMenuExtension.GetLogger().Info(string.Format("[Cleanup membership] Result: {0}", policyInfo.Key.Status));
                }
                catch (Exception ex)
                {
                    // Any exception from reading membership, building details or clearing marks
                    // both the policy and the action Failed, with the LDAP error text in
                    // OperationError.
                    ADUCMenuExtension.GetLogger().ErrorException("[Exception] Cleanup membership |", ex);
                    var errorDetails = ExceptionHelper.GetLDAPErrorOrDefault(ex);
                    ADUCMenuExtension.GetLogger().Error(string.Format("Details:{0}", errorDetails));
                    policyInfo.Key.Status = ExecutionResult.Failed;
                    membershipOp.Result = ActionResult.Failed;
                    membershipOp.NewVal = string.Empty;
                    membershipOp.OldVal = string.Empty;
                    membershipOp.OperationError = errorDetails;
                }
            }
            else
            {
                membershipOp.Result = ActionResult.Skiped;
                membershipOp.NewVal = Resources.Report_NoChange;
                membershipOp.OldVal = string.Empty;
            }

            operationInfo.ArrObjects.Add(membershipOp);

            ADUCMenuExtension.GetLogger().Trace("Execute<<");
            return policyInfo;
        }

        /// <summary>
        /// Adds back the members recorded by Execute and returns a fresh operation with one action
        /// named ActionUndoClearMembership.
        /// </summary>
        public KeyValuePair<OperationResult, OperationData> Undo(IExecutionContext context, ObjectOperation undoOpInfo)
        {
            ADUCMenuExtension.GetLogger().Trace("Undo Execute>>");

            OperationData operationInfo = new OperationData()
            {
                ArrObjects = new List<OpAction>(),
                ObjectId = context.ObjectGuid,
                Target = TargetSystem.Ad,
                ObjectRawDN = context.RawDN
            };

            KeyValuePair<OperationResult, OperationData> policyInfo = new KeyValuePair<OperationResult, OperationData>(new OperationResult(), operationInfo);
            policyInfo.Key.Status = ExecutionResult.Success;
            ADOperationsMgr adMgr = new ADOperationsMgr(context.ConnectionManager);

            // A restore needs an action named ActionClearMembership in the earlier operation, with
            // GroupMembersDetails; a run stopped before any change (no config) recorded none.
            OpAction prevMembershipAction = OpAction.GetActionByName(undoOpInfo.OpeartionData.ArrObjects, CleanupGroupMembershipPolicy.ActionClearMembership);
            GroupMembersDetails grpMemberDetails = prevMembershipAction?.Details as GroupMembersDetails;

            OpAction undoMembershipAction = new OpAction()
            {
                ActionName = CleanupGroupMembershipPolicy.ActionUndoClearMembership,
                ActionDisplay = Resources.PolicyStep_CleanupGroupMembership_Members,
                Result = ActionResult.Success                
            };

            // Only a successful earlier clear is restored. Skiped or Failed actions, or an action
            // without GroupMembersDetails, lead to the Skiped branch below.
            if (prevMembershipAction?.Result == ActionResult.Success && grpMemberDetails != null)
            {
                try
                {
                    // A Success action with no records gives Skiped with no change. Execute does
                    // not itself produce that case, because it marks an empty group as Skiped.
                    if (grpMemberDetails.Records.Count > 0)
                    {
                        var outGrpMemberDetails = new GroupMembersDetails() { Records = new List<GroupMemberInfo>() };
                        bool hasError = false;
                        bool hasAnySuccess = false;
                 
                        using (DirectoryEntry entry = context.ConnectionManager.CreateDirectoryEntry(context.ObjectAdsPath, true))
                        {
                            ADUCMenuExtension.GetLogger().Trace(string.Format("Restore membership"));
                            // One entry stays open for the whole loop, and each member is added
                            // and committed on its own. A failing member is recorded on its own
                            // record while the others are still written.
                            foreach (var item in grpMemberDetails.Records)
                            {                                
                                // Members are bound by SID or GUID rather than by DN, so a member
                                // that was renamed or moved can still be found. SID wins over
                                // GUID. A member that had neither recorded is added back by its
                                // recorded DN.
                                string identity = (item.ObjSidSer != null) ? string.Format("<SID={0}>", item.ObjSidSer) : (item.objectGuid != Guid.Empty || string.IsNullOrWhiteSpace(item.objectDn)) ? string.Format("<GUID={0}>", item.objectGuid.ToString().ToUpper()) : item.objectDn;

                                try
                                {
                                    // The DN is logged only when one was recorded, next to the
                                    // identity that is actually sent.
                                    if (!string.IsNullOrWhiteSpace(item.objectDn))
                                        ADUCMenuExtension.GetLogger().Trace("Restore member: {0} - {1}", identity, item.objectDn);

                                    entry.Properties["member"].Add(identity);
                                    ADUCMenuExtension.GetLogger().Trace("Commit");
                                    entry.CommitChanges();
                                    ADUCMenuExtension.GetLogger().Trace(string.Format("Success"));
                                    item.HasError = false;
                                    hasAnySuccess = true;
                                }
                                catch (Exception ex)
                                {
                                    ADUCMenuExtension.GetLogger().ErrorException("[Exception] Restore member |", ex);
                                    var errorDetails = ExceptionHelper.GetLDAPErrorOrDefault(ex);
                                    ADUCMenuExtension.GetLogger().Error(string.Format("Details:{0}", errorDetails));
                                    item.HasError = true;
                                    item.Error = errorDetails;
                                    hasError = true;
                                }

                                // After a failed commit the failed value is still pending in the
                                // entry's property cache. RefreshCache reloads from the directory
                                // and drops it, so the next member's commit does not resend it.
                                if (item.HasError)
                                {
                                    entry.RefreshCache();
                                }

                                // The same record objects, now carrying HasError and Error, go
                                // into the undo action's details, one per original record.
                                outGrpMemberDetails.Records.Add(item);
                            }

                            undoMembershipAction.Details = outGrpMemberDetails;                                                        
                        }

                        // All members succeed gives Success, some fail gives Partialy, none succeed
                        // gives Failed. For example, 3 ok and 1 failed gives Partialy.
                        ExecutionResult opResult = hasAnySuccess ? (hasError ? ExecutionResult.Partialy : ExecutionResult.Success) : ExecutionResult.Failed;
                        // opResult is not Failed exactly when at least one member was added. For
                        // example, 0 of 2 added passes false, and 1 of 2 added passes true.
                        policyInfo.Key.Status = StatusHelper.CalcSecondAndLaterStatus(policyInfo.Key.Status, opResult != ExecutionResult.Failed);
                        // A Partialy result still marks the action as Failed, so that a partial
                        // restore shows in the report.
                        undoMembershipAction.Result = opResult == ExecutionResult.Success ? ActionResult.Success : ActionResult.Failed;
                        undoMembershipAction.OldVal = string.Empty;
                        // NewVal tells a restore with any member error apart from a full restore.
                        undoMembershipAction.NewVal = hasError ? Resources.PolicyStep_RestoreGroupMembership_WithError : Resources.PolicyStep_RestoreGroupMembership_Success;
                    }
                    else
                    {
                        undoMembershipAction.Result = ActionResult.Skiped;
                        undoMembershipAction.NewVal = Resources.Report_NoChange;
                        policyInfo.Key.Status = ExecutionResult.Success;
                    }

                    ADUCMenuExtension.GetLogger().Info(string.Format("[Cleanup membership] Result: {0}", policyInfo.Key.Status));
                }
                catch (Exception ex)
                {
                    ADUCMenuExtension.GetLogger().ErrorException("[Exception] Cleanup membership |", ex);
                    var errorDetails = ExceptionHelper.GetLDAPErrorOrDefault(ex);
                    ADUCMenuExtension.GetLogger().Error(string.Format("Details:{0}", errorDetails));
                    policyInfo.Key.Status = ExecutionResult.Failed;
                    undoMembershipAction.Result = ActionResult.Failed;
                    undoMembershipAction.NewVal = string.Empty;
                    undoMembershipAction.OldVal = string.Empty;
                    undoMembershipAction.OperationError = errorDetails;
                }
            }
            else
            {
                undoMembershipAction.Result = ActionResult.Skiped;
                undoMembershipAction.NewVal = Resources.Report_NoChange;
                undoMembershipAction.OldVal = string.Empty;                
            }

            operationInfo.ArrObjects.Add(undoMembershipAction);

            ADUCMenuExtension.GetLogger().Trace("Undo Execute<<");
            return policyInfo;
        }
    }
}
