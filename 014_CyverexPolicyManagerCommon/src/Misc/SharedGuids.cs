using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.Common.Misc
{
    /// <summary>
    /// Ids of the built-in rules. The ids themselves are not in the sources: each is declared with no value
    /// (Guid.Empty, empty lists), so no rule is taken for a built-in one until the real ids are supplied; only the keys
    /// of the program's own caches and dictionaries (at the end) carry values, distinct ones of this program.
    /// </summary>
    public static class SharedGuids
    {
        /// <summary>
        /// The self-service web query that the admin-unit tree shows; no rule of that id is stored.
        /// </summary>
        public static readonly Guid FakeSelfServiceQuery;

        /// <summary>
        /// The built-in self-service admin unit ("My Profile &amp; Password"), which the API and the portal add for
        /// callers with self-service access; no unit of that id is stored.
        /// </summary>
        public static readonly Guid PredefinedAdminUnitMyProfileAndPassword;

        /// <summary>
        /// Built-in web queries whose result grids hide some columns (service adoption here; licence optimisation,
        /// Office 365 active and deleted users, security, distribution and Office 365 groups stand with the keys below).
        /// </summary>
        public static readonly Guid ServiceAdoptionRuleId;

        /// <summary>
        /// The entry that separates groups in a web query's list of actions.
        /// </summary>
        public static readonly Guid DelimiterId;

        /// <summary>
        /// The self-service actions.
        /// </summary>
        public static readonly IReadOnlyList<Guid> SSActionsRules = new Guid[0];

        /// <summary>
        /// The dashboard web queries.
        /// </summary>
        public static readonly IReadOnlyList<Guid> DashboardRules = new Guid[0];

        // The built-in rules, templates and admin units that 009, 012, 031 and 033 name. As above, the ids are not
        // in the sources, so each is declared with no value.
        public static readonly Guid AddToGroupRuleId;
        public static readonly Guid ADGroupManagerGroupManagementSSNotificationRuleId;
        public static readonly Guid ADGroupsCertificationReviewRuleId;
        public static readonly Guid ADGroupsEnforceLicensesRule;
        public static readonly Guid ADGroupsValidateLicensesRule;
        public static readonly Guid ADGroupsWithMembershipBelowThresholdGuid;
        public static readonly Guid ADUsersEnforceLicensesRule;
        public static readonly Guid ADUsersHybridInactiveRuleId;
        public static readonly Guid ADUsersNotifyManagerSubordinateAccountExpiringRuleId;
        public static readonly Guid ADUsersSetOffice365MailboxSettingsGuid;
        public static readonly Guid ADUsersSetProxyAddressesRuleId;
        public static readonly Guid ADUsersTeamsDirectRoutingAssignmentRuleId;
        public static readonly Guid ADUsersUpdateOracleDatabaseRuleId;
        public static readonly Guid ADUsersUpdateSQLDatabaseRuleId;
        public static readonly Guid ADUsersValidateLicensesRule;
        public static readonly Guid ADUsersWithO365LicensesRule;
        public static readonly Guid AnalyticsCollectionOffice365;
        public static readonly Guid AnalyticsCollectionTeamsUsageRuleId;
        public static readonly Guid CertifyRuleId;
        public static readonly Guid ChangeHistoryArchiveRuleId;
        public static readonly Guid ClearVaObjectsRule;
        public static readonly Guid CloneUserRule;
        public static readonly Guid DefaultDeleteAdObjectsRuleId;
        public static readonly Guid DefaultDeleteGPOObjectsRuleId;
        public static readonly Guid DefaultLicenseOptimizationGCCRuleId;
        public static readonly Guid DefaultLicenseOptimizationRuleId;
        public static readonly Guid DefaultUpdateGPOObjectPropertiesRuleId;
        public static readonly Guid EditWebLicenseQuotaRule;
        public static readonly Guid ExchangeDistributionGroupsWithMembershipBelowThresholdGuid;
        public static readonly Guid FakeDashBoardsQuery;
        public static readonly Guid GroupPropertiesRule;
        public static readonly Guid ImportOracleDataCreateADUsersRuleId;
        public static readonly Guid ImportOracleDataCreateADUsersWithRemoteLinkedMailboxRuleId;
        public static readonly Guid ImportSQLDataCreateADUsersRuleId;
        public static readonly Guid ImportSQLDataCreateADUsersWithRemoteLinkedMailboxRuleId;
        public static readonly Guid JoinGroupsObjectPicker;
        public static readonly Guid LicenseChangeRule;
        public static readonly Guid MicrosoftTeamsCertificationReviewRuleId;
        public static readonly Guid MicrosoftTeamsChannelsRuleId;
        public static readonly Guid MyOffice365DLsRuleId;
        public static readonly Guid NewDistributionListRuleId;
        public static readonly Guid NewDLGroupRule;
        public static readonly Guid NewEquipmentMailboxRule;
        public static readonly Guid NewLinkedMailboxRule;
        public static readonly Guid NewOffice365SharedMailbox;
        public static readonly Guid NewRoomMailboxRule;
        public static readonly Guid NewSharedMailboxRule;
        public static readonly Guid NewUserO365Rule;
        public static readonly Guid NewUserRule;
        public static readonly Guid NewUserWithLinkedMailboxRule;
        public static readonly Guid NotifyRulesErrorsRule;
        public static readonly Guid O365LicenseADRule;
        public static readonly Guid O365LicenseRule;
        public static readonly Guid ObjectHistoryAction;
        public static readonly Guid Office365DistributionGroupsWithMembershipBelowThresholdGuid;
        public static readonly Guid Office365GetEnableRule;
        public static readonly Guid Office365GroupsWebPickerRuleId;
        public static readonly Guid Office365LicenseQuotaReport;
        public static readonly Guid Office365Mailbox;
        public static readonly Guid Office365SharedMailboxProperties;
        public static readonly Guid Office365UseDetails;
        public static readonly Guid Office365UsersandGuestsInactiveRuleId;
        public static readonly Guid Office365UsersLicenseOptimizationTemplate;
        public static readonly Guid Office365UsersUpdateUsageLocationRuleId;
        public static readonly Guid Office365UsersValidateLicenseRuleId;
        public static readonly Guid Office365UsersWebPickerRuleId;
        public static readonly Guid OrganizationalUnitsMoveWebPickerRuleId;
        public static readonly Guid OrganizationalUnitsTrustedWebPickerRuleId;
        public static readonly Guid OrganizationalUnitsWebPickerRuleId;
        public static readonly Guid PasswordFineGrainedPolicyRuleId;
        public static readonly Guid PasswordPolicyRuleId;
        public static readonly Guid PredefinedNewUserCreateRemoteMailbox;
        public static readonly Guid PredefinedNewUserEnforceLicense;
        public static readonly Guid PredefinedNewUserEnforceLicenseTemplate;
        public static readonly Guid PredefinedNewUserMailboxPostCreationTemplate;
        public static readonly Guid PredefinedNewUserOneDrivePostCreation;
        public static readonly Guid PredefinedNewUserOneDrivePostCreationTemplate;
        public static readonly Guid PriorityBookingRule;
        public static readonly Guid ReplicationRule;
        public static readonly Guid ResetPasswordRuleId;
        public static readonly Guid RunReportAction;
        public static readonly Guid SelfServicePasswordSelfServiceEnrollmentDetailsRuleId;
        public static readonly Guid SSChangeMyPassword;
        public static readonly Guid SSUserPropertiesRule;
        public static readonly Guid SuspendGroupRule;
        public static readonly Guid SuspendUserRule;
        public static readonly Guid TeamsVoiceSettingsDirectRoutingAssignmentRuleId;
        public static readonly Guid TemplateUserPropertiesRule;
        public static readonly Guid TextFileCreateADUsersRuleId;
        public static readonly Guid TextFileCreateADUsersWithRemoteLinkedMailboxRuleId;
        public static readonly Guid TextFileDAUpdateADUsersPropertiesGuid;
        public static readonly Guid UndoSuspendGroupRule;
        public static readonly Guid UndoSuspendUserRule;
        public static readonly Guid UserPropertiesRule;
        public static readonly Guid WebActionApproveOrRejectRuleId;
        public static readonly Guid WebQueryAdRecycleBinUsersRuleId;
        public static readonly Guid WebQueryOffice365RecycleBinGroupsRuleId;
        public static readonly Guid WebQueryOffice365SkypeUsersOnlineRuleId;

        /// <summary>
        /// The enterprise search web queries.
        /// </summary>
        public static readonly IReadOnlyList<Guid> EnterpriseSearchRules = new Guid[0];

        /// <summary>
        /// The rules the Essentials edition leaves out.
        /// </summary>
        public static readonly IReadOnlyList<Guid> ExcludedFromEssensials = new Guid[0];

        /// <summary>
        /// The self-service queries that take no global-catalog scope.
        /// </summary>
        public static readonly IReadOnlyList<Guid> NotGCSelfServiceRules = new Guid[0];

        /// <summary>
        /// The rules that come with the product.
        /// </summary>
        public static readonly IReadOnlyList<Guid> PredefinedRules = new Guid[0];

        /// <summary>
        /// The self-service views.
        /// </summary>
        public static readonly IReadOnlyList<Guid> SSViewsRules = new Guid[0];

        /// <summary>
        /// The global-catalog categories, each with the web queries that share its scope.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, Guid[]> GCCategoryMap = new Dictionary<string, Guid[]>();

        /// <summary>
        /// Each predefined user rule with the template it was made from.
        /// </summary>
        public static readonly IReadOnlyDictionary<Guid, Guid> PredefinedUserRules = new Dictionary<Guid, Guid>();

        /// <summary>
        /// The rules whose stored web form is replaced when its UpgradeCode is below the number given here.
        /// </summary>
        public static readonly IReadOnlyDictionary<Guid, int> UpgradePostRunRulesList = new Dictionary<Guid, int>();

        // Keys of this program's own caches and dictionaries: the SA cache table (ADAttrbuteSchemaCacheData,
        // ADCheckSettingsLastData, ArchiveRule, LicenseOptimizationRuleId), Office365Usage, and the rules that key the
        // dictionaries of DbManager, RuleManager.SharedState and the runbook template wizard. The product's ids are not in the
        // sources; these values are this program's own, distinct so that no two keys collide.
        public static readonly Guid ADAttrbuteSchemaCacheData = new Guid("0b839499-67b7-4a9c-b5fc-f4d33d59f727");
        public static readonly Guid ADCheckSettingsLastData = new Guid("672bbbf4-2095-4826-a25b-12dd70c0bb45");
        public static readonly Guid ApprovalDashboardWebQueryRuleId = new Guid("10079cd0-b91b-4718-adbd-788aa4acebcd");
        public static readonly Guid ArchiveRule = new Guid("4af9055b-b190-432a-a6ff-336228b76f08");
        public static readonly Guid CertificationDashboardWebQueryRuleId = new Guid("fc84bc62-859f-453b-a97e-33621677318e");
        public static readonly Guid GeneratedReportsDashboardWebQueryRuleId = new Guid("56ab5c86-c603-4860-8d3e-6a86a0af093f");
        public static readonly Guid ImportOracleDataCreateOffice365UsersGuid = new Guid("d99edf75-6f78-4a51-9889-a059bbb737e4");
        public static readonly Guid ImportOracleDataSuspendOffice365Users = new Guid("f541c4ca-7db0-4b23-980c-3d2ffce3a070");
        public static readonly Guid ImportOracleDataUpdateOffice365UsersGuid = new Guid("bf8a22a2-20d3-41d7-94a1-894097cee47f");
        public static readonly Guid ImportSqlDataCreateOffice365UsersGuid = new Guid("9ec0a3c3-6b2d-462d-8093-6a58d00f0f75");
        public static readonly Guid ImportSQLDataSuspendOffice365Users = new Guid("d3bda9db-5567-49e6-9be1-95d40f2bc33e");
        public static readonly Guid ImportSqlDataUpdateOffice365UsersGuid = new Guid("a462cf4e-8a10-492f-b0bc-fe0fc9b5abd2");
        public static readonly Guid LicenseOptimizationRuleId = new Guid("85e8a26f-1ad4-4fc5-94ab-de95943665a3");
        public static readonly Guid MailboxSharedRuleId = new Guid("e2af4529-afe5-4012-a31c-dfe0977e2ba4");
        public static readonly Guid Office365LicenseQuaotasDashboardWebQueryRuleId = new Guid("65420f10-bd82-4bad-8c49-3281a658c9a2");
        public static readonly Guid Office365Usage = new Guid("eba14fc6-018e-4126-b7f8-8f51e31ac03a");
        public static readonly Guid Office365UsersEnforceLicense = new Guid("a66f84c7-6450-47c7-8de9-a02370fd9d60");
        public static readonly Guid Office365UsersEnforceMultiFactorAuthenticationMFA = new Guid("a1c325d5-7f97-4554-8172-c5097a1d284a");
        public static readonly Guid Office365UsersMailboxPostCreationTasksGuid = new Guid("deefe21e-0578-44a2-840e-bea1402652fe");
        public static readonly Guid Office365UsersOneDrivepostcreationtasks = new Guid("5f64e0ed-f269-46cf-b6a2-72b533675fd8");
        public static readonly Guid Office365UsersSkypepostcreationtasks = new Guid("4fcea357-b7f1-4a27-b868-8035256585ff");
        public static readonly Guid PendingTasksWebQueryRuleId = new Guid("544cff81-3d47-4667-a8ac-2bcd6c7ec712");
        public static readonly Guid PredefinedAdminUnitMicrosoft365 = new Guid("e88a7ce3-d4d1-4275-b9c3-d70a868b2518");
        public static readonly Guid PredefinedAdminUnitSelfService = new Guid("cfba1787-d62a-4249-ab45-e01812a33098");
        public static readonly Guid TeamsO365Rule = new Guid("165a5ee2-d158-4a33-8d0f-64181b484eda");
        public static readonly Guid TemporalMembershipDashboardWebQueryRuleId = new Guid("b3f34dcc-2962-40a3-8fd3-298ab1c8fd7a");
        public static readonly Guid TextfileCreateOffice365UsersGuid = new Guid("726f09a8-75ac-47aa-bdd3-934f26cb215d");
        public static readonly Guid TextFileDAUpdateO365UsersPropertiesGuid = new Guid("de022a4b-4f51-4807-89f5-39aa9baebb3c");
        public static readonly Guid TextfileSuspendOffice365Users = new Guid("43d34953-db42-4087-aa8a-67d6f12b8bb4");
        public static readonly Guid TextfileUpdateOffice365UsersGuid = new Guid("f749ba25-a6b8-4794-8496-0408a0d544a1");
        public static readonly Guid WebQueryAdComputersRuleId = new Guid("ae9e2750-4112-4fd4-9e69-e17fb9950c1c");
        public static readonly Guid WebQueryAdContactsRuleId = new Guid("5bc3d3d4-acf1-44c5-81a2-b70bf9ab36c1");
        public static readonly Guid WebQueryAdGroupsRuleId = new Guid("23c96c93-39b2-43a5-aedd-dd30ca4807e9");
        public static readonly Guid WebQueryAdUsersInactiveRuleId = new Guid("074686b9-861a-4a82-899f-df530357d26d");
        public static readonly Guid WebQueryAdUsersLockedoutRuleId = new Guid("6a4eea39-22ef-4326-b5a8-2d1fd1bb5031");
        public static readonly Guid WebQueryAdUsersRuleId = new Guid("4fecf9ce-fe96-4ab6-a1c8-1dc1fa54e893");
        public static readonly Guid WebQueryAzureGroupsRuleId = new Guid("b0fc5107-b12e-4795-a4ee-f9183f35eb5e");
        public static readonly Guid WebQueryGroupsDistributionRuleId = new Guid("9cd58c31-c3f9-4932-80e3-2ff74d477b42");
        public static readonly Guid WebQueryGroupsOfficeRuleId = new Guid("9c4df252-eed5-459a-bdce-bda0d0cbdfec");
        public static readonly Guid WebQueryGroupsSecurityRuleId = new Guid("34779542-dc95-43ac-a98a-61772118d87c");
        public static readonly Guid WebQueryOffice365ActiveUsersRuleId = new Guid("c92ad6aa-2b83-45c9-908e-8f6e990ca146");
        public static readonly Guid WebQueryOffice365ContactsRuleId = new Guid("0267f29a-7573-41d2-bfc6-4d7e57c27745");
        public static readonly Guid WebQueryOffice365ExternalUsersRuleId = new Guid("a340373e-b5cc-41c6-a79e-a77041e6526d");
        public static readonly Guid WebQueryOffice365RecycleBinUsersRuleId = new Guid("a8344998-247d-46c7-a33c-d27246192e77");
        public static readonly Guid WebQueryTemplatesAdUsersRuleId = new Guid("1a3c5ff1-5bea-424a-a0ad-49f9431444da");

        public static bool IsDashboardRule(PSQueryPolicyRule rule)
        {
            return DashboardRules.Contains(rule.RuleId);
        }
    }
}
