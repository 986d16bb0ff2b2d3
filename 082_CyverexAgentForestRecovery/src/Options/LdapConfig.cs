namespace Cyverex.Agent.ForestRecovery.Options
{
	/// <summary>
	/// The defaults point at the directory server on this host.
	/// </summary>
	public class LdapConfig
	{
		public string LdapServer { get; set; } = "LDAP://127.0.0.1";
		public LdapAttributes Attributes { get; set; } = new();
		public LdapKnownDn KnownDn { get; set; } = new();
	}

	/// <summary>
	/// These are partial distinguished names with no domain suffix. They must be joined to a base
	/// DN before use.
	/// </summary>
	public class LdapKnownDn
	{
		public string RootDSE { get; set; } = "rootDSE";
		public string DfsrSysvolSubscription { get; set; } = "CN=SYSVOL Subscription,CN=Domain System Volume,CN=DFSR-LocalSettings";
		public string FrsSysvolSubscription { get; set; } = "CN=Domain System Volume (SYSVOL share),CN=NTFRS Subscriptions";
		public string DfsrTopologySysVolGlobalSettingsDN { get; set; } = "CN=Topology,CN=Domain System Volume,CN=DFSR-GlobalSettings,CN=System";
		public string FrsSysVolSystemDN { get; set; } = "CN=Domain System Volume (SYSVOL share),CN=File Replication Service,CN=System";
	}

	/// <summary>
	/// LDAP attribute names as the directory spells them. Changing one changes which attribute is
	/// read or written.
	/// </summary>
	public class LdapAttributes
	{
		public string ConfigurationNC { get; set; } = "configurationNamingContext";
		public string DefaultNC { get; set; } = "defaultNamingContext";
		public string SchemaNC { get; set; } = "schemaNamingContext";
		public string DsServiceName { get; set; } = "dsServiceName";
		public string Options { get; set; } = "options";
		public string ServerName { get; set; } = "serverName";
		public string ServerReference { get; set; } = "serverReference";
		public string DnsHostName { get; set; } = "dNSHostName";
		public string Cn { get; set; } = "cn";
		public string DistinguishedName { get; set; } = "distinguishedName";
		public string FsmoRoleOwner { get; set; } = "fsmoRoleOwner";
		public string RIDManagerReference { get; set; } = "rIDManagerReference";
		public string RIDAvailablePool { get; set; } = "rIDAvailablePool";
		public string InvalidateRidPool { get; set; } = "invalidateRidPool";
		public string ObjectSid { get; set; } = "objectSid";
		public string DfsrRootPath { get; set; } = "msDFSR-RootPath";
		public string DfsrStagingPath { get; set; } = "msDFSR-StagingPath";
		public string FrsRootPath { get; set; } = "fRSRootPath";
		public string FrsStagingPath { get; set; } = "fRSStagingPath";
	}
}
