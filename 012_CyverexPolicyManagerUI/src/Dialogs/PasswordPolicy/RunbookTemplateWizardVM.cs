/*
 * Drives a four-page wizard that creates a runbook from a RunbookTemplateType. The constructor
 * chooses the source items for the type, loads all rules from the rules cache, fills RulesItems
 * and PlatformsItems from the type's entry in the static Configuration table, and builds the
 * output choices in AfterTemplatesList. SetDataSourceRule adjusts the rule list to the selected
 * source and runs again whenever SelectedSourceItem changes. NextCommand and BackCommand move
 * _currentPage between 0 and 3, collecting per-rule parameters and the target label along the way.
 * The last Next closes Hwnd with a true DialogResult.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManagerUI.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.PasswordPolicy
{
    public class RunbookTemplateWizardVM : VMBase
    {
        /// <summary>
        /// Built lazily over PlatformsItems. FillLists resets it whenever it replaces that
        /// collection, because a default view belongs to one collection instance.
        /// </summary>
        private ICollectionView _platformsViews;

        /// <summary>
        /// View over RulesItems. That collection is cleared and refilled rather than replaced, so
        /// this view is built once and kept.
        /// </summary>
        private ICollectionView _rulesViews;

        private string _filterStringPlatforms;

        private string _filterStringRule;

        /// <summary>
        /// Set to AllColumns in the constructor. SecondColumnVisible collapses only under
        /// OnlyRulesColumn.
        /// </summary>
        private WorkingFirstPageMode _workingFirstPageMode;

        /// <summary>
        /// Page index from 0 to 3. Page 1 holds the parameter holders and is skipped in both
        /// directions when CommonVariablesItems is empty.
        /// </summary>
        private int _currentPage;

        private RunbookTemplateType _runbookType;

        /// <summary>
        /// Rule ids referenced by Configuration and FriendlyRuleName. They are matched against the
        /// rules cache by RuleId, and an id with no cached rule is skipped when PossibleRules or
        /// the data-source entry is built.
        /// </summary>
        private static Guid TextfileCreateADUsers = Guid.Parse("610d6e66-bd99-4e89-a918-28045d2aff45");
        private static Guid ImportSQLDataCreateADUsers = Guid.Parse("3f129255-b014-4e13-b21a-97fc94cfb203");
        private static Guid ImportOracleDataCreateADUsers = Guid.Parse("242fcec0-6dfb-4283-a5dd-b7ee31a81e93");
        private static Guid TextfileUpdateADUsers = Guid.Parse("ac599dbc-950c-4dbd-8923-90ceaafc41dc");
        private static Guid ImportSQLDataUpdateADUsers = Guid.Parse("43234963-7f87-49a5-8924-f1d3d75a6a89");
        private static Guid ImportOracleDataUpdateADUsers = Guid.Parse("56051a65-17ba-41b3-95fa-d381b3d683de");
        private static Guid ImportSQLDataSuspendADUsers = Guid.Parse("2086d00e-21c4-4332-8ae2-b20feffecef4");
        private static Guid TextfileSuspendADUsers = Guid.Parse("b7e20de4-b1f3-4a60-9d18-022010d8e09a");
        private static Guid ImportOracleDataSuspendADUsers = Guid.Parse("d50a6995-5dc6-4844-b362-d2389f96b580");
        private static Guid TextfileDynamicAttributesUpdateADUsersProperties = Guid.Parse("d7f6e3b4-e8e7-4759-81f5-94ff9bc51098");
        private static Guid ADUsersCreateOffice365AccountsCloud = Guid.Parse("4ca15418-bde9-4d1f-8305-11988b0cc647");
        private static Guid ADUsersEnforceLicense = Guid.Parse("1e1941c5-0891-48d4-a779-b0fd763b6ee3");
        private static Guid ADUsersCreateExchangeRemoteMailbox = Guid.Parse("053200ad-5615-4aa0-a898-634184a70fcc");
        private static Guid ADUsersCreateExchangeMailbox = Guid.Parse("74fa2011-c7c5-4fda-beec-35886dd2ab10");
        private static Guid TextfileDnamicAttributesRelocateADUsers = Guid.Parse("2ced354a-1ad8-4139-885c-a8eec6668486");
        private static Guid ADUsersSetUserProfileHomeFolder = Guid.Parse("606bee51-cf51-4d8d-8455-94357bb07610");
        private static Guid ADUserOffice365MailboxSettings = Guid.Parse("99c5950d-f8c7-4313-bd30-8213a2fb7bb2");
        private static Guid Office365GlobalAdminsMultiFactorAuthenticationMFAStatus = Guid.Parse("9bb5abff-4b94-4f12-b492-4af41a88405e");
        private static Guid Office365UsersMultiFactorAuthenticationMFAStatus = Guid.Parse("7ab632b8-b9f2-4d1b-bdaf-b563049844f3");
        private static Guid Office365GlobalAdminsEnforceMultiFactorAuthenticationMFA = Guid.Parse("04f0388d-e59e-468b-b108-931d1cc934a1");
        private static Guid Office365UsersEnforceMultiFactorAuthenticationMFA = Guid.Parse("ba968b06-5329-4532-bfd4-031e6ef0fc03");
        private static Guid Office365MailboxeswithExternalMailForwardSet = Guid.Parse("5cb3969a-e31a-4a3f-9e44-4bda8dd7263b");
        private static Guid Office365UsersAlternativeContactInfoNotSet = Guid.Parse("18fb6ebc-6d8d-4176-bc75-a00b3d4538a1");
        private static Guid Office365MailboxesRemoveExternalMailForwarding = Guid.Parse("e5a9fdbf-bb8a-43e1-83fa-f75c0baee45c");
        private static Guid Office365MailboxesAuditingStatus = Guid.Parse("70c06db7-e306-4bff-8ccd-37592dccd5fc");
        private static Guid Office365MailboxeswithMailForwardSet = Guid.Parse("711094be-87e6-4168-8e23-fb7c376e3999");
        private static Guid Office365MailboxesEnableAuditing = Guid.Parse("8d9c509c-c24e-4f4e-be09-026f51031a09");
        private static Guid Office365UsersRecentlyCreated = Guid.Parse("07ed8662-fa31-40be-9e37-0c192b9d0720");
        private static Guid Office365UsersInactiveSuspendUsers = Guid.Parse("ea2915d4-e0f4-4a99-bf7a-71e3328c1fa9");
        private static Guid Office365UsersInactive = Guid.Parse("55ea7e17-c1e8-46d6-a756-e2c49ebeb342");
        private static Guid ADUsersSelfServiceEnrollmentWelcomeNotification = Guid.Parse("1afb33aa-4775-4164-808e-207654b9ab63");
        private static Guid ADUsersSelfServiceEnrollmentReminderNotification = Guid.Parse("bd2f9efe-7b0e-4617-a160-201d9f6f511d");
        private static Guid ADUsersSendPasswordExpirationNotification = Guid.Parse("c8a63634-8f61-43a8-b698-954a9f46a51c");
        private static Guid ADGroupManagerGroupManagementSelfServiceNotification = Guid.Parse("d2e2ae74-f94f-4c26-8f83-0f83c8031e91");
        private static Guid ADUsersNotifyManagerSubordinateAccountExpiring = Guid.Parse("27f6c837-b4f9-404e-884e-cdee8ff6cb09");
        private static Guid ADUsersSelfServiceEnrollmentReport = Guid.Parse("575a1a81-a929-4456-89df-92643a9f395b");
        private static Guid ADUsersReportonScheduledSuspendOperations = Guid.Parse("a6928b19-9c22-46d0-9455-aadf2ed49ea9");
        private static Guid ADGroupsReportonScheduledSuspendOperations = Guid.Parse("e187dd29-f776-4962-b17f-5f8c6f3c5d38");
        private static Guid ADUsersExpiredOffice365LinkedUserStatus = Guid.Parse("682c2962-fa3b-4158-8921-c6a9fae5ec17");
        private static Guid ADUsersAccountExpired = Guid.Parse("25102f33-b603-4491-861e-3f6b17618a9c");
        private static Guid ADUsersProcessScheduledSuspends = Guid.Parse("6371cf27-a944-4813-809c-bd8a7cc68e02");
        private static Guid ADUsersProcessScheduledUndoSuspends = Guid.Parse("7b1622ba-5fac-438a-a9c7-b4aa9197f47b");
        private static Guid ADUsersEnforceObjectRetentionDelete = Guid.Parse("a4563ac6-3cb0-4af7-a0f4-835f29bf0c69");
        private static Guid ADGroupsProcessScheduledSuspends = Guid.Parse("f9ea7713-d06e-4039-86f0-3b2538f4c54f");
        private static Guid ADGroupsProcessScheduledUndoSuspends = Guid.Parse("5624f6b9-f154-4953-87d3-9b98d07e8433");
        private static Guid ADGroupsEnforceObjectRetentionDelete = Guid.Parse("a5f46807-523c-4e7d-b09d-b3144eed450b");
        private static Guid ADUsersSuspendExpiredADUsers = Guid.Parse("92362d68-a0a6-4129-bb1e-aac0a3c81d81");
        private static Guid Office365LicenseSKUs = Guid.Parse("37d34137-9a4b-4575-8125-fe39b25464f3");
        private static Guid Office365LicensesConsumed = Guid.Parse("70e83f91-6a59-4d67-ad00-a992c8914ab5");
        private static Guid Office365LicensesbyUser = Guid.Parse("0f925ac0-da04-4bd4-a4a1-0604fdd95d97");
        private static Guid Office365LicensesbyUserwithSettings = Guid.Parse("ae302882-943d-4e32-a8e1-c35e733305fa");
        private static Guid Office365ExternalUserswithOffice365LicensesAssigned = Guid.Parse("3882f0dc-9f5a-4d9c-b911-da87b9a2b2f1");
        private static Guid Office365SharedMailboxeswithLicenses = Guid.Parse("0f1b9f91-b5f7-4d78-a484-0b0bdaffe790");
        private static Guid Office365UserLicenseServiceUse = Guid.Parse("1cfe8941-e697-4de5-8bce-ee1ee6d343de");
        private static Guid Office365LicensesLowLicenseCountNotification = Guid.Parse("abc0de19-8be5-4c0e-9b47-2334f979d040");

        /// <summary>
        /// Keyed by template type. TextFileRule, MsSqlRule and OracleSqlRule name the data-source
        /// rule for each ImportSourceType. AvaliableRules lists the optional rules offered, all
        /// checked by default. ParamsToDisplay names the single parameter that BuildMandatoryParams
        /// asks for, per rule id. For MSSecurity, LicensingHealthcheck and SuspendRunbook,
        /// SetDataSourceRule swaps in a companion entry, such as the Report, Automation or Enforce
        /// one, according to the selected source item.
        /// </summary>
        public static Dictionary<RunbookTemplateType, RunbookRulesSet> Configuration = new Dictionary<RunbookTemplateType, RunbookRulesSet>
        {
            {
                RunbookTemplateType.ProvisionHybrid, new RunbookRulesSet
                {
                    TextFileRule = TextfileCreateADUsers,
                    MsSqlRule = ImportSQLDataCreateADUsers,
                    OracleSqlRule = ImportOracleDataCreateADUsers,
                    AvaliableRules = new List<Guid>
                    {
                        TextfileDynamicAttributesUpdateADUsersProperties,
                        ADUsersCreateOffice365AccountsCloud,
                        ADUsersEnforceLicense,
                        ADUsersCreateExchangeRemoteMailbox,
                        ADUserOffice365MailboxSettings,
                        TextfileDnamicAttributesRelocateADUsers
                   },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                        {TextfileCreateADUsers, "FormTargetOU"},
                        {ImportSQLDataCreateADUsers, "FormTargetOU"},
                        {ImportOracleDataCreateADUsers, "FormTargetOU"},
                        {TextfileDynamicAttributesUpdateADUsersProperties, "FormCSVFilename"},
                        {TextfileDnamicAttributesRelocateADUsers, "FormCSVFilename"},
                    }
                }
            },
            {
                RunbookTemplateType.ProvisionOnPrem, new RunbookRulesSet
                {
                    TextFileRule = TextfileCreateADUsers,
                    MsSqlRule = ImportSQLDataCreateADUsers,
                    OracleSqlRule = ImportOracleDataCreateADUsers,
                    AvaliableRules = new List<Guid>
                    {
                        TextfileDynamicAttributesUpdateADUsersProperties,
                        ADUsersCreateExchangeMailbox,
                        ADUsersSetUserProfileHomeFolder,
                        TextfileDnamicAttributesRelocateADUsers
                   },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                        {TextfileCreateADUsers, "FormTargetOU"},
                        {ImportSQLDataCreateADUsers, "FormTargetOU"},
                        {ImportOracleDataCreateADUsers, "FormTargetOU"},
                        {TextfileDynamicAttributesUpdateADUsersProperties, "FormCSVFilename"},
                        {TextfileDnamicAttributesRelocateADUsers, "FormCSVFilename"},
                    }
                }
            },
            {
                RunbookTemplateType.Update, new RunbookRulesSet
                {
                    TextFileRule = TextfileUpdateADUsers,
                    MsSqlRule = ImportSQLDataUpdateADUsers,
                    OracleSqlRule = ImportOracleDataUpdateADUsers,
                    AvaliableRules = new List<Guid>
                    {
                        TextfileDynamicAttributesUpdateADUsersProperties,
                        TextfileDnamicAttributesRelocateADUsers
                   },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                        {TextfileUpdateADUsers, "FormScope"},
                        {ImportSQLDataUpdateADUsers, "FormScope"},
                        {ImportOracleDataUpdateADUsers, "FormScope"},
                        {TextfileDynamicAttributesUpdateADUsersProperties, "FormCSVFilename"},
                        {TextfileDnamicAttributesRelocateADUsers, "FormCSVFilename"},
                    }
                }
            },
            {
                RunbookTemplateType.Deprovision, new RunbookRulesSet
                {
                    TextFileRule = TextfileSuspendADUsers,
                    MsSqlRule = ImportSQLDataSuspendADUsers,
                    OracleSqlRule = ImportOracleDataSuspendADUsers,
                    AvaliableRules = new List<Guid>
                    {
                   },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                        {TextfileSuspendADUsers, "FormScope"},
                        {ImportSQLDataSuspendADUsers, "FormScope"},
                        {ImportOracleDataSuspendADUsers, "FormScope"},
                    }
                }
            },
            {
                RunbookTemplateType.O365Provison, new RunbookRulesSet
                {
                    TextFileRule = SharedGuids.TextfileCreateOffice365UsersGuid,
                    MsSqlRule = SharedGuids.ImportSqlDataCreateOffice365UsersGuid,
                    OracleSqlRule = SharedGuids.ImportOracleDataCreateOffice365UsersGuid,
                    AvaliableRules = new List<Guid>
                    {
                        SharedGuids.Office365UsersEnforceLicense,
                        SharedGuids.Office365UsersMailboxPostCreationTasksGuid,
                        SharedGuids.Office365UsersOneDrivepostcreationtasks
                    },
                    ParamsToDisplay = new Dictionary<Guid, string> { }
                }
            },
            {
                RunbookTemplateType.O365Maintenance, new RunbookRulesSet
                {
                    TextFileRule = SharedGuids.TextfileUpdateOffice365UsersGuid,
                    MsSqlRule = SharedGuids.ImportSqlDataUpdateOffice365UsersGuid,
                    OracleSqlRule = SharedGuids.ImportOracleDataUpdateOffice365UsersGuid,
                    AvaliableRules = new List<Guid>
                    {
                        SharedGuids.TextFileDAUpdateO365UsersPropertiesGuid
                    },
                    ParamsToDisplay = new Dictionary<Guid, string> { }
                }
            },
            {
                RunbookTemplateType.O365Deprovision, new RunbookRulesSet
                {
                    TextFileRule = SharedGuids.TextfileSuspendOffice365Users,
                    MsSqlRule = SharedGuids.ImportSQLDataSuspendOffice365Users,
                    OracleSqlRule = SharedGuids.ImportOracleDataSuspendOffice365Users,
                    AvaliableRules = new List<Guid>
                    {
                    },
                    ParamsToDisplay = new Dictionary<Guid, string> { }
                }
            },
            {
                RunbookTemplateType.MSSecurity, new RunbookRulesSet
                {
                    TextFileRule = Guid.Empty,
                    MsSqlRule = Guid.Empty,
                    AvaliableRules = new List<Guid>
                    {
                        Office365GlobalAdminsMultiFactorAuthenticationMFAStatus,
                        Office365UsersMultiFactorAuthenticationMFAStatus,
                        Office365MailboxeswithMailForwardSet,
                        Office365MailboxeswithExternalMailForwardSet,
                        Office365UsersAlternativeContactInfoNotSet,
                        Office365MailboxesAuditingStatus,
                        Office365UsersRecentlyCreated
                    },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                    }
                }
            },
            {
                RunbookTemplateType.MSSecurityReport, new RunbookRulesSet
                {
                    TextFileRule = Guid.Empty,
                    MsSqlRule = Guid.Empty,
                    AvaliableRules = new List<Guid>
                    {
                        Office365GlobalAdminsMultiFactorAuthenticationMFAStatus,
                        Office365UsersMultiFactorAuthenticationMFAStatus,
                        Office365MailboxeswithMailForwardSet,
                        Office365MailboxeswithExternalMailForwardSet,
                        Office365UsersAlternativeContactInfoNotSet,
                        Office365UsersInactive,
                        Office365MailboxesAuditingStatus,
                        Office365UsersRecentlyCreated
                    },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                    }
                }
            },
            {
                RunbookTemplateType.LicensingHealthcheck, new RunbookRulesSet
                {
                    TextFileRule = Guid.Empty,
                    MsSqlRule = Guid.Empty,
                    AvaliableRules = new List<Guid>
                    {
                        Office365LicenseSKUs,
                        Office365LicensesConsumed,
                        Office365LicensesbyUser,
                        Office365LicensesbyUserwithSettings,
                        Office365ExternalUserswithOffice365LicensesAssigned,
                        Office365SharedMailboxeswithLicenses,
                        Office365UserLicenseServiceUse
                    },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                    }
                }
            },
            {
                RunbookTemplateType.LicensingHealthcheckReport, new RunbookRulesSet
                {
                    TextFileRule = Guid.Empty,
                    MsSqlRule = Guid.Empty,
                    AvaliableRules = new List<Guid>
                    {
                        Office365LicenseSKUs,
                        Office365LicensesConsumed,
                        Office365LicensesbyUser,
                        Office365LicensesbyUserwithSettings,
                        Office365ExternalUserswithOffice365LicensesAssigned,
                        Office365SharedMailboxeswithLicenses,
                        Office365UserLicenseServiceUse
                    },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                    }
                }
            },
            {
                RunbookTemplateType.LicensingHealthcheckAutomation, new RunbookRulesSet
                {
                    TextFileRule = Guid.Empty,
                    MsSqlRule = Guid.Empty,
                    AvaliableRules = new List<Guid>
                    {
                        Office365LicensesLowLicenseCountNotification
                    },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                    }
                }
            },
            {
                RunbookTemplateType.MSSecurityEnforce, new RunbookRulesSet
                {
                    TextFileRule = Guid.Empty,
                    MsSqlRule = Guid.Empty,
                    AvaliableRules = new List<Guid>
                    {
                        Office365GlobalAdminsEnforceMultiFactorAuthenticationMFA,
                        Office365UsersEnforceMultiFactorAuthenticationMFA,
                        Office365MailboxesRemoveExternalMailForwarding,
                        Office365MailboxesEnableAuditing,
                        Office365UsersInactiveSuspendUsers,
                    },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                    }
                }
            },
            {
                RunbookTemplateType.SelfServRunbook, new RunbookRulesSet
                {
                    TextFileRule = Guid.Empty,
                    MsSqlRule = Guid.Empty,
                    AvaliableRules = new List<Guid>
                    {
                        ADUsersSelfServiceEnrollmentWelcomeNotification,
                        ADUsersSelfServiceEnrollmentReminderNotification,
                        ADUsersSendPasswordExpirationNotification,
                        ADGroupManagerGroupManagementSelfServiceNotification,
                        ADUsersNotifyManagerSubordinateAccountExpiring,
                        ADUsersSelfServiceEnrollmentReport
                    },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                        {ADUsersSelfServiceEnrollmentWelcomeNotification, "FormScope"},
                        {ADUsersSelfServiceEnrollmentReminderNotification, "FormScope"},
                        {ADUsersSendPasswordExpirationNotification, "FormScope"},
                        {ADGroupManagerGroupManagementSelfServiceNotification, "FormScope"},
                        {ADUsersNotifyManagerSubordinateAccountExpiring, "FormScope"},
                        {ADUsersSelfServiceEnrollmentReport, "FormScope"}
                    }
                }
            },
            {
                RunbookTemplateType.SuspendRunbookReport, new RunbookRulesSet
                {
                    TextFileRule = Guid.Empty,
                    MsSqlRule = Guid.Empty,
                    AvaliableRules = new List<Guid>
                    {
                        ADUsersReportonScheduledSuspendOperations,
                        ADGroupsReportonScheduledSuspendOperations,
                        ADUsersExpiredOffice365LinkedUserStatus,
                        ADUsersAccountExpired
                    },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                        {ADUsersReportonScheduledSuspendOperations, "FormScope"},
                        {ADGroupsReportonScheduledSuspendOperations, "FormScope"},
                        {ADUsersExpiredOffice365LinkedUserStatus, "FormScope"},
                        {ADUsersAccountExpired, "FormScope"}
                    }
                }
            },
            {
                RunbookTemplateType.SuspendRunbook, new RunbookRulesSet
                {
                    TextFileRule = Guid.Empty,
                    MsSqlRule = Guid.Empty,
                    AvaliableRules = new List<Guid>
                    {
                        ADUsersProcessScheduledSuspends,
                        ADUsersProcessScheduledUndoSuspends,
                        ADUsersEnforceObjectRetentionDelete,
                        
                        ADGroupsProcessScheduledSuspends,
                        ADGroupsProcessScheduledUndoSuspends,
                        ADGroupsEnforceObjectRetentionDelete
                    },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                        {ADUsersProcessScheduledSuspends, "FormScope"},
                        {ADUsersProcessScheduledUndoSuspends, "FormScope"},
                        {ADUsersEnforceObjectRetentionDelete, "FormScope"},
                        
                        {ADGroupsProcessScheduledSuspends, "FormScope"},
                        {ADGroupsProcessScheduledUndoSuspends, "FormScope"},
                        {ADGroupsEnforceObjectRetentionDelete, "FormScope"}
                    }
                }
            },
            {
                RunbookTemplateType.SuspendRunbookAutomation, new RunbookRulesSet
                {
                    TextFileRule = Guid.Empty,
                    MsSqlRule = Guid.Empty,
                    AvaliableRules = new List<Guid>
                    {
                        ADUsersSuspendExpiredADUsers
                    },
                    ParamsToDisplay = new Dictionary<Guid, string>
                    {
                        {ADUsersSuspendExpiredADUsers, "FormScope"}
                    }
                }
            },
        };

        /// <summary>
        /// Display names keyed by rule id, used by FillLists and SetDataSourceRule. An id not
        /// listed keeps the rule's own Name. The text-file, SQL and Oracle variants of one
        /// operation share a single name, so the list reads the same whichever source is chosen.
        /// </summary>
        public static Dictionary<Guid, string> FriendlyRuleName = new Dictionary<Guid, string>
        {
            { TextfileCreateADUsers, "Create AD User Accounts"},
            { ImportSQLDataCreateADUsers, "Create AD User Accounts"},
            { ImportOracleDataCreateADUsers, "Create AD User Accounts"},

            { TextfileUpdateADUsers, "Update AD User Accounts"},
            { ImportSQLDataUpdateADUsers, "Update AD User Accounts"},
            { ImportOracleDataUpdateADUsers, "Update AD User Accounts"},

            { TextfileSuspendADUsers, "Suspend AD User Accounts"},
            { ImportSQLDataSuspendADUsers, "Suspend AD User Accounts"},
            { ImportOracleDataSuspendADUsers, "Suspend AD User Accounts"},

            { TextfileDynamicAttributesUpdateADUsersProperties, "Update AD Accounts Properties from a File"},

            { ADUsersCreateOffice365AccountsCloud, "Create Associated Office 365 Accounts"},
            { ADUsersEnforceLicense, "Assign Office 365 License to New Accounts"},
            { ADUsersCreateExchangeRemoteMailbox, "Create Remote Routing Mailboxes for New Accounts"},
            { ADUsersCreateExchangeMailbox, "Create Exchange OnPrem Mailboxes for New Accounts"},
            { TextfileDnamicAttributesRelocateADUsers, "Move Users to Final Location" },
            { ADUsersSetUserProfileHomeFolder, "Set AD Accounts User Profile and Home Folder" },
            { ADUserOffice365MailboxSettings, "Update Office 365 Mailbox Settings" },
            { ADUsersSelfServiceEnrollmentWelcomeNotification, "Self-Service Enrollment Welcome Notification" },
            { ADUsersSelfServiceEnrollmentReminderNotification, "Self-Service Enrollment Reminder Notification" },
            { ADUsersSendPasswordExpirationNotification, "Send Password Expiration Notification" },
            { ADGroupManagerGroupManagementSelfServiceNotification, "Group Management Self-Service Notification" },
            { ADUsersNotifyManagerSubordinateAccountExpiring, "Notify Manager Subordinate Account Expiring" },
            { ADUsersSelfServiceEnrollmentReport, "Self-Service Enrollment Report" },

            { SharedGuids.TextfileCreateOffice365UsersGuid, "Create Office 365 Users"},
            { SharedGuids.ImportSqlDataCreateOffice365UsersGuid, "Create Office 365 Users"},
            { SharedGuids.ImportOracleDataCreateOffice365UsersGuid, "Create Office 365 Users"},

            { SharedGuids.Office365UsersEnforceLicense, "Enforce License"},
            { SharedGuids.Office365UsersEnforceMultiFactorAuthenticationMFA, "Enforce Multi-Factor Authentication (MFA)"},
            { SharedGuids.Office365UsersMailboxPostCreationTasksGuid, "Mailbox post creation tasks"},
            { SharedGuids.Office365UsersSkypepostcreationtasks, "Skype post creation tasks"},
            { SharedGuids.Office365UsersOneDrivepostcreationtasks, "OneDrive post creation tasks"},

            { SharedGuids.TextfileUpdateOffice365UsersGuid, "Update Office 365 Users"},
            { SharedGuids.ImportSqlDataUpdateOffice365UsersGuid, "Update Office 365 Users"},
            { SharedGuids.ImportOracleDataUpdateOffice365UsersGuid, "Update Office 365 Users"},

            { SharedGuids.TextFileDAUpdateO365UsersPropertiesGuid, "Dynamic Attributes™ Update Office 365 Users Properties"},

            { SharedGuids.TextfileSuspendOffice365Users, "Suspend Office 365 Users"},
            { SharedGuids.ImportSQLDataSuspendOffice365Users, "Suspend Office 365 Users"},
            { SharedGuids.ImportOracleDataSuspendOffice365Users, "Suspend Office 365 Users"},

            { Office365LicenseSKUs, "Office 365 License SKUs" },
            { Office365LicensesConsumed, "Office 365 Licenses Consumed" },
            { Office365LicensesbyUser, "Office 365 Licenses by User" },
            { Office365LicensesbyUserwithSettings, "Office 365 Licenses by User with Settings" },
            { Office365ExternalUserswithOffice365LicensesAssigned, "Office 365 External Users with Office 365 Licenses Assigned" },
            { Office365SharedMailboxeswithLicenses, "Office 365 Shared Mailboxes with Licenses" },
            { Office365UserLicenseServiceUse, "Office 365 User License Service Use" },
            { Office365LicensesLowLicenseCountNotification, "Office 365 Licenses Low License Count Notification" },

        };

        /// <summary>
        /// Optional rules of the active configuration, resolved from the rules cache. FillLists
        /// turns each one that has categories into a checked RuleItem.
        /// </summary>
        public List<PSQueryPolicyRule> PossibleRules { get; set; }

        /// <summary>
        /// Null until BuildMandatoryParams runs on leaving page 0. Its Count then decides whether
        /// page 1 is shown or skipped.
        /// </summary>
        public ObservableCollection<MandatoryParametersHolder> CommonVariablesItems { get; set; }

        public ObservableCollection<PlatformItem> PlatformsItems { get; set; }

        public ObservableCollection<RuleItem> RulesItems { get; set; }

        /// <summary>
        /// Built on the first read after each FillLists. It takes the default view of the current
        /// PlatformsItems, sorts it ascending by Name (so the HashSet order used in FillLists does
        /// not matter) and applies FilterPlatforms.
        /// </summary>
        public ICollectionView PlatformsViews
        {
            get
            {
                if (_platformsViews == null)
                {
                    if (PlatformsItems == null)
                    {
                        PlatformsItems = new ObservableCollection<PlatformItem>();
                    }
                    _platformsViews = CollectionViewSource.GetDefaultView(PlatformsItems);
                    _platformsViews.SortDescriptions.Add(new SortDescription { PropertyName = "Name" });
                    _platformsViews.Filter = FilterPlatforms;
                }
                return _platformsViews;
            }
        }

        /// <summary>
        /// Has no sort description, so rules appear in RulesItems order, where SetDataSourceRule
        /// keeps the enforced data-source rule at index 0.
        /// </summary>
        public ICollectionView RulesViews
        {
            get
            {
                if (_rulesViews == null)
                {
                    if (RulesItems == null)
                    {
                        RulesItems = new ObservableCollection<RuleItem>();
                    }

                    _rulesViews = CollectionViewSource.GetDefaultView(RulesItems);
                    _rulesViews.Filter = FilterRules;
                }
                return _rulesViews;
            }
        }

        /// <summary>
        /// Keeps an item when the filter is blank or its Name contains the filter text, ignoring
        /// case under the current culture. For example, the filter "ser" keeps "Users" and
        /// "Server". The hard cast throws for anything that is not a PlatformItem, and a null item
        /// is rejected.
        /// </summary>
        private bool FilterPlatforms(object item)
        {
            var rec = (PlatformItem)item;
            if (rec == null)
            {
                return false;
            }
            var matches = true;
            if (!string.IsNullOrWhiteSpace(FilterStringPlatforms))
            {
                matches = rec.Name.IndexOf(FilterStringPlatforms, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
            }
            return matches;
        }

        /// <summary>
        /// Same substring test as FilterPlatforms, applied to RuleItem.Name. That is the friendly
        /// name from FriendlyRuleName where one exists, not the rule's own Name.
        /// </summary>
        private bool FilterRules(object item)
        {
            var rec = (RuleItem)item;
            if (rec == null)
            {
                return false;
            }
            var matches = true;
            if (!string.IsNullOrWhiteSpace(FilterStringRule))
            {
                matches = rec.Name.IndexOf(FilterStringRule, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
            }
            return matches;
        }

        public string FilterStringPlatforms
        {
            get => _filterStringPlatforms;
            set
            {
                _filterStringPlatforms = value;
                // Refreshes the view only if it has already been built. No property notification
                // is raised, so the value takes effect only through the view's filter.
                _platformsViews?.Refresh();
            }
        }

        public string FilterStringRule
        {
            get => _filterStringRule;
            set
            {
                _filterStringRule = value;
                _rulesViews?.Refresh();
            }
        }

        /// <summary>
        /// Order matters here. SelectedSourceItem is assigned before PossibleRules exists, so its
        /// setter runs SetDataSourceRule first. The constructor then fills PossibleRules, and
        /// FillLists clears RulesItems, removing what that call added. The explicit
        /// SetDataSourceRule afterwards restores the data-source rule or switches to the
        /// source-specific configuration. Reading the rules cache requires RootNode.GetRootNode()
        /// to provide a CommunicationManager.
        /// </summary>
        public RunbookTemplateWizardVM(RunbookTemplateType runbookType, ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            _workingFirstPageMode = WorkingFirstPageMode.AllColumns;
            RulesItems = new ObservableCollection<RuleItem>();

            _runbookType = runbookType;
            _currentPage = 0;
            // Default choices for import-based templates: SQL, text file and Oracle. The
            // type-specific lists below replace them. In those lists ImportSourceType only tells
            // SetDataSourceRule which companion configuration to use, e.g. SqlDatabase picks the
            // report variant and TextFile picks the automation or enforce variant.
            _sourceSystemItems = new List<SourceSystemItem>
            {
                new SourceSystemItem
                {
                    Name = "MICROSOFT SQL",
                    Type = ImportSourceType.SqlDatabase,
                    Icon = "DataSourceSql"
                },
                new SourceSystemItem
                {
                    Name = "TEXT FILE",
                    Type = ImportSourceType.TextFile,
                    Icon = "DataSourceText"
                },
                new SourceSystemItem
                {
                    Name = "ORACLE DB",
                    Type = ImportSourceType.OracleDatabase,
                    Icon = "DataSourceSql"
                },
            };

            // MSSecurity and LicensingHealthcheck get identical two-item lists. Only the
            // configurations that SetDataSourceRule maps them to differ.
            if (_runbookType == RunbookTemplateType.MSSecurity)
            {
                _sourceSystemItems = new List<SourceSystemItem>
                {
                    new SourceSystemItem
                    {
                        Name = "ANALYSIS REPORTS",
                        Type = ImportSourceType.SqlDatabase,
                        Icon = "RbSecReport"
                    },
                    new SourceSystemItem
                    {
                        Name = "AUTOMATION",
                        Type = ImportSourceType.TextFile,
                        Icon = "RbSecEnforce"
                    }
                };
            }

            if (_runbookType == RunbookTemplateType.LicensingHealthcheck)
            {
                _sourceSystemItems = new List<SourceSystemItem>
                {
                    new SourceSystemItem
                    {
                        Name = "ANALYSIS REPORTS",
                        Type = ImportSourceType.SqlDatabase,
                        Icon = "RbSecReport"
                    },
                    new SourceSystemItem
                    {
                        Name = "AUTOMATION",
                        Type = ImportSourceType.TextFile,
                        Icon = "RbSecEnforce"
                    }
                };
            }

            if (_runbookType == RunbookTemplateType.SelfServRunbook)
            {
                _sourceSystemItems = new List<SourceSystemItem>
                {
                    new SourceSystemItem
                    {
                        Name = "SELF-SERVICE",
                        Type = ImportSourceType.SqlDatabase,
                        Icon = "RbSs"
                    }
                };
            }

            // SqlDatabase selects SuspendRunbookReport and TextFile falls through to the
            // SuspendRunbook entry itself, per the three-way mapping in SetDataSourceRule.
            if (_runbookType == RunbookTemplateType.SuspendRunbook)
            {
                _sourceSystemItems = new List<SourceSystemItem>
                {
                    new SourceSystemItem
                    {
                        Name = "SUSPEND REPORTS",
                        Type = ImportSourceType.SqlDatabase,
                        Icon = "RbSecReport"
                    },
                    new SourceSystemItem
                    {
                        Name = "FUTURE SUSPENDS",
                        Type = ImportSourceType.TextFile,
                        Icon = "RbSecEnforce"
                    }
                };
            }

            // Selects the first entry by default. Because the backing field is still null, the
            // setter sees a change and runs SetDataSourceRule.
            SelectedSourceItem = SourceSystemItems[0];
            var allrules = RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager);

            // Types without a Configuration entry throw NotImplementedException. The
            // SetDataSourceRule call reached through the setter above makes the same check first.
            if (!Configuration.ContainsKey(runbookType))
            {
                throw new NotImplementedException();
            }
            var config = Configuration[runbookType];
            PossibleRules = new List<PSQueryPolicyRule>();
            // Configured ids with no matching cached rule are skipped, so PossibleRules can be
            // shorter than AvaliableRules.
            foreach (var av in config.AvaliableRules)
            {
                var r = allrules.Find(x=>x.RuleId == av);
                if (r != null)
                {
                    PossibleRules.Add(r);
                }
            }
            // FillLists must come before SetDataSourceRule. FillLists clears RulesItems, and
            // SetDataSourceRule then either inserts the data-source rule at index 0 or replaces
            // PossibleRules and refills.
            FillLists();
            SetDataSourceRule();

            // Import-based types get no name from SetDataSourceRule, so they start as "New
            // runbook". On leaving page 0, NextCommand overwrites RuleName for every type except
            // MSSecurity.
            if (string.IsNullOrWhiteSpace(RuleName))
            {
                RuleName = "New runbook";
            }

            // GetAllLabel builds its list from a HashSet, so it holds at most one null, and a
            // single Remove is enough to clear it.
            Labels = GetAllLabel();
            if (Labels.Contains(null))
            {
                Labels.Remove(null);
            }

            // Chooses the default label. With no labels, a new label named "Custom Rules" is
            // proposed, overriding any NewLabelName set by SetDataSourceRule. Otherwise "Custom
            // Rules" is preselected if a label matches it in any letter case, else the
            // alphabetically first label. The label properties raise no notifications themselves,
            // hence the empty-name Notify.
            if (Labels.Count == 0)
            {
                Mode = LabelCreatingMode.NewLabel;
                NewLabelName = "Custom Rules";
                Notify("");
            }
            else if (Labels.Find(l => string.Compare(l, "Custom Rules", StringComparison.OrdinalIgnoreCase) == 0) != null)
            {
                Selectedlabel = "Custom Rules";
            }
            else
            {
                Selectedlabel = Labels[0];
            }

            // "Do nothing" has Guid.Empty and sort order 0. OrderBy is stable and this entry is
            // added first, so it stays at the top unless a RulesOrder value is 0 or lower.
            AfterTemplatesList = new MTObservableCollection<View.RuleItem>();
            AfterTemplatesList.Add(new View.RuleItem { Name = "Do nothing", Id = Guid.Empty, SortOrder = 0});

            // Ids of modules that can be disabled and are currently switched off, compared
            // ignoring case. If reading module information fails, the exception is logged and no
            // module is excluded.
            var disabledModulesIds = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            try
            {
                var modulesList = RootNode.GetModulesInformation(RootNode.GetRootNode().CommunicationManager);
                foreach (var pmExtension in modulesList)
                {
                    if (pmExtension.CanBeDisabled && !RootNode.GetRootNode().CommunicationManager.GetExtStatus(pmExtension.Id))
                    {
                        disabledModulesIds.Add(pmExtension.Id);
                    }
                }
            }
            catch (Exception exception)
            {
                PM.GetLog().Trace(exception, "");
            }
            
            // Keeps only output-task rules whose source module is not disabled, minus the one id
            // that NewRuleWizardViewModel excludes. A null rule or one of type ElementToValue is
            // skipped at once.
            foreach (var r in allrules)
            {
                if (r == null || r.Type == RuleTypeHandleEnum.ElementToValue)
                {
                    continue;
                }

                var rule = r;

                if (disabledModulesIds.Contains(rule.SourceExtId))
                {
                    continue;
                }

                if (rule.Type != RuleTypeHandleEnum.OutputTask)
                {
                    continue;
                }

                if (rule.RuleId == NewRuleWizardViewModel._excludeObsoleteCSVOut)
                {
                    continue;
                }

                // Rules without a RulesOrder entry get 255. An entry listed there with 3, for
                // example, sorts ahead of every unlisted rule.
                var sortOrder = 255;

                if (ChangeOutputTypeViewModel.RulesOrder.ContainsKey(rule.RuleId.ToString()))
                {
                    sortOrder = ChangeOutputTypeViewModel.RulesOrder[rule.RuleId.ToString()];
                }

                AfterTemplatesList.Add(
                    new View.RuleItem
                    {
                        Id = rule.RuleId,
                        Name = rule.Name,
                        Description = rule.Description,
                        TargetSystem = "",
                        TargetObjects = new List<string>(),
                        TargetSystems = new List<string>(),
                        PostCommands = rule.PostCommands,
                        SortOrder = sortOrder
                    });
            }

            // Sorted into a separate list first, then the observable collection is cleared and
            // refilled, so bindings keep the same collection instance.
            var t = AfterTemplatesList.OrderBy(a => a.SortOrder).ToList();

            AfterTemplatesList.Clear();
            
            foreach (var x in t)
            {
                AfterTemplatesList.Add(x);
            }

            IsAfterTemplateEnabled = true;
            // Starts at a fixed id. It is replaced by the stored DefaultOutputType only when that
            // id is non-empty and present in AfterTemplatesList. If reading the settings fails,
            // the exception is logged and the fixed id is kept.
            AfterRuleId = Guid.Parse("d5603a53-2225-4a01-9506-1ccc1508eeca");

            try
            {
                var cache = ParentVM.CommunicationManager.GetSettings();
                if (cache != null && cache.DefaultOutputType != Guid.Empty)
                {
                    var item = AfterTemplatesList.ToList().Find(q => q.Id == cache.DefaultOutputType);
                    if (item != null)
                    {
                        AfterRuleId = cache.DefaultOutputType;
                    }
                }
            }
            catch (Exception exception)
            {
                PM.GetLog().Trace(exception, "GetSettings");
            }
        }

        /// <summary>
        /// Its CommunicationManager supplies the settings read at the end of the constructor.
        /// </summary>
        public ConfigWindowViewModel ParentVM { get; set; }

        /// <summary>
        /// Rebuilds the rule list for the current SelectedSourceItem. MSSecurity and
        /// LicensingHealthcheck choose a report or automation configuration, where an SQL or Oracle
        /// source means report. SuspendRunbook chooses one of three. SelfServRunbook only sets
        /// names. Every other type keeps its optional rules and swaps the enforced data-source rule
        /// at the top of RulesItems. The switching branches also overwrite RuleName,
        /// RuleDescription and NewLabelName.
        /// </summary>
        private void SetDataSourceRule()
        {
            // Guards against running before RulesItems exists. The constructor creates it before
            // the first call, which arrives through SelectedSourceItem.
            if (RulesItems == null)
            {
                return;
            }

            if (!Configuration.ContainsKey(_runbookType))
            {
                throw new NotImplementedException();
            }

            var allrules = RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager);

            if (_runbookType == RunbookTemplateType.MSSecurity)
            {
                // Example: the "ANALYSIS REPORTS" item carries SqlDatabase, so isMsSql is true and
                // MSSecurityReport's rules load. "AUTOMATION" carries TextFile and loads
                // MSSecurityEnforce.
                var isMsSql = SelectedSourceItem.Type == ImportSourceType.SqlDatabase || SelectedSourceItem.Type == ImportSourceType.OracleDatabase;
                var config = Configuration[isMsSql ? RunbookTemplateType.MSSecurityReport : RunbookTemplateType.MSSecurityEnforce];

                PossibleRules = new List<PSQueryPolicyRule>();
                foreach (var av in config.AvaliableRules)
                {
                    var r = allrules.Find(x => x.RuleId == av);
                    if (r != null)
                    {
                        PossibleRules.Add(r);
                    }
                }

                string nm;
                if (isMsSql)
                {
                    RuleName = "Microsoft Secure Score Analysis Reports";
                    nm = "Microsoft Secure Score Analysis Reports";
                    RuleDescription = Properties.Resources.RunbookReportsDescription;
                }
                else
                {
                    RuleName = "Microsoft Secure Score Automation";
                    nm = "Microsoft Secure Score Automation";
                    RuleDescription = Properties.Resources.RunbookEnforcementDescription;
                }

                NewLabelName = nm;

                // FillLists clears and refills RulesItems from the new PossibleRules and replaces
                // PlatformsItems, so any earlier rule checks are lost on each source switch.
                FillLists();
                Notify("RulesItems");
            }
            else if (_runbookType == RunbookTemplateType.LicensingHealthcheck)
            {
                // "ANALYSIS REPORTS" loads LicensingHealthcheckReport. "AUTOMATION" loads
                // LicensingHealthcheckAutomation, which offers a single rule.
                var isMsSql = SelectedSourceItem.Type == ImportSourceType.SqlDatabase || SelectedSourceItem.Type == ImportSourceType.OracleDatabase;
                var config = Configuration[isMsSql ? RunbookTemplateType.LicensingHealthcheckReport : RunbookTemplateType.LicensingHealthcheckAutomation];

                PossibleRules = new List<PSQueryPolicyRule>();
                foreach (var av in config.AvaliableRules)
                {
                    var r = allrules.Find(x => x.RuleId == av);
                    if (r != null)
                    {
                        PossibleRules.Add(r);
                    }
                }

                string nm;
                if (isMsSql)
                {
                    RuleName = "Healthcheck Office 365 License Reports";
                    nm = "Healthcheck Office 365 License Reports";
                    RuleDescription = Properties.Resources.RunbookLicensingHealthcheck;
                }
                else
                {
                    RuleName = "Healthcheck Office 365 License Automation";
                    nm = "Healthcheck Office 365 License Automation";
                    RuleDescription = Properties.Resources.RunbookLicensingHealthcheckAutomation;
                }

                NewLabelName = nm;

                FillLists();
                Notify("RulesItems");
            }
            else if (_runbookType == RunbookTemplateType.SuspendRunbook)
            {
                var isSql = SelectedSourceItem.Type == ImportSourceType.SqlDatabase;
                var isOracle = SelectedSourceItem.Type == ImportSourceType.OracleDatabase;
                // Three-way choice: SqlDatabase selects SuspendRunbookReport, OracleDatabase
                // selects SuspendRunbookAutomation, and anything else selects the SuspendRunbook
                // entry itself. BuildMandatoryParams repeats this mapping, so the two must change
                // together.
                var config = Configuration[isSql ? RunbookTemplateType.SuspendRunbookReport : (isOracle ? RunbookTemplateType.SuspendRunbookAutomation : RunbookTemplateType.SuspendRunbook)];
                PossibleRules = new List<PSQueryPolicyRule>();
                foreach (var av in config.AvaliableRules)
                {
                    var r = allrules.Find(x => x.RuleId == av);
                    if (r != null)
                    {
                        PossibleRules.Add(r);
                    }
                }

                string nm;
                if (isSql)
                {
                    RuleName = "Report on Scheduled Suspend Operations";
                    nm = "Report on Scheduled Suspend Operations";
                    RuleDescription = "This Runbook will report on accounts that are due to be suspended.";
                }
                else if (isOracle)
                {
                    RuleName = "Account Cleanup";
                    nm = "Account Cleanup";
                    RuleDescription = "This Runbook will report on and trigger suspension of users that are expired in Active Directory, but are still able to log on to Office 365.";
                }
                else
                {
                    RuleName = "Process Scheduled Suspend Operations";
                    nm = "Process Scheduled Suspend Operations";
                    RuleDescription = "This Runbook will process accounts that are due to be suspended, and suspended accounts that are due to be deleted. Suspensions and deletions will occur based on the Suspend policy specified on each rule within the Runbook.";
                }

                NewLabelName = nm;

                FillLists();
                Notify("RulesItems");
            }
            else if (_runbookType == RunbookTemplateType.SelfServRunbook)
            {
                // Leaves PossibleRules and RulesItems as FillLists built them from the
                // SelfServRunbook entry. Only the name, description and proposed label are set
                // here.
                RuleName = "Self-Service Notifications";
                var nm = "Self-Service Notifications";
                RuleDescription = "This runbook will scheduled several email notifications to end users regarding Self-Service Password Management functionality. Both a welcome email and reminder email(s) will be sent to users who have not enrolled through the Self-Service Portal. A separate email will be sent to each user prior to the user's password expiring.";

                NewLabelName = nm;

                Notify("RulesItems");
            }
            else
            {
                // Gathers the data-source ids of every configuration, not only this one, so
                // whichever source rule was inserted earlier is removed before the new one goes
                // in.
                var config = Configuration[_runbookType];
                var allRules = new HashSet<Guid>();

                foreach (var kvp in Configuration)
                {
                    allRules.Add(kvp.Value.MsSqlRule);
                    allRules.Add(kvp.Value.OracleSqlRule);
                    allRules.Add(kvp.Value.TextFileRule);
                }

                foreach (var aR in allRules)
                {
                    // Searches a snapshot taken with ToList and removes from the live collection.
                    // Each RuleItem here must have a non-null Rule.
                    var wErule = RulesItems.ToList().Find(r => r.Rule.RuleId == aR);
                    if (wErule != null)
                    {
                        RulesItems.Remove(wErule);
                    }
                }

                if (SelectedSourceItem != null)
                {
                    // Maps the source type to a rule: SqlDatabase to MsSqlRule, OracleDatabase to
                    // OracleSqlRule, anything else to TextFileRule. Example: ProvisionHybrid with
                    // "TEXT FILE" selects TextfileCreateADUsers, shown as "Create AD User
                    // Accounts".
                    var actualruleid = SelectedSourceItem.Type == ImportSourceType.SqlDatabase ? config.MsSqlRule : (SelectedSourceItem.Type == ImportSourceType.OracleDatabase ? config.OracleSqlRule : config.TextFileRule);
                    var rule = allrules.Find(f => f.RuleId == actualruleid);
                    if (rule != null)
                    {
                        var friendlyName = rule.Name;
                        if (FriendlyRuleName.ContainsKey(rule.RuleId))
                        {
                            friendlyName = FriendlyRuleName[rule.RuleId];
                        }

                        // Inserted at index 0, checked and Enforced, so its checkbox is disabled
                        // and BuildMandatoryParams always sees it checked. If the cache holds no
                        // such rule, nothing is inserted and the list has no data-source entry.
                        RulesItems.Insert(0, new RuleItem(this) { IsChecked = true, Name = friendlyName, Rule = rule, Enforced = true });
                    }
                }
            }
        }

        /// <summary>
        /// Refills RulesItems in place and creates a new PlatformsItems from PossibleRules. Every
        /// rule becomes a checked RuleItem and every platform a checked PlatformItem.
        /// </summary>
        private void FillLists()
        {
            RulesItems.Clear();
            var pl = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in PossibleRules)
            {
                // Rules with null or empty Categories get no RuleItem at all, so they never appear
                // in the wizard.
                if (r.Categories == null || r.Categories.Count == 0)
                {
                    continue;
                }

                var friendlyName = r.Name;
                if (FriendlyRuleName.ContainsKey(r.RuleId))
                {
                    friendlyName = FriendlyRuleName[r.RuleId];
                }

                RulesItems.Add(new RuleItem(this) { IsChecked = true, Name = friendlyName, Rule = r });

                // Platform names are gathered without duplicates, ignoring case. For example,
                // "Cloud" on one rule and "cloud" on another give one entry spelled as it was
                // first seen.
                var categoryPlatforms = r.Categories.Where(z => z.Name == "Platforms").ToList();
                if (categoryPlatforms.Count > 0)
                {
                    foreach (var platform in categoryPlatforms)
                    {
                        pl.Add(platform.Value);
                    }
                }
            }

            PlatformsItems = new ObservableCollection<PlatformItem>();
            foreach (var platform in pl)
            {
                PlatformsItems.Add(new PlatformItem(this) { Name = platform, IsChecked = true });
            }
            // The old view belongs to the previous collection. Clearing it and notifying
            // PlatformsViews makes the getter build a fresh view over the new collection.
            _platformsViews = null;
            Notify("PlatformsViews");
        }

        public Window Hwnd { get; set; }

        SourceSystemItem _selectedSourceItem;
        /// <summary>
        /// Runs SetDataSourceRule again only when a different item, compared by reference, is
        /// assigned. The notification is raised on every set.
        /// </summary>
        public SourceSystemItem SelectedSourceItem
        {
            get { return _selectedSourceItem; }
            set
            {
                if (_selectedSourceItem != value)
                {
                    _selectedSourceItem = value;
                    SetDataSourceRule();
                }
                Notify(() => SelectedSourceItem);
            }
        }

        /// <summary>
        /// "Type:" for MSSecurity, SelfServRunbook and SuspendRunbook; every other type,
        /// LicensingHealthcheck included, gets "Data Source:".
        /// </summary>
        public string LeftColumnLabel
        {
            get
            {
                return _runbookType == RunbookTemplateType.MSSecurity || _runbookType == RunbookTemplateType.SelfServRunbook || _runbookType == RunbookTemplateType.SuspendRunbook ? "Type:" : "Data Source:"; 
            }
        }

        private List<SourceSystemItem> _sourceSystemItems;
        public List<SourceSystemItem> SourceSystemItems
        {
            get
            {
                return _sourceSystemItems;
            }
        }

        /// <summary>
        /// Creates one MandatoryParametersHolder for each checked rule that has a ParamsToDisplay
        /// entry in the active configuration. Example: ProvisionHybrid with "TEXT FILE" and all
        /// rules checked gives holders for TextfileCreateADUsers ("FormTargetOU") and the two
        /// text-file dynamic-attribute rules ("FormCSVFilename"); the other optional rules have no
        /// entry. MSSecurity and LicensingHealthcheck have empty maps, so no holders are made and
        /// page 1 is skipped.
        /// </summary>
        private void BuildMandatoryParams()
        {
            CommonVariablesItems = new ObservableCollection<MandatoryParametersHolder>();

            foreach (var checkedRule in RulesItems)
            {
                if (checkedRule.IsChecked)
                {
                    var paramName = string.Empty;
                    // Uses the template type's own entry. Only SuspendRunbook is redirected to its
                    // source-specific entry, so the maps of the MSSecurity and
                    // LicensingHealthcheck companions are not read here.
                    var cs = Configuration[_runbookType];

                    if (_runbookType == RunbookTemplateType.SuspendRunbook)
                    {
                        var isSql = SelectedSourceItem.Type == ImportSourceType.SqlDatabase;
                        var isOracle = SelectedSourceItem.Type == ImportSourceType.OracleDatabase;
                        cs = Configuration[isSql ? RunbookTemplateType.SuspendRunbookReport : (isOracle ? RunbookTemplateType.SuspendRunbookAutomation : RunbookTemplateType.SuspendRunbook)];
                    }

                    if (cs.ParamsToDisplay.ContainsKey(checkedRule.Rule.RuleId))
                    {
                        paramName = cs.ParamsToDisplay[checkedRule.Rule.RuleId];
                    }

                    // A rule without a parameter name gets no holder and therefore no entry in
                    // SpecifiedParams.
                    if (string.IsNullOrWhiteSpace(paramName))
                    {
                        continue;
                    }

                    var itm = new MandatoryParametersHolder(this, checkedRule.Rule, paramName);
                    CommonVariablesItems.Add(itm);
                }
            }
        }

        /// <summary>
        /// Set on the move from page 2 to 3: each holder's GetResult output, keyed by the holder's
        /// rule id.
        /// </summary>
        public Dictionary<Guid, List<ExtSetVal>> SpecifiedParams { get; set; }

        /// <summary>
        /// Moves forward one page per press and closes the dialog on the press made from page 3.
        /// Each step raises an empty-name notification so the page visibilities and NextButtonName
        /// re-read. A new RCommand is created on each read, with IsNextEnabled as its guard.
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (_currentPage == 0)
                    {
                        if (Labels != null)
                        {
                            // Outside MSSecurity, the import-based types get a fixed label name
                            // here, and RuleName is set to NewLabelName for every non-MSSecurity
                            // type. Types not named below, such as SelfServRunbook, take whatever
                            // NewLabelName already holds.
                            if (_runbookType != RunbookTemplateType.MSSecurity)
                            {
                                if (_runbookType == RunbookTemplateType.ProvisionHybrid)
                                {
                                    NewLabelName = "Provision Hybrid Users";
                                }
                                if (_runbookType == RunbookTemplateType.ProvisionOnPrem)
                                {
                                    NewLabelName = "Provision AD Users";
                                }
                                if (_runbookType == RunbookTemplateType.Update)
                                {
                                    NewLabelName = "Update Hybrid Users";
                                }
                                if (_runbookType == RunbookTemplateType.Deprovision)
                                {
                                    NewLabelName = "Deprovision Hybrid Users";
                                }
                                if (_runbookType == RunbookTemplateType.O365Provison)
                                {
                                    NewLabelName = "Provision Office 365 Users";
                                }
                                if (_runbookType == RunbookTemplateType.O365Deprovision)
                                {
                                    NewLabelName = "Deprovision Office 365 Users";
                                }
                                if (_runbookType == RunbookTemplateType.O365Maintenance)
                                {
                                    NewLabelName = "Update Office 365 Users";
                                }
                                RuleName = NewLabelName;
                            }

                            // List.Contains compares case-sensitively here. An exact match is
                            // selected as the existing label; otherwise the mode switches to
                            // creating a label named NewLabelName.
                            if (Labels.Contains(NewLabelName))
                            {
                                Selectedlabel = NewLabelName;
                            }
                            else
                            {
                                Mode = LabelCreatingMode.NewLabel;
                            }
                        }

                        // Go to page 1
                        BuildMandatoryParams();

                        _currentPage++;

                        // With no parameter holders, page 0 goes straight to page 2. BackCommand
                        // mirrors this skip on the way back.
                        if (CommonVariablesItems.Count == 0)
                        {
                            _currentPage++;
                        }

                        Notify("");
                        return;
                    }

                    if (_currentPage == 1)
                    {
                        // Go to page 2
                        _currentPage++;

                        Notify("");
                        return;
                    }

                    if (_currentPage == 2)
                    {
                        // Go to page 3
                        _currentPage++;

                        // Dictionary.Add throws on a repeated rule id. Holders come one per
                        // checked RuleItem.
                        var variables = new Dictionary<Guid, List<ExtSetVal>>();
                        foreach (var item in CommonVariablesItems)
                        {
                            variables.Add(item.Rule.RuleId, item.GetResult());
                        }

                        SpecifiedParams = variables;
                        ResultLabel = string.Empty;

                        // On page 2, IsNextEnabled already requires a non-blank Selectedlabel
                        // outside NewLabel mode, so this early return covers only a null label
                        // reached another way.
                        if (Mode == LabelCreatingMode.SelectExisting)
                        {
                            if (Selectedlabel == null)
                            {
                                return;
                            }

                            ResultLabel = Selectedlabel;
                        }
                        else
                        {
                            // The new name is trimmed and compared ignoring case against a freshly
                            // read label list. For example, " custom rules " clashes with an
                            // existing "Custom Rules". On a clash an error box is shown and the
                            // index goes back to 2. No notification was raised, so the view never
                            // left page 2.
                            var labelsList = GetAllLabel();
                            var newLabel = (NewLabelName ?? "").Trim();

                            var idx = labelsList.FindIndex(x => string.Compare(x, newLabel, StringComparison.OrdinalIgnoreCase) == 0);
                            if (idx != -1)
                            {
                                var msg = string.Format(Properties.Resources.LabelIsAlreadyExists, newLabel);
                                FlatMessageBoxViewModel.Show(
                                    Hwnd,
                                    MessageBoxType.Error,
                                    Properties.Resources.MessageBoxCaption,
                                    msg
                                );
                                _currentPage--;
                                return;
                            }

                            ResultLabel = newLabel;
                        }

                        Notify("");
                        return;
                    }

                    // Reached only from page 3. Hwnd must have been assigned before this runs.
                    Hwnd.DialogResult = true;
                    Hwnd.Close();

                }, IsNextEnabled);
            }
        }

        /// <summary>
        /// Steps back one page, skipping page 1 when it has no holders, e.g. from page 2 straight
        /// to 0. The Count check only runs after a Next from page 0, which has created
        /// CommonVariablesItems.
        /// </summary>
        public ICommand BackCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (_currentPage > 0)
                    {
                        _currentPage--;

                        if (_currentPage == 1 && CommonVariablesItems.Count == 0)
                        {
                            _currentPage--;
                        }
                        Notify("");
                    }
                    else
                    {
                        Notify("");
                    }

                }, IsBackEnabled);
            }
        }

        /// <summary>
        /// Only page 2 is validated: RuleName must be non-blank, plus a non-blank NewLabelName in
        /// NewLabel mode or a non-blank Selectedlabel otherwise. Every other page allows Next.
        /// </summary>
        public bool IsNextEnabled()
        {
            if (_currentPage == 2)
            {
                if (string.IsNullOrWhiteSpace(RuleName))
                {
                    return false;
                }

                if (Mode == LabelCreatingMode.NewLabel)
                {
                    return NewLabelName != null && !string.IsNullOrWhiteSpace(NewLabelName);
                }
                return !string.IsNullOrWhiteSpace(Selectedlabel) && !string.IsNullOrWhiteSpace(RuleName);
            }
            return true;
        }

        public bool IsBackEnabled()
        {
            return _currentPage > 0;
        }

        /// <summary>
        /// Page names count from 1 while _currentPage counts from 0, so IsPage1Visible shows page 0
        /// and IsPage4Visible shows page 3.
        /// </summary>
        public Visibility IsPage1Visible
        {
            get
            {
                if (_currentPage == 0)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public Visibility IsPage2Visible
        {
            get
            {
                if (_currentPage == 1)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        public Visibility IsPage3Visible
        {
            get
            {
                if (_currentPage == 2)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        public Visibility IsPage4Visible
        {
            get
            {
                if (_currentPage == 3)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Id of the chosen AfterTemplatesList entry. Its default is set at the end of the
        /// constructor.
        /// </summary>
        public Guid AfterRuleId { get; set; }

        public MTObservableCollection<View.RuleItem> AfterTemplatesList { get; set; }

        public bool IsAfterTemplateEnabled { get; set; }

        public Visibility FirstColumnVisible => Visibility.Visible;

        public Visibility SecondColumnVisible
        {
            get
            {
                if (_workingFirstPageMode == WorkingFirstPageMode.OnlyRulesColumn)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Reads "Finish" on page 3, whose Next closes the dialog. It has no notification of its
        /// own and is refreshed by the commands' empty-name notifications.
        /// </summary>
        public string NextButtonName
        {
            get
            {
                if (_currentPage == 3)
                {
                    return "Finish";
                }

                return "Next";
            }
        }

        #region Label

        /// <summary>
        /// The label and name properties in this region are plain auto-properties. Their changes
        /// reach bindings only through the empty-name notifications raised by the constructor and
        /// the commands.
        /// </summary>
        public string RuleName { get; set; }

        public string RuleDescription { get; set; }

        public LabelCreatingMode Mode { get; set; }

        public string NewLabelName { get; set; }

        public List<string> Labels { get; set; }

        public string Selectedlabel { get; set; }

        public string ResultLabel { get; set; }

        /// <summary>
        /// Reads labels from the first BusinessRules child of the root node. With no root node, no
        /// such child, or a null or empty result it returns an empty list; otherwise the labels are
        /// sorted with the default string ordering.
        /// </summary>
        private List<string> GetAllLabel()
        {
            var lbls = new HashSet<string>();

            var rootNode = RootNode.GetRootNode();
            if (rootNode != null && rootNode.Children != null)
            {
                var businessNode = rootNode.Children.OfType<BusinessRules>().Select(i => i).FirstOrDefault();
                if (businessNode != null)
                {
                    lbls = businessNode.GetAllLabels();
                }
            }

            if (lbls == null || lbls.Count == 0)
            {
                return new List<string>();
            }
            return lbls.OrderBy(q => q).ToList();
        }

        #endregion
    }
}
