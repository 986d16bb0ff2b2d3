/*
 * Suspends an Active Directory group in two steps, changing its group type and hiding it from the
 * Global Address List (GAL), and can revert those steps later. Execute reads the policy config
 * from the context and runs both steps through one ADOperationsMgr, passing true. Undo runs the
 * same calls with false, but only for steps that an earlier run recorded as successful. Each step
 * is recorded as an OpAction in the returned OperationData, in a fixed order: group type first,
 * then GAL. The group-type step sets the overall status directly, and the GAL step folds its
 * result into that status through StatusHelper.
 */
using System;
using System.Collections.Generic;
using Cyverex.SuspendTool.Extension.AD;
using Cyverex.SuspendTool.Extension.Core;

namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <inheritdoc />
    /// <summary>
    /// General Policy of ADGroup type
    /// </summary>
    /// <seealso cref="T:Cyverex.SuspendTool.Extension.Policies.IBasePolicy" />
    internal class GeneralGroupSuspendPolicy : IBasePolicy
    {
        #region Constants

        /// <summary>
        /// Execute stores these names in OpAction.ActionName, and Undo finds the earlier records by
        /// the same names, so renaming them stops Undo from matching records that were already
        /// saved.
        /// </summary>
        private const string ActionChangeGroupType = "changeType";
        private const string ActionHideFromGAL = "hideFromGAL";
        /// <summary>
        /// Undo tags its own records with these names, so they stay distinct from the Execute
        /// records they reverse.
        /// </summary>
        private const string ActionUndoChangeGroupType = "undoChangeType";
        private const string ActionUndoHideFromGAL = "undoHideFromGAL";

        #endregion

        #region Properties

        /// <inheritdoc />
        /// <summary>
        /// Gets or sets the policy unique identifier.
        /// </summary>
        /// <value>
        /// The policy unique identifier.
        /// </value>
        public Guid PolicyId { get; set; }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description => Resources.PolicyDescription_GeneralGroupPolicy;

        /// <summary>
        /// Gets the group type user-readable 
        /// </summary>
        /// <param name="nGroupType">Type of the n group.</param>
        /// <returns></returns>
        private static string GetPrintableGroupType(int nGroupType)
        {
            // nGroupType is widened to long, which sign-extends it, and then only the high bit is
            // tested. For example, -2147483646 (hex 80000002) keeps that bit and maps to Security,
            // while 2 does not and maps to Distribution.
            if ((nGroupType & 0x80000000L) == 0x80000000L)
                return Resources.GroupType_Security;
            else
                return Resources.GroupType_Distribution;
        }

        /// <inheritdoc />
        /// <summary>
        /// Gets the name of the policy that will be shown in dialog.
        /// </summary>
        /// <value>
        /// The name of the policy.
        /// </value>
        public string PolicyDisplayName => Resources.GeneralGroupSuspendPolicy_DisplayName;

        #endregion

        #region Methods

        /// <summary>
        /// Executes
        /// </summary>
        /// <param name="context">Execution context.</param>
        /// <returns>result</returns>
        public KeyValuePair<OperationResult, OperationData> Execute(IExecutionContext context)
        {
            // Shared logger; the trace pair ">>"/"<<" brackets the whole call.
            ADUCMenuExtension.GetLogger().Trace("Execute>>");
            //init data collector object
            var opInfo = new OperationData
            {
                ArrObjects = new List<OpAction>(),
                ObjectId = context.ObjectGuid,
                Target = TargetSystem.Ad,
                ObjectRawDN = context.RawDN
            };
            //init result
            var pairOpinfoResult = new KeyValuePair<OperationResult, OperationData>(new OperationResult(), opInfo);
            //get policy setting for this instances
            pairOpinfoResult.Key.Status = ExecutionResult.Success;
            // The as-cast yields null both when no config is supplied and when it has a different
            // type, and both cases take the early return below.
            var config = context.GetPolicyConfig(typeof(GeneralGroupSuspendPolicyConfig)) as GeneralGroupSuspendPolicyConfig;

            // Fails before any AD call, so the returned OperationData carries an empty action
            // list.
            if (config == null)
            {
                ADUCMenuExtension.GetLogger().Error("Policy parameters weren't specified.");
                pairOpinfoResult.Key.ErrorMessage = Resources.Policy_Parameters_Werent_Specified;
                pairOpinfoResult.Key.Status = ExecutionResult.Failed;
                return pairOpinfoResult;
            }
            // One manager serves both steps, using the context's connection manager.
            var adOperationsMgr = new ADOperationsMgr(context.ConnectionManager);

            #region Change type
            
            // change group type
            ADUCMenuExtension.GetLogger().Info($"[Change Group Type] Option: {config.ChangeGroupType}");
            // Starts as Success and is overwritten only on skip or failure. This makes a real
            // change the default outcome.
            var opActionChangeGroupType = new OpAction
            {
                ActionName = ActionChangeGroupType,
                ActionDisplay = Resources.PolicyStep_GeneralGroupPolicy_GroupType,
                Result = ActionResult.Success
            };
            // When the option is on, a changed group gets old and new type names, an unchanged one
            // is Skiped with only its old type, and an exception marks the step Failed.
            if (config.ChangeGroupType)
            {
                try
                {
                    int nOldGroupType, nNewGroupType;
                    // A false return means no change was made. The out values are still assigned,
                    // so the else branch can report the old type.
                    if (adOperationsMgr.ChangeGroupType(context.ObjectAdsPath, true, out nOldGroupType, out nNewGroupType))
                    {
                        opActionChangeGroupType.OldVal = GetPrintableGroupType(nOldGroupType);
                        opActionChangeGroupType.NewVal = GetPrintableGroupType(nNewGroupType);
                    }
                    else
                    {
                        opActionChangeGroupType.Result = ActionResult.Skiped;
                        opActionChangeGroupType.NewVal = Resources.Report_NoChange;
                        opActionChangeGroupType.OldVal = GetPrintableGroupType(nOldGroupType);
                    }
                    // The first step sets the status outright rather than combining it, so the
                    // second step's result is layered on this value.
                    pairOpinfoResult.Key.Status = ExecutionResult.Success;
                    ADUCMenuExtension.GetLogger().Info($"[Change Group Type] Result: {pairOpinfoResult.Key.Status}");
                }
                catch (Exception ex)
                {
                    // The exception is swallowed, so the GAL step below still runs even after this
                    // one fails.
                    ADUCMenuExtension.GetLogger().ErrorException("[Exception] Change Group Type |", ex);
                    // This reduces the exception to a message, which is kept on the action as
                    // OperationError for the report.
                    var sMessage = ExceptionHelper.GetLDAPErrorOrDefault(ex);
                    
                    ADUCMenuExtension.GetLogger().Error($"Details:{sMessage}");
                    pairOpinfoResult.Key.Status = ExecutionResult.Failed;
                    opActionChangeGroupType.Result = ActionResult.Failed;
                    // Old and new values are blanked, because nothing reliable was read before the
                    // failure.
                    opActionChangeGroupType.NewVal = string.Empty;
                    opActionChangeGroupType.OldVal = string.Empty;
                    opActionChangeGroupType.OperationError = sMessage;
                }
            }
            else
            {
                // With the option off, no AD read happens, so OldVal stays empty and the status
                // keeps its initial Success.
                opActionChangeGroupType.Result = ActionResult.Skiped;
                opActionChangeGroupType.NewVal = Resources.Report_NoChange;
                opActionChangeGroupType.OldVal = string.Empty;
            }
            // The action is added whatever its outcome, so a run that gets past the config check
            // always records both steps.
            opInfo.ArrObjects.Add(opActionChangeGroupType);

            #endregion

            #region Hide from GAL

            // Unlike the first step, this step never assigns the status directly. It either
            // combines with the status through the helper or, when skipped, leaves it untouched.
            ADUCMenuExtension.GetLogger().Info($"[Hide from GAL] Option: {config.HideFromGAL}");
            var opActionHideFromGAL = new OpAction
            {
                ActionName = ActionHideFromGAL,
                ActionDisplay = Resources.PolicyStep_GeneralGroup_HideFromGAL,
                Result = ActionResult.Success
            };
            // With the option on, this step can again end as changed (Hidden/Visible shown before
            // and after), Skiped with only the old state, or Failed from an exception.
            if (config.HideFromGAL)
            {
                try
                {
                    bool bOldValue, bNewValue;
                    // As with the group type, a false return means the group was already in the
                    // requested state, and bOldValue still holds its current setting.
                    if (adOperationsMgr.HideFromGAL(context.ObjectAdsPath, true, out bOldValue, out bNewValue))
                    {
                        // The boolean is shown as the localized Hidden or Visible text, so reports
                        // never show raw true/false values.
                        opActionHideFromGAL.OldVal = bOldValue
                            ? Resources.PolicyStep_GeneralGroupPolicy_Hidden
                            : Resources.PolicyStep_GeneralGroupPolicy_Visible;
                        opActionHideFromGAL.NewVal = bNewValue
                            ? Resources.PolicyStep_GeneralGroupPolicy_Hidden
                            : Resources.PolicyStep_GeneralGroupPolicy_Visible;
                    }
                    else
                    {
                        opActionHideFromGAL.Result = ActionResult.Skiped;
                        opActionHideFromGAL.NewVal = Resources.Report_NoChange;
                        opActionHideFromGAL.OldVal = bOldValue
                            ? Resources.PolicyStep_GeneralGroupPolicy_Hidden
                            : Resources.PolicyStep_GeneralGroupPolicy_Visible;
                    }
                    //Update and Calculate the status if the second and later operation is failed
                    pairOpinfoResult.Key.Status = StatusHelper.CalcSecondAndLaterStatus(pairOpinfoResult.Key.Status, true);
                    // This logs the combined status after both steps, not just this step's own
                    // result.
                    ADUCMenuExtension.GetLogger().Info($"[Hide from GAL] Result: {pairOpinfoResult.Key.Status}");
                }
                catch (Exception ex)
                {
                    ADUCMenuExtension.GetLogger().ErrorException("[Exception] Hide from GAL |", ex);
                    var sMessage = ExceptionHelper.GetLDAPErrorOrDefault(ex);

                    // The failure is passed to the helper as false, so the overall status can
                    // reflect a failure in the second step even when the first succeeded.
                    ADUCMenuExtension.GetLogger().Error($"Details:{sMessage}");
                    //Update and Calculate the status if the second and later operation is failed
                    pairOpinfoResult.Key.Status = StatusHelper.CalcSecondAndLaterStatus(pairOpinfoResult.Key.Status, false);
                    opActionHideFromGAL.Result = ActionResult.Failed;
                    opActionHideFromGAL.NewVal = string.Empty;
                    opActionHideFromGAL.OldVal = string.Empty;
                    opActionHideFromGAL.OperationError = sMessage;
                }
            }
            else
            {
                // The skip path leaves the status as the group-type step set it.
                opActionHideFromGAL.Result = ActionResult.Skiped;
                opActionHideFromGAL.NewVal = Resources.Report_NoChange;
                opActionHideFromGAL.OldVal = string.Empty;
            }
            // This is the second and last record, and the one Undo finds by ActionHideFromGAL.
            opInfo.ArrObjects.Add(opActionHideFromGAL);

            #endregion
            // The pair is returned rather than thrown on a step failure, so callers read per-step
            // outcomes from ArrObjects and the overall outcome from Key.Status.
            ADUCMenuExtension.GetLogger().Trace("Execute<<");
            return pairOpinfoResult;
        }
        /// <inheritdoc />
        /// <summary>
        /// Undoes the specified context.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="undoOpInfo">The undo op information.</param>
        /// <returns></returns>
        public KeyValuePair<OperationResult, OperationData> Undo(IExecutionContext context, ObjectOperation undoOpInfo)
        {
            // Undo never reads the policy config, so it works even if the options have since been
            // changed or removed.
            ADUCMenuExtension.GetLogger().Trace("Undo Execute>>");
            //init data collector object
            var opInfo = new OperationData
            {
                ArrObjects = new List<OpAction>(),
                ObjectId = context.ObjectGuid,
                Target = TargetSystem.Ad,
                ObjectRawDN = context.RawDN
            };
            //init result            
            var pairOpinfoResult = new KeyValuePair<OperationResult, OperationData>(new OperationResult(), opInfo);
            // This is the default when neither recorded step needs reverting, since both then end
            // as Skiped.
            pairOpinfoResult.Key.Status = ExecutionResult.Success;
            // The undo decision comes from the recorded action's Result, not from the current
            // config. Only a step that recorded Success is reverted, so a Skiped step (option off,
            // or the group already in the target state) is left as is, as is a step that a run
            // stopped before any change (no config) never recorded.
            var actionChangeGroupType = OpAction.GetActionByName(undoOpInfo.OpeartionData.ArrObjects,ActionChangeGroupType);
            
            // The same manager type is used as in Execute, with the direction flag reversed on
            // each call.
            var adOperationsMgr = new ADOperationsMgr(context.ConnectionManager);
            #region Change type

            var opActionChangeGroupType = new OpAction
            {
                ActionName = ActionUndoChangeGroupType,
                ActionDisplay = Resources.PolicyStep_GeneralGroupPolicy_GroupType,
                Result = ActionResult.Success
            };
            // The null-conditional yields null when no record by that name exists, and null never
            // equals Success, so that case falls to the skip branch.
            if (actionChangeGroupType?.Result == ActionResult.Success)
            {
                try
                {
                    int nOldGroupType, nNewGroupType;
                    // Passing false reverses what Execute did with true. A false return means the
                    // type was already back, so the step is recorded as Skiped.
                    if (adOperationsMgr.ChangeGroupType(context.ObjectAdsPath, false, out nOldGroupType, out nNewGroupType))
                    {
                        opActionChangeGroupType.OldVal = GetPrintableGroupType(nOldGroupType);
                        opActionChangeGroupType.NewVal = GetPrintableGroupType(nNewGroupType);
                    }
                    else
                    {
                        opActionChangeGroupType.Result = ActionResult.Skiped;
                        opActionChangeGroupType.NewVal = Resources.Report_NoChange;
                        opActionChangeGroupType.OldVal = GetPrintableGroupType(nOldGroupType);
                    }
                    // As in Execute, the first step sets the status outright.
                    pairOpinfoResult.Key.Status = ExecutionResult.Success;
                    ADUCMenuExtension.GetLogger().Info($"[Change Group Type] Result: {pairOpinfoResult.Key.Status}");
                }
                catch (Exception ex)
                {
                    ADUCMenuExtension.GetLogger().ErrorException("[Exception] Change Group Type |", ex);
                    var sMessage = ExceptionHelper.GetLDAPErrorOrDefault(ex);

                    ADUCMenuExtension.GetLogger().Error($"Details:{sMessage}");
                    // The failure is recorded, and the GAL undo below is still attempted.
                    pairOpinfoResult.Key.Status = ExecutionResult.Failed;
                    opActionChangeGroupType.Result = ActionResult.Failed;
                    opActionChangeGroupType.NewVal = string.Empty;
                    opActionChangeGroupType.OldVal = string.Empty;
                    opActionChangeGroupType.OperationError = sMessage;
                }
            }
            else
            {
                // The step is Skiped when nothing was recorded or the original step was Skiped or
                // Failed; nothing is read from AD, so OldVal stays empty.
                opActionChangeGroupType.Result = ActionResult.Skiped;
                opActionChangeGroupType.NewVal = Resources.Report_NoChange;
                opActionChangeGroupType.OldVal = string.Empty;
            }
            // This is always added, so the undo report mirrors the two-entry shape of the Execute
            // report.
            opInfo.ArrObjects.Add(opActionChangeGroupType);
            #endregion

            #region Hide from GAL
            // The lookup uses the Execute name, not the undo name, because it searches the records
            // of the run being reversed.
            var actionHideFromGAL = OpAction.GetActionByName(undoOpInfo.OpeartionData.ArrObjects,ActionHideFromGAL);

            // This has the same default-Success setup as the Execute step, but uses the undo
            // action name.
            var opActionHideFromGAL = new OpAction
            {
                ActionName = ActionUndoHideFromGAL,
                ActionDisplay = Resources.PolicyStep_GeneralGroup_HideFromGAL,
                Result = ActionResult.Success
            };
            // GAL visibility is restored only if the recorded hide step actually changed it.
            if (actionHideFromGAL?.Result == ActionResult.Success)
            {
                try
                {
                    bool bOldValue, bNewValue;
                    // Passing false makes the group visible again. A false return means it was
                    // already visible, so the step is recorded as Skiped.
                    if (adOperationsMgr.HideFromGAL(context.ObjectAdsPath, false, out bOldValue, out bNewValue))
                    {
                        opActionHideFromGAL.OldVal = bOldValue
                            ? Resources.PolicyStep_GeneralGroupPolicy_Hidden
                            : Resources.PolicyStep_GeneralGroupPolicy_Visible;
                        opActionHideFromGAL.NewVal = bNewValue
                            ? Resources.PolicyStep_GeneralGroupPolicy_Hidden
                            : Resources.PolicyStep_GeneralGroupPolicy_Visible;
                    }
                    else
                    {
                        opActionHideFromGAL.Result = ActionResult.Skiped;
                        opActionHideFromGAL.NewVal = Resources.Report_NoChange;
                        opActionHideFromGAL.OldVal = bOldValue
                            ? Resources.PolicyStep_GeneralGroupPolicy_Hidden
                            : Resources.PolicyStep_GeneralGroupPolicy_Visible;
                    }
                    //Update and Calculate the status if the second and later operation is failed
                    pairOpinfoResult.Key.Status = StatusHelper.CalcSecondAndLaterStatus(pairOpinfoResult.Key.Status, true);
                    // This logs the status after it has been combined with the first undo step.
                    ADUCMenuExtension.GetLogger().Info($"[Hide from GAL] Result: {pairOpinfoResult.Key.Status}");
                }
                catch (Exception ex)
                {
                    ADUCMenuExtension.GetLogger().ErrorException("[Exception] Hide from GAL |", ex);
                    var sMessage = ExceptionHelper.GetLDAPErrorOrDefault(ex);

                    // The status is combined with this failure rather than overwritten, which
                    // keeps the first step's outcome part of the result.
                    ADUCMenuExtension.GetLogger().Error($"Details:{sMessage}");
                    //Update and Calculate the status if the second and later operation is failed
                    pairOpinfoResult.Key.Status = StatusHelper.CalcSecondAndLaterStatus(pairOpinfoResult.Key.Status, false);
                    opActionHideFromGAL.Result = ActionResult.Failed;
                    opActionHideFromGAL.NewVal = string.Empty;
                    opActionHideFromGAL.OldVal = string.Empty;
                    opActionHideFromGAL.OperationError = sMessage;
                }
            }
            else
            {
                // The step is skipped without touching AD or the status.
                opActionHideFromGAL.Result = ActionResult.Skiped;
                opActionHideFromGAL.NewVal = Resources.Report_NoChange;
                opActionHideFromGAL.OldVal = string.Empty;
            }
            // The undo record is appended last, after the group-type undo record.
            opInfo.ArrObjects.Add(opActionHideFromGAL);

            #endregion
            // As in Execute, failures come back inside the pair instead of being thrown.
            ADUCMenuExtension.GetLogger().Trace("Undo Execute<<");
            return pairOpinfoResult;
        }
        #endregion
    }
}
