using Cyverex.Agent.ForestRecovery.Contracts;

namespace Cyverex.Agent.ForestRecovery.Options
{
	/// <summary>
	/// Timeouts here are in seconds, and attempt counts are totals, as the property comments state.
	/// </summary>
	public class RestoreConfig
	{
		/// <summary>
		/// Root location of mount backup.
		/// </summary>
		public string MountBackupRootPath { get; set; } = "%TEMP%";

		/// <summary>
		/// DSRM Logon
		/// </summary>
		public DsrmAdminLogon DsrmAdminLogon { get; set; } = DsrmAdminLogon.ADDSStopped;

		/// <summary>
		/// Number of second to wait for DNS. (applies to each attempt)
		/// After given time iteration is aborted to next one that comes beforehand.
		/// </summary>
		public int WaitDNSTimeout { get; set; } = 1200;

		/// <summary>
		/// Number of attempts to Wait for DNS.
		/// </summary>
		public int WaitDNSAttempts { get; set; } = 30;

		/// <summary>
		/// Restart DNS after n attempts if times-out happens again
		/// </summary>
		public int RestartDNSOnAttempt { get; set; } = 5;

		/// <summary>
		/// Number of second to wait for NTDS. (applies to each attempt)
		/// after given time iteration is aborted to next one that comes beforehand.
		/// </summary>
		public int WaitNTDSTimeout { get; set; } = 120;

		/// <summary>
		/// Number of attempts to Wait for NTDS.
		/// </summary>
		public int WaitNTDSAttempts { get; set; } = 30;

		/// <summary>
		/// Number of attempts to replicate from partners.
		/// </summary>
		public int ReplicationAttempts { get; set; } = 10;

		/// <summary>
		/// Number of seconds to wait before next attempt when connection to Partners fails and is not timeout.
		/// </summary>
		public int ReplicationNextAttemptTimeout { get; set; } = 30;

		/// <summary>
		/// Number of second to wait for Repadmin untill timeout. (applies to each attempt)
		/// </summary>
		public int RepadminTimeout { get; set; } = 600;

		/// <summary>
		/// Number of second to wait for Showrepl untill timeout. (applies to each attempt)
		/// </summary>
		public int ShowReplTimeout { get; set; } = 30;

		/// <summary>
		/// Number of attempts Showrepl.
		/// </summary>
		public int ShowReplAttempts { get; set; } = 10;

		/// <summary>
		/// Number of attempts to dcpromo discover domains.
		/// </summary>
		public int DCPromoDiscoverDomainAttemts { get; set; } = 10;

		/// <summary>
		/// Number of seconds to wait before next dcpromo discover domains when failed.
		/// </summary>
		public int DCPromoDiscoverDomainNextAttemptTimeout { get; set; } = 60;

		/// <summary>
		/// Number of attempts to run Showrepl and repadmin after dcpromo discover domains.
		/// </summary>
		public int TestInstallDCAttempts { get; set; } = 10;

		/// <summary>
		/// Number of seconds to wait before next dcpromo discover domains if not timeout error was detected.
		/// </summary>
		public int TestInstallDCNextAttemptTimeout { get; set; } = 60;
	}
}
