/*
 * Summarises one group policy rule's run as flat counters and settings. Build reads the rule's
 * deactivation flag and restriction settings, counts entries of each audit item type in the
 * context's audit log, and takes the number of groups queued for processing. The type has no other
 * behaviour. Its values reflect the audit log as it stands when Build is called, so Build must run
 * after the processing that fills that log.
 */
using System;
using System.Linq;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;

namespace Cyverex.PolicyManager.Groups {
	public class AuditLogPsObject {
		public bool Disabled { get; set; }
		public int Errors { get; set; }
		public int ExcludedGroupsDueToViolation { get; set; }
		public int TotalObjects { get; set; }
		public int NewObjects { get; set; }
		public int PublishedGroups { get; set; }
		public int UnPublishedGroups { get; set; }
		public int MaxMemberViolationGroups { get; set; }
		public int TotalNonEligibleMembers { get; set; }
		public bool TimeLimitedMembershipEnforced { get; set; }
		public int EligiblePeriod { get; set; }
		public int MembersScheduledToRemove { get; set; }
		public int CleanedupObjects { get; set; }
		public int NotFoundObjects { get; set; }
		public int CancelledApproval { get; set; }
		public int CancelledTgm { get; set; }

		/// <summary>
		/// ExcludedGroupsDueToViolation sums three exclusion counts: objects managed by another
		/// rule, synced objects, and dynamic-membership groups, so 2, 1 and 0 give 3.
		/// TotalNonEligibleMembers counts members found when the action is Keep, and removed
		/// members otherwise. When RestrictionSettings is null, that comparison is false and the
		/// removed count is used.
		/// </summary>
		internal static AuditLogPsObject Build(PSGroupPolicyRule groupRule, RestrictedGroupContext context) {
			// TimeLimitedMembershipEnforced needs TimeLimited expiration and a positive MaxPeriod.
			// EligiblePeriod is MaxPeriod only when it is positive, and 0 otherwise, including
			// when the settings are null. So TimeLimited with MaxPeriod 30 gives true and 30,
			// while MaxPeriod 0 gives false and 0.
			AuditLogPsObject logObject = new() {
				Disabled = groupRule.Deactivated,
				Errors = context.AuditLog.GetErrorsCount(),
				ExcludedGroupsDueToViolation = context.AuditLog.GetItemCount(RgAuditItemType.ObjectManagedByOtherRule) +
				                               context.AuditLog.GetItemCount(RgAuditItemType.SyncedObjectExcludedFromScope) +
				                               context.AuditLog.GetItemCount(RgAuditItemType.DynamicMembershipGroupExcludedFromScope),
				TotalObjects = context.GroupsToProcess.Count,
				NewObjects = context.AuditLog.GetItemCount(RgAuditItemType.NewGroup),

				PublishedGroups = context.AuditLog.GetItemCount(RgAuditItemType.Published),
				UnPublishedGroups = context.AuditLog.GetItemCount(RgAuditItemType.Unpublished),
				MaxMemberViolationGroups = context.AuditLog.GetItemCount(RgAuditItemType.MemberCountViolation),
				TotalNonEligibleMembers = groupRule.RestrictionSettings?.NonEligibleMemberAction == NonEligibleMemberAction.Keep
					? context.AuditLog.GetItemCount(RgAuditItemType.NotEligibleMemberFound)
					: context.AuditLog.GetItemCount(RgAuditItemType.NotEligibleMemberRemoved),
				TimeLimitedMembershipEnforced =
					groupRule.RestrictionSettings?.MembershipExpiration == MembershipExpiration.TimeLimited
					&& groupRule.RestrictionSettings?.MaxPeriod > 0,
				EligiblePeriod = groupRule.RestrictionSettings?.MaxPeriod > 0 ? groupRule.RestrictionSettings.MaxPeriod : 0,
				MembersScheduledToRemove = context.AuditLog.GetItemCount(RgAuditItemType.RemoveMemberScheduled),
				CleanedupObjects = context.AuditLog.GetItemCount(RgAuditItemType.GroupCleanup),
				NotFoundObjects = context.AuditLog.GetItemCount(RgAuditItemType.GroupNotFound),
				CancelledApproval = context.AuditLog.GetItemCount(RgAuditItemType.ApprovalRequestCancelled),
				CancelledTgm = context.AuditLog.GetItemCount(RgAuditItemType.TgmCancelled)
			};
			return logObject;
		}
	}
}
