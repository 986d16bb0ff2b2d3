using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Cyverex.Api.WinAuth;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Licensing;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Office365Health;
using Cyverex.Plugins.Common;
using Microsoft.Win32;
using Newtonsoft.Json;
using Ionic.Zip;
using Cyverex.Plugins.Loader;
using Cyverex.Api.OAuth;
using Cyverex.Graph.Client.OdataV4;
using Cyverex.Graph.Common;
using Cyverex.Plugins.Exchange;
using Cyverex.Plugins.Exchange.Helpers;
using Cyverex.Api.OAuth.Powershell;
using Cyverex.License;
using Microsoft.Exchange.ManagementShell;
using System.Runtime.InteropServices;
using Cyverex.Graph.Client.Authentication;
using Cyverex.Plugins.Graph;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        #region Variables

        /// <summary>
        /// Every per-database version below is copied from this value during static initialization,
        /// so raising it raises all of them together. It must stay declared above them, because
        /// static fields initialize in textual order and a later declaration would leave them at
        /// zero.
        /// </summary>
        private static int DbVersion = 1010;
        /// <summary>
        /// Each database keeps its own version field so that one can later be moved ahead of the
        /// others without touching the rest. For now each one equals DbVersion.
        /// </summary>
        private static int ManagmentHistroyDatabaseVersion = DbVersion;
        private static int RunHistoryDatabaseVersion = DbVersion;
        private static int ReportDatabaseVersion = DbVersion;
        private static int ConfigDatabaseVersion = DbVersion;
        private static int WorkItemsDatabaseVersion = DbVersion;
        private static int VaDatabaseVersion = DbVersion;
        private static int RuleReportsDatabaseVersion = DbVersion;

        public CacheChangedDelegate CacheChanged;


        /// <summary>
        /// Holds the key in its locally protected form, exactly as it is stored in the registry. It
        /// is null until InitKey succeeds.
        /// </summary>
        public static byte[] Ek = null;
        /// <summary>
        /// Returns the key in usable form by passing the stored protected bytes through
        /// DataProtector. It throws if InitKey has not run or has failed, so callers cannot go on
        /// with a null key.
        /// </summary>
        internal static byte[] GetEk()
        {
            if (Ek == null)
            {
                throw new Exception("RSA key error");
            }
            return DataProtector.GetProtectedLocalDataByte(Ek);
        }

        public static DbManager _dbManagerInstance = null;
        static Mutex _dbLockerMutex = null;
        static Mutex _dbLockerMutexMh = null;
        static Mutex _dbLockerMutexRh = null;
        static Mutex _dbLockerMutexTs = null;
        static Mutex _dbLockerMutexSa = null;
        static Mutex _dbLockerMutexWi = null;
        static Mutex _dbLockerMutexVa = null;
        static Mutex _dbLockerMutexReports = null;

        private Dictionary<Guid, ExecuteRuleFlagsEnum> _cacheRulesInfoObj = null;
        private List<PolicyRule> _cacheRulesObj = null;
        private List<PolicyRule> _cacheGroupsObj = null;
        private List<AdminUnitWebQuery> _cacheWebQueryObj = null;


        /// <summary>
        /// Fixed rule Ids used when removing variables from the MFA rules.
        /// </summary>
        private readonly static Guid[] MfaRulesToRemoveVariables = 
            new Guid[] { 
                Guid.Parse("9bb5abff-4b94-4f12-b492-4af41a88405e"), Guid.Parse("04f0388d-e59e-468b-b108-931d1cc934a1"), Guid.Parse("7ab632b8-b9f2-4d1b-bdaf-b563049844f3"), Guid.Parse("ba968b06-5329-4532-bfd4-031e6ef0fc03"),
                Guid.Parse("b2ee6f07-74f4-4f19-a085-a7591067e4a6"), Guid.Parse("21cbd05f-c69f-4028-9e7c-c872deb7b5a8")
            };

        private string _databaseName = null;
        private string _databaseMHName = null;
        private string _databaseRHName = null;
        private string _databaseTimeSavingsReportsName = null;
        private string _databaseWorkItemsName = null;
        private string _databaseReportsName = null;
        private string _databaseVaName = null;
        private string _databaseServiceAdoptionName = null; //gel activity metrics

        /// <summary>
        /// Gets value indicating migration required.
        /// </summary>
        public bool MigrateRHDB { get; set; }

        /// <summary>
        /// Gets value indicating migration of AU name required to "Microsoft 365".
        /// </summary>
        public bool UpdateSSRoleName { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.AutomaticConfigUpdateVersion"/> required.
        /// </summary>
        public bool UpgradeToNewWebRolesFormat { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.NotificationLimitUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeNotificationLimit { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.TicketSettingsUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeTicketSettings { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.Office365RulesDefaultsUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeOffice365Rules { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.TeamsWebQueryUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeTeamsWebQuery { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.SuspendDefaultOptionsUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeSuspendDefaultOptions { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.ChHistIndexUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeChHistIndex { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.ComputerColumnsUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeComputerColumnsSettings { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.ADUsersOtherPropertiesUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeOtherPropertiestoAttrPolicy { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.ADUsersLicenseRulesUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeADUsersLicenseRules { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.ExcludeSharedMbxLicenseRulesUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeExcludeSharedMbxLicenseRules { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.CertifyRulesUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeCertifyRule { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.NewDistributionGroupRuleUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeNewDistributionGroupRule { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.ClearEmptySettingUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeClearEmptySetting { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.RemoveOffice365UsageUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeRemoveOffice365Usage { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.Office365LicensingChangeDetectionUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeOffice365LicensingChangeDetection { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.Office365MailboxSharedRuleUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeOffice365MailboxSharedRule { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.Office365RulesAddAlternateEmailUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeOffice365RulesAddAlternateEmail { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.RulesMaxNumMembersUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeRulesMaxNumMembers { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.RulesClutterUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeRulesClutter { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.RuleNewSharedMailboxUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeRuleNewSharedMailbox { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.O365EnableModernAuthenticationUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeO365EnableModernAuthentication { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.O365UsageUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeO365Usage { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.ADGroupsCertificationReviewUpgradeVersion"/> required.
        /// </summary>
        public bool UpgradeADGroupsCertificationReview { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.LimitNumberEmailsSentPerMinuteVersion"/> required.
        /// </summary>
        public bool UpgradeLimitNumberEmailsSentPerMinute { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.ArchivedTeamsVersion"/> required.
        /// </summary>
        public bool UpgradeArchivedTeams { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.LastPostingActivityCalculationVersion"/> required.
        /// </summary>
        public bool UpgradeLastPostingActivityCalculation { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.MailboxPostCreationBodyTextVersion"/> required.
        /// </summary>
        public bool UpgradeMailboxPostCreationBodyText { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.RulesSuspendOperationStatus"/> required.
        /// </summary>
        public bool UpgradeRulesSuspendOperationStatus { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.MaintainPrivateChannelOwnership"/> required.
        /// </summary>
        public bool UpgradeMaintainPrivateChannelOwnership { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.TeamsCertificationReview"/> required.
        /// </summary>
        public bool UpgradeTeamsCertificationReview { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.MicrosoftTeamsChannels"/> required.
        /// </summary>
        public bool UpgradeMicrosoftTeamsChannels { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.ADGroupsCertificationReviewUpgradeVersion2"/> required.
        /// </summary>
        public bool UpgradeADGroupsCertificationReview2 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.USE_UpgradeRoles"/> required.
        /// </summary> 
        public bool UpgradeRoles { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.GetFormatDataWorkaround"/> required. 
        /// </summary>
        public bool UpgradeGetFormatDataWorkaround { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.OneDrivePostCreationTasks"/> required.
        /// </summary>
        public bool UpgradeOneDrivePostCreationTasks { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.NewDistributionGroup731"/> required. 
        /// </summary>
        public bool UpgradeNewDistributionGroup731 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.USE_UpgradeAdminUnits"/> required. 
        /// </summary>
        public bool UpgradeAdminUnits { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.AD_USERS_SETPROXYADDRESSES_Version731"/> required.
        /// </summary>
        public bool UpgradeADUsersSetProxyAddresses731 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.O365_RECYCLE_BIN_WQ731"/> required. 
        /// </summary>
        public bool UpgradeUpgradeO365RecycleBinWebQuery731 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.GROUP_COLUMNS_Version800"/> required.
        /// </summary>
        public bool UpgradeGroupColumnsSettings800 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.JOIN_GRP_Version800"/> required. 
        /// </summary>
        public bool UpgradeJoinGroups800 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.ApproveReject_Version800"/> required. 
        /// </summary>
        public bool UpgradeApproveReject800 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.RestrictedGroups_Version800"/> required. 
        /// </summary>
        public bool UpgradeRestrictedGroups800 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.USE_UpgradeLegacyMFA820"/> required. 
        /// </summary>
        public bool UpgradeLegacyMFA820 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.USE_UpgradeDoSSRename"/> required.
        /// </summary>
        public bool UpgradeDoSSRename { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.USE_UpgradeDoLicenseGraphRule"/> required.
        /// </summary>
        public bool UpgradeDoLicenseGraphRule { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.PrepareMultiForestData"/> required.
        /// </summary>
        public bool UpgradePrepareMultiForestData { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeDefaultLicenseOptimization923"/> required.
        /// </summary>
        public bool UpgradeDefaultLicenseOptimization923 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeRemoveParamsFromWebQuery840"/> required.
        /// </summary>
        public bool UpgradeRemoveParamsFromWebQuery840 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeEnableCloneUserCloudGroup923"/> required.
        /// </summary>
        public bool UpgradeEnableCloneUserCloudGroup923 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeGuestUsers930"/> required.
        /// </summary>
        public bool UpgradeGuestUsers930 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeSkypeUsersOnline930"/> required.
        /// </summary>
        public bool UpgradeSkypeUsersOnline930 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeValidateOffice365UsersValidateLicense930"/> required.
        /// </summary>
        public bool UpgradeValidateOffice365UsersValidateLicense930 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeUseLegacyEXOCommands940"/> required.
        /// </summary>
        public bool UpgradeUseLegacyEXOCommands940 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradMsolRulesInplaceupgrade940"/> required.
        /// </summary>
        public bool UpgradMsolRulesInplaceupgrade940 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradEmailSettings1010"/> required.
        /// </summary>
        public bool UpgradEmailSettings1010 { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeADUsersHybridInactive1010"/> required.
        /// </summary>
        public bool UpgradeADUsersHybridInactive { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeOffice365UsersandGuestsInactive1010"/> required.
        /// </summary>
        public bool UpgradeOffice365UsersandGuestsInactive { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradsPropertiesToDisplayLicenses1010"/> required.
        /// </summary>
        public bool UpgradePropertiesToDisplayLicenses { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeADUsersTeamsDirectRoutingAssignment1010"/> required.
        /// </summary>
        public bool UpgradeADUsersTeamsDirectRoutingAssignment { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeRulesRemoveFormServerFormCredentials1010"/> required.
        /// </summary>
        public bool UpgradeRulesRemoveFormServerFormCredentials { get; set; }

        /// <summary>
        /// Gets value indicating migration <see cref="PolicyManagerWindowsService.UpgradeSelfServicePasswordSelfServiceEnrollmentDetails840"/> required.
        /// </summary>
        public bool UpgradeSelfServicePasswordSelfServiceEnrollmentDetails840 { get; set; }

        public bool EnableLicenseCheckRule { get; set; }
        public bool MigratePasswords { get; set; }

        public bool IsNewInstallation {get;set;}
        public bool IsFirstUpgrade {get;set;}


        #endregion

        #region [PRIVATE]


        /// <summary>
        /// This returns the database name based on the type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private string GetDbFileName(DbType type)
        {
            // Any type not listed here, including the configuration database, maps to the main
            // database file. A new DbType therefore needs its own case, or it will silently share
            // the main file.
            switch (type)
            {
                case DbType.RunHistoryDb:
                    return this._databaseRHName;
                case DbType.TimeSavingDb:
                    return this._databaseTimeSavingsReportsName;
                case DbType.ManagementHistroyDb:
                    return this._databaseMHName;
                case DbType.WorkItemsDb:
                    return this._databaseWorkItemsName;
                case DbType.ReportsDb:
                    return this._databaseReportsName;
                case DbType.VaDb:
                    return this._databaseVaName;
                case DbType.ServiceAdoptionDb:
                    return this._databaseServiceAdoptionName;
                default:
                    return this._databaseName;

            }
        }



        #endregion

        /// <summary>
        /// Stores the picker cache stamped with the current settings key. Errors are only traced,
        /// so a failed write leaves the previous record in place and GetPickerCache falls back to
        /// null.
        /// </summary>
        public void SetPickerCache(PickerCache pickerCache)
        {
            try
            {
                var pickerCacheKey = GetPickerCacheKey();
                pickerCache.Key = pickerCacheKey;
                // The pair (int.MaxValue, Guid.Empty) is the fixed slot for the picker cache.
                // GetPickerCache reads the same slot, so the two values must stay in step.
                UpdateSACacheTable(int.MaxValue, Guid.Empty, new CaheDataRecord { Data1 = pickerCache.ToXml() }, DateTime.Now);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SetPickerCache>>");
            }
        }

        /// <summary>
        /// Builds a fingerprint of the current extension settings. The picker cache is reused only
        /// while this fingerprint is unchanged, so any change to a setting's Id or Val makes the
        /// old cache stale.
        /// </summary>
        public string GetPickerCacheKey()
        {
            var KeyBuilder = new StringBuilder();
            var extDisabledStatus = GetExtDisabledStatus();
            foreach (var _item in extDisabledStatus)
            {
                // Only extensions whose status value is true add to the key. If no extension
                // qualifies, the key is an empty string.
                if (_item.Value)
                {

                    var settings = GetExtSettings(_item.Key);
                    foreach (var _setting in settings)
                    {
                        var hasher = new MD5Hasher(false);
                        // One MD5 hash per setting is appended with no separator. With three
                        // qualifying settings, the key is three hashes joined end to end, in the
                        // order the settings are returned, so reordering them also changes the
                        // key.
                        KeyBuilder.Append(hasher.GetHash(_setting.Id + _setting.Val));
                    }
                }
            }

            return KeyBuilder.ToString();
        }

        /// <summary>
        /// Returns the cached picker data, or null when there is no record, the record cannot be
        /// parsed, it was built under a different settings key, or it is older than the time to
        /// live.
        /// </summary>
        public PickerCache GetPickerCache()
        {

            var pickerCacheKey = GetPickerCacheKey();

            var pickerCacheSA = GetSACacheTable(int.MaxValue, Guid.Empty);

            // The time to live comes from the PickerCacheTTLDays app setting. A missing,
            // unparsable, zero or negative value falls back to 10 days.
            var ttlString = System.Configuration.ConfigurationManager.AppSettings["PickerCacheTTLDays"];
            var ttl = 10;
            if (ttlString == null || !int.TryParse(ttlString, out ttl) || ttl <= 0)
            {
                ttl = 10;
            }

            if (pickerCacheSA.Value != null && !string.IsNullOrWhiteSpace(pickerCacheSA.Value.Data1))
            {
                var pickerCache = pickerCacheSA.Value.Data1;
                try
                {

                    var pcRecord = PickerCache.FromXml(pickerCache);



                    // An ordinal comparison is used because the key is a string of hashes, not
                    // text meant for people.
                    if (pcRecord != null &&
                        string.CompareOrdinal(pcRecord.Key, pickerCacheKey) == 0)
                    {
                        // The record is valid strictly before CreatedDate plus the time to live.
                        // With the default of 10 days, a record created at noon on day 1 is last
                        // returned just before noon on day 11.
                        if (pcRecord.CreatedDate.AddDays(ttl) > DateTime.Now)
                        {
                            return pcRecord;
                        }

                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "GetPickerCache>>");
                }
            }
            return null;
        }

        #region Start following

        /// <summary>
        /// Each database file has its own mutex, so work on one file does not block the others. The
        /// default case mirrors GetDbFileName, which pairs each file with its mutex, and the two
        /// switches must be kept in step.
        /// </summary>
        private Mutex GetMutex(DbType type)
        {
            switch (type)
            {
                case DbType.RunHistoryDb:
                    return _dbLockerMutexRh;
                case DbType.VaDb:
                    return _dbLockerMutexVa;
                case DbType.WorkItemsDb:
                    return _dbLockerMutexWi;
                case DbType.TimeSavingDb:
                    return _dbLockerMutexTs;
                case DbType.ManagementHistroyDb:
                    return _dbLockerMutexMh;
                case DbType.ReportsDb:
                    return _dbLockerMutexReports;
                case DbType.ServiceAdoptionDb:
                    return _dbLockerMutexSa;
                default:
                    return _dbLockerMutex;
            }
        }

        /// <summary>
        /// The instance is created on the first call and reused afterwards.
        /// </summary>
        public static DbManager GetDbManager()
        {
            if (_dbManagerInstance == null)
            {
                _dbManagerInstance = new DbManager();
            }
            return _dbManagerInstance;
        }


        #endregion

        /// <summary>
        /// Loads the encryption key from the machine registry, or creates and stores one on first
        /// run. Any failure in here is rethrown as a single generic exception, so startup stops
        /// instead of running without a key.
        /// </summary>
        private void InitKey()
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise. Writing under
                // LocalMachine needs administrative rights.
                var configKey = Registry.LocalMachine.CreateSubKey(string.Format("Software\\Cyverex\\{0}\\Configuration\\", PolicyManagerWindowsService.AssemblyProduct));
                if (configKey == null)
                {
                    throw new Exception();
                }

                var storedKey = (byte[])configKey.GetValue("EncryptKey", null);
                // No stored value means a new key is needed. It is protected before it is stored
                // or kept, so Ek always holds the protected form on both branches.
                if (storedKey == null)
                {
                    var newKey = DataProtector.ProtectLocalDataByte(DataProtector.GenerateKey());
                    Ek = newKey;
                    configKey.SetValue("EncryptKey", newKey);

                    // The value is read back and compared byte for byte, so a write that silently
                    // failed is caught here. Without this check, data could be encrypted with a
                    // key that is lost at the next start.
                    var writtenKey = (byte[])configKey.GetValue("EncryptKey", null);
                    if (!newKey.SequenceEqual(writtenKey))
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    Ek = storedKey;
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "InitKey>>");
                throw new Exception("Unable to complete the RSA crypto key generation.");
            }
        }

        /// <summary>
        /// Zips the existing database file into the Backups folder before an upgrade. Failures are
        /// only traced, so the upgrade goes on even without a backup.
        /// </summary>
        protected static void BackupOldDb(long oldVersion, string path)
        {
            PolicyManagerWindowsService.GetLog().Trace("BackupOldDb>>");
            try
            {
                // The event log entry reports the version being upgraded from and the current
                // ConfigDatabaseVersion.
                PolicyManagerWindowsService.WriteEventLog(string.Format("Configuration DB upgrade started from version {0} to version {1}.", oldVersion, ConfigDatabaseVersion), 6223, EventLogEntryType.Information);

                var backupDirectory = PolicyManagerWindowsService.GetDataStoreDirectory("AdminAssistant", "Backups");
                // The name combines a timestamp with seven fractional-second digits and the old
                // version, for example Backup-yyyyMMdd-HHmmss-fffffff-1000.zip. This keeps
                // repeated upgrades from overwriting earlier backups.
                var backupFile = string.Format("{2}\\Backup-{0}-{1}.zip", DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff"), oldVersion, backupDirectory);

                using (var zip = new Ionic.Zip.ZipFile())
                {
                    zip.AddFiles(new string[] { path });
                    zip.Save(backupFile);
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "BackupOldDb<<");
            }
            PolicyManagerWindowsService.GetLog().Trace("BackupOldDb<<");
        }

        static DbManager()
        {
            Array.Sort(MfaRulesToRemoveVariables, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fixed role identifiers. These use small constant Guids so that stored role assignments
        /// keep matching across installs.
        /// </summary>
        private const int ReleaseCounter = 10000;
        /// <summary>
        /// The default administrator roles, listed in display order rather than Id order: 1, 2, 3,
        /// 7, then 4. Id 5 belongs to the self-service role below.
        /// </summary>
        private static List<RoleData> _defaultRoles = new List<RoleData> 
        {
            //Global Administrators
            new RoleData()
            {
                RoleId = Guid.Parse("00000000-0000-0000-0000-000000000001"),
                RoleType = RoleTypeEnum.GlobalAdmin,
                RoleName = "Global Administrators",
                RoleDescription = "Has access to all Daltator configuration options and administrative features for all platforms. Global Administrators are the only admins who can assign other admin roles or see the Configuration Node. You can have more than one Global Administrator in your organization. The person who installs the product automatically becomes a global admin.",
                RoleDefinition = new List<RoleDefinition>()
            },
            //Administrators
            new RoleData()
            {
                RoleId = Guid.Parse("00000000-0000-0000-0000-000000000002"),
                RoleType = RoleTypeEnum.Administrator,
                RoleName = "Administrators",
                RoleDescription = "Has access to all administrative features for all platforms in the desktop Daltator Administrator console. You can have more than one Administrator in your organization. Note: access to the Web Portal and corresponding actions has to be delegated separately in the \"Web Administrators\" role.",
                RoleDefinition = new List<RoleDefinition>()
            },
            //Platform Administrators
            new RoleData()
            {
                RoleId = Guid.Parse("00000000-0000-0000-0000-000000000003"),
                RoleType = RoleTypeEnum.PlatformAdministrator,
                RoleName = "Platform Administrators",
                RoleDescription = "Has access to all administrative features for a one specific platform either Office 365 or Active Directory. You can have more than one Platform Administrator in your organization.",
                RoleDefinition = new List<RoleDefinition>()
            },
            // Dynamic Group Administrators
            new RoleData()
            {
                RoleId = Guid.Parse("00000000-0000-0000-0000-000000000007"),
                RoleType = RoleTypeEnum.DGAdministrator,
                RoleName = "Dynamic Group Administrators",
                RoleDescription = "Manages Dynamic Groups in the Daltator Administrator Console interface.",
                RoleDefinition = new List<RoleDefinition>()
            },
   
            //Web Administrators
            new RoleData()
            {
                RoleId = Guid.Parse("00000000-0000-0000-0000-000000000004"),
                RoleType = RoleTypeEnum.WebAdministrator,
                RoleName = "Web Administrators",
                RoleDescription = "Resets passwords, and manages user accounts, user groups and other objects in the Daltator Web Admin Interface. You can have more than one Web Administrator in your organization.",
                RoleDefinition = new List<RoleDefinition>()
            },
            
        };

        /// <summary>
        /// The default self-service role. Unlike the administrator roles, it ships with one trustee
        /// rule already filled in.
        /// </summary>
        private static RoleData _selfserviceRole = new RoleData()
        {
            RoleId = Guid.Parse("00000000-0000-0000-0000-000000000005"),
            RoleType = RoleTypeEnum.SelfService,
            RoleName = "Self-Service Password Management",
            RoleDescription = "Change their own passwords and update their own self-service profile in the Daltator Web Self-Service Interface. You can have more than one Self-Service User in your organization.",
            RoleDefinition = new List<RoleDefinition>()
            {
                    new RoleDefinition
                    {
                        // The rule starts enabled, and all three scope lists start empty.
                        IsDisabled=false,
                        TrusteesRule = new GroupMembershipRule
                        {
                            Id = Guid.Parse("2f30e99e-617c-47b0-ae30-65a09b6593fb"),
                            Order = 0,
                            Type = MembershipTypenum.OnlyTheseMembers,
                            Objects = new List<ObjectIdentity>
                            {
                                new ObjectIdentity
                                {
                                    // S-1-5-32-545 is the well-known SID of the built-in Users
                                    // group, so by default every local user is a trustee of this
                                    // role.
                                    DisplayName = "All Users",
                                    Id ="S-1-5-32-545",
                                    IdFieldName = "SID"
                                }

                            }
                        },
                        Scope = new ScopeDefinition()
                        {
                            AvailableExtensions = new List<ScopeItem>(),
                            AvailableRules = new List<ScopeItem>(),
                            AvailableWebRules = new List<ScopeItem>()
                        }
                    }
            }
        };
        /// <summary>
        /// Upper bound on how many change history records are shown at once.
        /// </summary>
        private const int ChangeHistoryDisplayRecordsLimit = 1000;


        private static List<RoleData> _cacheIuRoles = null;




        private static MD5Hasher _md5Hasher = new MD5Hasher(false);

        /// <summary>
        /// Maps each predefined admin unit to its current display name, for the self-service and
        /// Microsoft 365 rename upgrade.
        /// </summary>
        static Dictionary<Guid, string> _ssRenameMap = new Dictionary<Guid, string>
        {
            {SharedGuids.PredefinedAdminUnitMicrosoft365, Resource.VAReNameOffice365},
            {SharedGuids.PredefinedAdminUnitSelfService, Resource.VAReNameSS}
        };

        /// <summary>
        /// Maps each current name back to the old name. This lets the upgrade find the units that
        /// still carry the old name.
        /// </summary>
        static Dictionary<string, string> _ssRenameStrMap = new Dictionary<string, string>
        {
            {Resource.VAReNameOffice365, Resource.VAReNameOffice365Old},
            {Resource.VAReNameSS, Resource.VAReNameSSOld}

        };


    }

}
