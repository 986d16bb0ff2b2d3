/*
 * Suspends an Active Directory object's group access in two ordered steps and can later reverse
 * them. Execute may first switch a user's primary group to a configured SID and then remove the
 * object from each group in its memberOf list. Each step is recorded as an OpAction with display
 * values and Details in the returned OperationData. Undo reads those records back by action name,
 * re-adds the object to the recorded groups and then restores the original primary group. Both
 * methods start the overall status at Success and fold each step's outcome in through
 * StatusHelper.CalcSecondAndLaterStatus.
 */
using Cyverex.SuspendTool.Extension.AD;
using Cyverex.SuspendTool.Extension.Core;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;

namespace Cyverex.SuspendTool.Extension.Policies
{
	internal class GroupMembershipPolicy : IBasePolicy
	{
		/// <summary>
		/// Undo finds Execute's records by these action names through OpAction.GetActionByName, so
		/// the strings must match those in the OperationData handed back to Undo.
		/// </summary>
		private const string ActionRemoveFromGroup = "removeFromGroup";
		private const string ActionSetPrimaryGroup = "setPrimaryGroup";
		private const string ActionUndoRemoveFromGroup = "undoRemoveFromGroup";
		private const string ActionUndoSetPrimaryGroup = "undoSetPrimaryGroup";

		public string Description => Resources.PolicyDescription_GroupMembershipPolicy;

		public Guid PolicyId { get; set; }

		public string PolicyDisplayName => Resources.GroupMembershipPolicy_DisplayName;

		/// <summary>
		/// Returns a pair whose Key carries the overall status and error text and whose Value
		/// carries one OpAction per step. A step's failure does not stop the next step; it only
		/// lowers the overall status.
		/// </summary>
		public KeyValuePair<OperationResult, OperationData> Execute(IExecutionContext context)
		{
			ADUCMenuExtension.GetLogger().Trace("Execute>>");
			var operationData = new OperationData()
			{
				ArrObjects = new List<OpAction>(),
				ObjectId = context.ObjectGuid,
				Target = TargetSystem.Ad,
				ObjectRawDN = context.RawDN
			};
			var output = new KeyValuePair<OperationResult, OperationData>(new OperationResult(), operationData);

			// Default value for main operation
			output.Key.Status = ExecutionResult.Success;
			// The removal config is required for every object class; without it the method returns
			// Failed before touching the directory, with an empty action list.
			RemoveFromGroupsPolicyConfig removeConfig = context.GetPolicyConfig(typeof(RemoveFromGroupsPolicyConfig)) as RemoveFromGroupsPolicyConfig;
			if (removeConfig == null)
			{
				ADUCMenuExtension.GetLogger().Error($"{nameof(RemoveFromGroupsPolicyConfig)} not found.");
				output.Key.ErrorMessage = Resources.Policy_Parameters_Werent_Specified;
				output.Key.Status = ExecutionResult.Failed;
				return output;
			}
			SetPrimaryGroupPolicyConfig setPGConfig = context.GetPolicyConfig(typeof(SetPrimaryGroupPolicyConfig)) as SetPrimaryGroupPolicyConfig;
			// The primary group config is mandatory only when ObjectClass is exactly "user"
			// (ordinal, case-sensitive); for other classes a missing config just leads to the
			// Skiped branch below.
			if (setPGConfig == null && string.CompareOrdinal(context.ObjectClass, "user") == 0)
			{
				ADUCMenuExtension.GetLogger().Error($"{nameof(SetPrimaryGroupPolicyConfig)} not found.");
				output.Key.ErrorMessage = Resources.Policy_Parameters_Werent_Specified;
				output.Key.Status = ExecutionResult.Failed;
				return output;
			}

			var adOpMgr = new ADOperationsMgr(context.ConnectionManager);
			// Starts as Success; the branches below overwrite Result with Skiped or Failed as
			// needed.
			var setPGOpAction = new OpAction()
			{
				ActionName = ActionSetPrimaryGroup,
				ActionDisplay = Resources.PolicyStep_GroupMembershipPolicy_PrimaryGroup,
				Result = ActionResult.Success
			};

			// The order of operation should be as follows
			// 1. Set Primary Group
			// 2. Remove User From All Groups (including the new primary group)
			// This is because if it is done otherwise, the following error will occur.
			// "Entry Already exists, the primary group is a member of the specified group"
			if (setPGConfig != null)
			{
				ADUCMenuExtension.GetLogger().Info($"[SetPrimaryGroup] Option: {setPGConfig.SetPrimaryGroup}");
			}
			// Runs only when the option is enabled and a target SID is configured; otherwise the
			// action is marked Skiped with the no-change text.
			if (setPGConfig != null && setPGConfig.SetPrimaryGroup && setPGConfig.PrimaryGroupSid != null)
			{
				try
				{
					var cachedPrimaryGroupDetails = new PrimaryGroupDetails();
					using (var entry = context.ConnectionManager.CreateDirectoryEntry(context.ObjectAdsPath, pathIsFull: true))
					{
						// Only primaryGroupID and objectSid are reloaded.
						// Utility.GetPrimaryGroupSid is given both the object's SID and
						// primaryGroupID to produce the current primary group's SID.
						entry.RefreshCache(new string[2] { "primaryGroupID", "objectSid" });
						string originalPGSid = Utility.GetPrimaryGroupSid(Utility.GetSidAttribute(entry.Properties, "objectSid").ToString(), entry.Properties["primaryGroupID"].Value.ToString());
						cachedPrimaryGroupDetails.OldPrimaryGroupSid = new SecurityIdentifier(originalPGSid);
						// SecurityIdentifier compares by value here, so an object already on the
						// target group is skipped instead of being set again.
						if (cachedPrimaryGroupDetails.OldPrimaryGroupSid != setPGConfig.PrimaryGroupSid)
						{
							// OldVal and NewVal are display text: the DN looked up from the SID,
							// turned into a canonical name when it is a valid DN, otherwise left
							// as returned.
							setPGOpAction.OldVal = adOpMgr.GetDNFromSID(cachedPrimaryGroupDetails.OldPrimaryGroupSid);
							if (DistinguishedName.IsValid(setPGOpAction.OldVal))
							{
								setPGOpAction.OldVal = DNPathHelpers.GetCanonicalNameForDnS(setPGOpAction.OldVal);
							}
							setPGOpAction.NewVal = adOpMgr.GetDNFromSID(setPGConfig.PrimaryGroupSid);
							if (DistinguishedName.IsValid(setPGOpAction.NewVal))
							{
								setPGOpAction.NewVal = DNPathHelpers.GetCanonicalNameForDnS(setPGOpAction.NewVal);
							}

							// Cache New Primary
							cachedPrimaryGroupDetails.NewPrimaryGroupSid = setPGConfig.PrimaryGroupSid;

							// Change the Primary Group
							adOpMgr.SetPrimaryGroup(context.ObjectAdsPath, setPGConfig.PrimaryGroupSid);

							ADUCMenuExtension.GetLogger().Info("[SetPrimaryGroup] Success");
							// Cache Details for operations database
							setPGOpAction.Details = cachedPrimaryGroupDetails;
						}
						else
						{
							setPGOpAction.Result = ActionResult.Skiped;
							setPGOpAction.NewVal = Resources.Report_NoChange;
							setPGOpAction.OldVal = string.Empty;
						}
						// A real change and a skip both count as success for the overall status.
						output.Key.Status = StatusHelper.CalcSecondAndLaterStatus(output.Key.Status, success: true);
					}
				}
				catch (Exception ex)
				{
					// Any error while reading, looking up or setting the group marks this action
					// Failed, clears its values and keeps the LDAP error text; execution continues
					// with the group removal.
					ADUCMenuExtension.GetLogger().ErrorException("[Exception] SetPrimaryGroup |", ex);
					var ldapError = ExceptionHelper.GetLDAPErrorOrDefault(ex);
					ADUCMenuExtension.GetLogger().Error($"Details:{ldapError}");
					setPGOpAction.Result = ActionResult.Failed;
					setPGOpAction.NewVal = string.Empty;
					setPGOpAction.OldVal = string.Empty;
					setPGOpAction.OperationError = ldapError;
					output.Key.Status = StatusHelper.CalcSecondAndLaterStatus(output.Key.Status, success: false);
				}
			}
			else
			{
				setPGOpAction.Result = ActionResult.Skiped;
				setPGOpAction.NewVal = Resources.Report_NoChange;
			}

			// Save Set PG
			if (string.CompareOrdinal(context.ObjectClass, "user") == 0)
			{
				operationData.ArrObjects.Add(setPGOpAction);
			}

			var rmGroupOpAction = new OpAction()
			{
				ActionName = ActionRemoveFromGroup,
				ActionDisplay = Resources.PolicyStep_GroupMembershipPolicy_GroupMembership,
				Result = ActionResult.Success
			};

			ADUCMenuExtension.GetLogger().Info($"[RemoveFromGroups] Option: {removeConfig.RemoveFromGroups}");
			// When the option is off, the action is recorded as Skiped with the no-change text.
			if (removeConfig.RemoveFromGroups)
			{
				try
				{
					string disabledUserDn = string.Empty;
					using (var entry = context.ConnectionManager.CreateDirectoryEntry(context.ObjectAdsPath, pathIsFull: true))
					{
						// The object's distinguishedName is the value passed to
						// RemoveUserFromGroup for each group.
						disabledUserDn = entry.Properties["distinguishedName"].Value as string;
					}

					var rmGroupDetails = new RemoveGroupDetails() { Records = new List<GroupInfo>() };
					// An empty membership list gives Skiped rather than Success, and no Details
					// are attached.
					IList<string> memberOf = adOpMgr.GetMembership(context.ObjectAdsPath, "memberOf");
					if (memberOf.Count > 0)
					{
						bool hasError = false;
						bool hasSucceed = false;
						foreach (var groupDn in memberOf)
						{
							// These are set before the try so a failure record still carries
							// whatever was read; if the group entry could not be opened they stay
							// Guid.Empty and null.
							Guid guid = Guid.Empty;
							SecurityIdentifier objectSid = null;
							try
							{
								// Group DNs from memberOf are opened with pathIsFull false, unlike
								// the object's own ADsPath.
								using (var entry = context.ConnectionManager.CreateDirectoryEntry(groupDn, pathIsFull: false))
								{
									guid = entry.Guid;
									objectSid = Utility.GetSidAttribute(entry.Properties, "objectSid");
								}

								// Each group is handled in its own try, so one failing group is
								// recorded and the loop moves on to the rest.
								adOpMgr.RemoveUserFromGroup(disabledUserDn, groupDn, false);
								ADUCMenuExtension.GetLogger().Info("Successfully remove user from group: {0}", groupDn);
								hasSucceed = true;
								rmGroupDetails.Records.Add(new GroupInfo() { Complete = true, GroupDn = groupDn, GroupGuid = guid, GroupSid = objectSid });
							}
							catch (Exception ex2)
							{
								string ldapError = ExceptionHelper.GetLDAPErrorOrDefault(ex2);
								ADUCMenuExtension.GetLogger().Error("Can't remove from :{0}, Error:{1}", groupDn, ldapError);
								rmGroupDetails.Records.Add(new GroupInfo() { Complete = false, GroupDn = groupDn, Error = ldapError, GroupGuid = guid, GroupSid = objectSid });
								hasError = true;
							}
						}
						// Example: three groups, two removed and one failing, gives Partialy. The
						// overall status treats that as success, but the action Result becomes
						// Failed with the with-errors text, since only Success maps to
						// ActionResult.Success.
						var executeResult = hasSucceed ? (hasError ? ExecutionResult.Partialy : ExecutionResult.Success) : ExecutionResult.Failed;
						output.Key.Status = StatusHelper.CalcSecondAndLaterStatus(output.Key.Status, executeResult != ExecutionResult.Failed);
						// Undo restores groups only when this Result is Success, so after a
						// partial removal none of the groups are restored.
						rmGroupOpAction.Result = (executeResult == ExecutionResult.Success) ? ActionResult.Success : ActionResult.Failed;
						rmGroupOpAction.NewVal = (executeResult == ExecutionResult.Success) ? Resources.PolicyStep_GroupMembershipPolicy_RemoveFromAll : Resources.PolicyStep_GroupMembershipPolicy_RemoveWithErrors;
						rmGroupOpAction.Details = rmGroupDetails;
					}
					else
					{
						rmGroupOpAction.Result = ActionResult.Skiped;
						rmGroupOpAction.NewVal = Resources.Report_NoChange;
					}
				}
				catch (Exception ex)
				{
					// Catches errors outside the per-group loop, such as reading the DN or
					// fetching memberOf; no Details are attached then.
					ADUCMenuExtension.GetLogger().ErrorException("[Exception] RemoveFromGroups |", ex);
					var ldapError = ExceptionHelper.GetLDAPErrorOrDefault(ex);
					ADUCMenuExtension.GetLogger().Error($"Details:{ldapError}");
					rmGroupOpAction.OperationError = ldapError;
					rmGroupOpAction.Result = ActionResult.Failed;
					output.Key.Status = StatusHelper.CalcSecondAndLaterStatus(output.Key.Status, success: false);
				}
			}
			else
			{
				rmGroupOpAction.Result = ActionResult.Skiped;
				rmGroupOpAction.NewVal = Resources.Report_NoChange;
			}


			// Save Remove From Groups
			operationData.ArrObjects.Add(rmGroupOpAction);

			ADUCMenuExtension.GetLogger().Trace("Execute<<");

			return output;
		}

		/// <summary>
		/// Reverses an earlier Execute from the OperationData in undoOpInfo, restoring group
		/// memberships first and the primary group second. The result has the same shape as
		/// Execute's, with undo action names.
		/// </summary>
		public KeyValuePair<OperationResult, OperationData> Undo(IExecutionContext context, ObjectOperation undoOpInfo)
		{
			ADUCMenuExtension.GetLogger().Trace("Undo Execute>>");
			var operationData = new OperationData()
			{
				ArrObjects = new List<OpAction>(),
				ObjectId = context.ObjectGuid,
				Target = TargetSystem.Ad,
				ObjectRawDN = context.RawDN
			};
			var output = new KeyValuePair<OperationResult, OperationData>(new OperationResult(), operationData);

			// Default value for main operation
			output.Key.Status = ExecutionResult.Success;




			bool isUser = (string.CompareOrdinal(context.ObjectClass, "user") == 0);

			var adOpMgr = new ADOperationsMgr(context.ConnectionManager);

			PrimaryGroupDetails prevPG = null;
			// A missing action yields null, and the as casts yield null on a Details type
			// mismatch; either case makes the matching undo step Skiped.
			var setPG = OpAction.GetActionByName(undoOpInfo.OpeartionData.ArrObjects, ActionSetPrimaryGroup);
			if (setPG != null)
			{
				prevPG = setPG.Details as PrimaryGroupDetails;
			}

			RemoveGroupDetails prevGroups = null;
			var prevRmMembership = OpAction.GetActionByName(undoOpInfo.OpeartionData.ArrObjects, ActionRemoveFromGroup);
			if (prevRmMembership != null)
			{
				prevGroups = prevRmMembership.Details as RemoveGroupDetails;
			}

			var undoRmGroupOpAction = new OpAction()
			{
				ActionName = ActionUndoRemoveFromGroup,
				ActionDisplay = Resources.PolicyStep_GroupMembershipPolicy_GroupMembership,
				Result = ActionResult.Success
			};


			// Undo RemoveFromGroups
			if (prevRmMembership != null && prevRmMembership.Result == ActionResult.Success
				 && prevGroups != null && prevGroups.Records.Count > 0)
			{
				try
				{
					// Disabled Object DN
					string disabledUserDn = string.Empty;
					using (var entry = context.ConnectionManager.CreateDirectoryEntry(context.ObjectAdsPath, pathIsFull: true))
					{
						disabledUserDn = entry.Properties["distinguishedName"].Value as string;
					}

					var undoRmGroupDetails = new RemoveGroupDetails() { Records = new List<GroupInfo>() };

					if (prevGroups.Records.Count > 0)
					{
						bool hasError = false;
						bool hasSucceed = false;
						foreach (var item in prevGroups.Records)
						{
							Guid guid = Guid.Empty;
							SecurityIdentifier objectSid = item.GroupSid;
							string groupDn = item.GroupDn;
							try
							{
								// Each group is opened again by its stored SID rather than its
								// stored DN, and groupDn is refreshed from the entry, so the log
								// and record show the group's current DN.
								using (
									var entry = context.ConnectionManager.CreateDirectoryEntry(
										ADOperationsMgr.GetDNBySid(item.GroupSid, context.ConnectionManager.ServerName), pathIsFull: true
									)
								)
								{
									guid = entry.Guid;
									groupDn = (string)entry.Properties["distinguishedName"].Value;

									bool patternFound = false;

									adOpMgr.AddUserToGroup(disabledUserDn, entry, ref patternFound);
								}
								ADUCMenuExtension.GetLogger().Info("Successfully restore object in group: {0}", groupDn);
								hasSucceed = true;
								undoRmGroupDetails.Records.Add(new GroupInfo() { Complete = true, GroupDn = groupDn, GroupGuid = guid, GroupSid = objectSid });
							}
							catch (Exception ex2)
							{
								string ldapError = ExceptionHelper.GetLDAPErrorOrDefault(ex2);
								ADUCMenuExtension.GetLogger().Error("Can't restore from :{0}, Error:{1}", groupDn, ldapError);
								undoRmGroupDetails.Records.Add(new GroupInfo() { Complete = false, GroupDn = groupDn, Error = ldapError, GroupGuid = guid, GroupSid = objectSid });
								hasError = true;
							}
						}

						// Same mapping as in Execute: any failed group turns the action Result
						// into Failed with the with-errors text, while the overall status counts
						// only a total failure as failure.
						var executeResult = hasSucceed ? (hasError ? ExecutionResult.Partialy : ExecutionResult.Success) : ExecutionResult.Failed;
						output.Key.Status = StatusHelper.CalcSecondAndLaterStatus(output.Key.Status, executeResult != ExecutionResult.Failed);
						undoRmGroupOpAction.Result = (executeResult == ExecutionResult.Success) ? ActionResult.Success : ActionResult.Failed;
						undoRmGroupOpAction.NewVal = (executeResult == ExecutionResult.Success) ? Resources.PolicyStep_GroupMembershipPolicy_RestoreFromAll : Resources.PolicyStep_GroupMembershipPolicyRestoreWithErrors;
						undoRmGroupOpAction.Details = undoRmGroupDetails;
					}
					else
					{
						undoRmGroupOpAction.Result = ActionResult.Skiped;
						undoRmGroupOpAction.NewVal = Resources.Report_NoChange;
					}
				}
				catch (Exception ex)
				{
					ADUCMenuExtension.GetLogger().ErrorException("[Exception] RestoreFromGroups |", ex);
					var ldapError = ExceptionHelper.GetLDAPErrorOrDefault(ex);
					ADUCMenuExtension.GetLogger().Error($"Details:{ldapError}");
					undoRmGroupOpAction.OperationError = ldapError;
					undoRmGroupOpAction.Result = ActionResult.Failed;
					output.Key.Status = StatusHelper.CalcSecondAndLaterStatus(output.Key.Status, success: false);
				}
			}
			else
			{
				undoRmGroupOpAction.Result = ActionResult.Skiped;
				undoRmGroupOpAction.NewVal = Resources.Report_NoChange;
			}

			// Save Restore Groups
			operationData.ArrObjects.Add(undoRmGroupOpAction);

			var undoPGOpAction = new OpAction()
			{
				ActionName = ActionUndoSetPrimaryGroup,
				ActionDisplay = Resources.PolicyStep_GroupMembershipPolicy_PrimaryGroup,
				Result = ActionResult.Success
			};

			// Undo Set Primary Group
			if (isUser && setPG != null && setPG.Result == ActionResult.Success
				&& prevPG != null && prevPG.OldPrimaryGroupSid != null)
			{
				try
				{
					// Read Current Primary Group ID
					var secondaryPGDetails = new PrimaryGroupDetails();
					using (var entry = context.ConnectionManager.CreateDirectoryEntry(context.ObjectAdsPath, pathIsFull: true))
					{
						// Reads the object's current primary group so the undo record can show
						// what it changes from.
						entry.RefreshCache(new string[2] { "primaryGroupID", "objectSid" });
						string secondaryPGSid = Utility.GetPrimaryGroupSid(Utility.GetSidAttribute(entry.Properties, "objectSid").ToString(), entry.Properties["primaryGroupID"].Value.ToString());
						secondaryPGDetails.OldPrimaryGroupSid = new SecurityIdentifier(secondaryPGSid);

						// The newPGSid of the main operation will be the oldPGSid in the data of the undo operation.
						// This is for identifying and removing the user from the new primary group that have been added previously.
						SecurityIdentifier newPGSid = prevPG.NewPrimaryGroupSid;

						// Example: if the object is already back on its original primary group,
						// nothing is set and the action is Skiped.
						if (secondaryPGDetails.OldPrimaryGroupSid != prevPG.OldPrimaryGroupSid)
						{
							undoPGOpAction.OldVal = adOpMgr.GetDNFromSID(secondaryPGDetails.OldPrimaryGroupSid);
							if (DistinguishedName.IsValid(undoPGOpAction.OldVal))
							{
								undoPGOpAction.OldVal = DNPathHelpers.GetCanonicalNameForDnS(undoPGOpAction.OldVal);
							}
							undoPGOpAction.NewVal = adOpMgr.GetDNFromSID(prevPG.OldPrimaryGroupSid);
							if (DistinguishedName.IsValid(undoPGOpAction.NewVal))
							{
								undoPGOpAction.NewVal = DNPathHelpers.GetCanonicalNameForDnS(undoPGOpAction.NewVal);
							}

							// Cache New Primary
							secondaryPGDetails.NewPrimaryGroupSid = prevPG.OldPrimaryGroupSid;

							// Change the Primary Group
							adOpMgr.SetPrimaryGroup(context.ObjectAdsPath, prevPG.OldPrimaryGroupSid);

							// Try remove user from the new pg group
							try
							{
								// Get DN of the new primary group
								var newPGDn = ADOperationsMgr.GetDNBySid(newPGSid, adOpMgr.ConnectionManager.ServerName);

								// Remove
								adOpMgr.RemoveUserFromGroup(context.RawDN, newPGDn, true);
							}
							catch (Exception ex)
							{
								ADUCMenuExtension.GetLogger().TraceException("RemoveUserFromGroup", ex);
							}

							ADUCMenuExtension.GetLogger().Info("[SetPrimaryGroup] Success");
							// Cache Details for operations database
							undoPGOpAction.Details = secondaryPGDetails;
						}
						else
						{
							undoPGOpAction.Result = ActionResult.Skiped;
							undoPGOpAction.NewVal = Resources.Report_NoChange;
							undoPGOpAction.OldVal = string.Empty;
						}
						// A restore and a skip both count as success for the overall status.
						output.Key.Status = StatusHelper.CalcSecondAndLaterStatus(output.Key.Status, success: true);
					}
				}
				catch (Exception ex)
				{
					// Any error in reading, lookup or setting marks the undo action Failed with
					// cleared values and the LDAP error text.
					ADUCMenuExtension.GetLogger().ErrorException("[Exception] SetPrimaryGroup |", ex);
					var ldapError = ExceptionHelper.GetLDAPErrorOrDefault(ex);
					ADUCMenuExtension.GetLogger().Error($"Details:{ldapError}");
					undoPGOpAction.Result = ActionResult.Failed;
					undoPGOpAction.NewVal = string.Empty;
					undoPGOpAction.OldVal = string.Empty;
					undoPGOpAction.OperationError = ldapError;
					output.Key.Status = StatusHelper.CalcSecondAndLaterStatus(output.Key.Status, success: false);
				}
			}
			else
			{
				undoPGOpAction.Result = ActionResult.Skiped;
				undoPGOpAction.NewVal = Resources.Report_NoChange;
			}

			// Save Set PG
			if (isUser)
			{
				operationData.ArrObjects.Add(undoPGOpAction);
			}
			ADUCMenuExtension.GetLogger().Trace("Undo Execute<<");

			return output;
		}

	}
}
