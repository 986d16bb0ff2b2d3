namespace Cyverex.Agent.ForestRecovery.Security.Native
{
	/// <summary>
	/// Values combine by bitwise OR and must stay equal to the Win32 NETSETUP_ constants passed to
	/// NetJoinDomain.
	/// </summary>
	[Flags]
	public enum JoinOptions
	{
		NETSETUP_JOIN_DOMAIN = 0x00000001,   // Machine is to be joined to a domain.
		NETSETUP_ACCT_CREATE = 0x00000002,   // Create the domain account. 
		NETSETUP_ACCT_DELETE = 0x00000004,   // Delete the domain account.
		NETSETUP_WIN9X_UPGRADE = 0x00000010, // This is a Windows 9xMillennium upgrade.
		NETSETUP_DOMAIN_JOIN_IF_JOINED = 0x00000020, // Allows an already joined computer to be joined to a
		// different domain. Must be used with NETSETUP_JOIN_DOMAIN.
		NETSETUP_JOIN_UNSECURE = 0x00000040,      // Performs an unsecure join.
		NETSETUP_MACHINE_PWD_PASSED = 0x00000080, // Indicates that the machine password is being passed in the
												  // *Password* parameter. Should be combined with NETSETUP_JOIN_DOMAIN.
		NETSETUP_DEFER_SPN_SET = 0x00000100,      // Specifies that SPN registration is to be skipped.
	}
}
