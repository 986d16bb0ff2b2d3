/*
 * Carries a rule id with flags for whether approval is enabled, whether owners approve, and
 * whether people may join and leave.
 */
using System;
using System.Management.Automation;

namespace Cyverex.PolicyManager.Groups {
	public class ApprovalInformation {
		public Guid RuleId { get; set; }
		public bool ApprovalEnabled { get; set; }
		public bool ApprovalByOwners { get; set; }
		public bool AllowPeopleToJoinAndLeave { get; set; }
	}
}
