namespace Cyverex.Graph.PowerShell
{
	/// <summary>
	/// CGraph resource types.
	/// </summary>
	public static class CGraphResourceType
	{
		public const string Contract = "contract";
		public const string Contracts = "contracts";
		public const string DeviceAppManagement = "deviceappmanagement";
		public const string DeviceManagement = "devicemanagement";
		public const string Device = "device";
		public const string Devices = "devices";
		public const string Directory = "directory";
		public const string DirectoryObject = "directoryobject";
		public const string DirectoryObjects = "directoryobjects";
		public const string DirectoryRole = "directoryrole";
		public const string DirectoryRoles = "directoryroles";
		public const string DirectoryRoleTemplate = "directoryroletemplate";
		public const string DirectoryRoleTemplates = "directoryroletemplates";
		public const string DomainDnsRecord = "domaindnsrecord";
		public const string DomainDnsRecords = "domaindnsrecords";
		public const string Domain = "domain";
		public const string Domains = "domains";
		public const string DriveMy = "mydrive";
		public const string Drive = "drive";
		public const string Drives = "drives";
		public const string EducationRoot = "educationroot";
		public const string GroupLifecyclePolicy = "grouplifecyclepolicy";
		public const string GroupLifecyclePolicies = "grouplifecyclepolicies";
		public const string Group = "group";
		public const string Groups = "groups";
		public const string GroupSetting = "groupsetting";
		public const string GroupSettings = "groupsettings";
		public const string GroupSettingTemplate = "groupsettingtemplate";
		public const string GroupSettingTemplates = "groupsettingtemplates";
		public const string Invitation = "invitation";
		public const string Invitations = "invitations";
		public const string Me = "me";
		public const string Organization = "organization";
		public const string Organizations = "organizations";
		public const string Planner = "planner";
		public const string ReportRoot = "reportroot";
		public const string SchemaExtension = "schemaextension";
		public const string SchemaExtensions = "schemaextensions";
		public const string Share = "share";
		public const string Shares = "shares";
		public const string Site = "site";
		public const string Sites = "sites";
		public const string SubscribedSku = "subscribedsku";
		public const string SubscribedSkus = "subscribedskus";
		public const string Subscription = "subscription";
		public const string Subscriptions = "subscriptions";
		public const string User = "user";
		public const string Users = "users";
		public const string Workbook = "workbook";
		public const string Workbooks = "workbooks";
	}
}
