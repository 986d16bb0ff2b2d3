/*
 * Pairs a display name with a MembershipTypenum value; both are set by the constructor and stay
 * writable afterwards.
 */
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
	public class GroupMembershipTypeItem
	{
		public GroupMembershipTypeItem(System.String name, MembershipTypenum value)
		{
			GMName = name;
			Value = value;
		}

		public System.String GMName { get; set; }
		public MembershipTypenum Value { get; set; }
	}
}
