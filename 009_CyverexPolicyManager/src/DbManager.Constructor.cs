/*
 * Prepares the service's SQLite databases at construction: it opens named system mutexes, derives
 * eight database file paths next to the executing assembly, and creates any missing file or table.
 * For an existing configuration database it reads the stored version once and sets boolean upgrade
 * flags for work that runs later. The private helpers each take the mutex for their database, open
 * a fresh connection, run one command from Resource, log any exception instead of rethrowing it,
 * and release the mutex in finally. GetInstallHistoreis and AddRecordToUpgradeHistory read and
 * write one row per product version in installHistoryDb. UpdateConfigDBVesionIfItOld raises the
 * stored version stamps afterwards.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Eight DbType values, one for each database file whose path the constructor assigns
        /// below.
        /// </summary>
        readonly DbType[] _db = { DbType.ConfigurationDb, DbType.ManagementHistroyDb, DbType.TimeSavingDb, DbType.RunHistoryDb, DbType.WorkItemsDb, DbType.VaDb, DbType.ServiceAdoptionDb, DbType.ReportsDb };
        #region VARS

        /// <summary>
        /// 1024 * 1024 * 1024 = 1,073,741,824 bytes.
        /// </summary>
        private readonly int SkipLargeFileCheck = 1024 * 1024 * 1024; // 1 GB

        private object _cacheRulesInfoObjSync = new object();

        #endregion

        /// <summary>
        /// The order matters: the configuration database is checked and upgraded first, because
        /// role, key and history steps use it, and the other database files follow. Install history
        /// is written last.
        /// </summary>
        protected DbManager()
        {
            bool createdMutex;
            // Each mutex is named and not initially owned, so every process that opens the same
            // name shares one lock for that database. A handle is opened only while its field is
            // still null, so an existing handle is reused. The createdMutex out value is ignored.
            if (_dbLockerMutex == null)
            {
                _dbLockerMutex = new Mutex(false, "CyverexDbAccessLock", out createdMutex);
            }

            if (_dbLockerMutexMh == null)
            {
                _dbLockerMutexMh = new Mutex(false, "CyverexDbAccessLockMh", out createdMutex);
            }

            if (_dbLockerMutexRh == null)
            {
                _dbLockerMutexRh = new Mutex(false, "CyverexDbAccessLockRh", out createdMutex);
            }

            if (_dbLockerMutexTs == null)
            {
                _dbLockerMutexTs = new Mutex(false, "CyverexDbAccessLockTs", out createdMutex);
            }

            if (_dbLockerMutexSa == null)
            {
                _dbLockerMutexSa = new Mutex(false, "CyverexDbAccessLockSa", out createdMutex);
            }

            if (_dbLockerMutexWi == null)
            {
                _dbLockerMutexWi = new Mutex(false, "CyverexDbAccessLockWi", out createdMutex);
            }

            if (_dbLockerMutexVa == null)
            {
                _dbLockerMutexVa = new Mutex(false, "CyverexDbAccessLockVa", out createdMutex);
            }

            if (_dbLockerMutexReports == null)
            {
                _dbLockerMutexReports = new Mutex(false, "CyverexDbAccessLockReports", out createdMutex);
            }

            // InitKey runs only while Ek is null, and before any database is touched.
            if (Ek == null)
            {
                InitKey();
            }

            // Only these five flags are reset here. The version-driven flags further down are only
            // ever set to true in this constructor.
            MigrateRHDB = false;
            MigratePasswords = false;
            UpdateSSRoleName = false;
            UpgradeToNewWebRolesFormat = false;
            UpgradeOtherPropertiestoAttrPolicy = false;

            PolicyManagerWindowsService.GetLog().Trace("DbManager>>");

            // Starts as true. It is cleared only when both groupsDb and rolesDb already exist in
            // an existing configuration file.
            IsNewInstallation = true;

            var dllName = Assembly.GetExecutingAssembly().GetName().CodeBase;
            if (dllName.StartsWith("file:///"))
            {
                dllName = new Uri(dllName).LocalPath;
            }

            // Path.ChangeExtension adds a leading dot when one is missing, so "C:\app\Svc.dll"
            // gives "C:\app\Svc.db" here and "C:\app\Svc.MH.db", "C:\app\Svc.WorkItems.db" and so
            // on below.
            var configDatabaseName = Path.ChangeExtension(dllName, ".db");
            var runHistoryDatabaseName = Path.ChangeExtension(dllName, "MH.db");
            var workItemsDatabaseName = Path.ChangeExtension(dllName, "WorkItems.db");
            var timesSavingsReportsDatabaseName = Path.ChangeExtension(dllName, "TimeSavings.db");
            var vaDatabaseName = Path.ChangeExtension(dllName, "Va.db");
            var rhDatabaseName = Path.ChangeExtension(dllName, "RH.db");
            var sassageDatabaseName = Path.ChangeExtension(dllName, "Reports.db");
            var serviceAdoptionDatabaseName = Path.ChangeExtension(dllName, "ServiceAdoption.db");

            _databaseName = configDatabaseName;
            _databaseTimeSavingsReportsName = timesSavingsReportsDatabaseName;
            _databaseMHName = runHistoryDatabaseName;
            _databaseWorkItemsName = workItemsDatabaseName;
            _databaseRHName = rhDatabaseName;
            _databaseVaName = vaDatabaseName;
            _databaseReportsName = sassageDatabaseName;
            _databaseServiceAdoptionName = serviceAdoptionDatabaseName;

            // Set when the configuration file is new or older than ConfigDatabaseVersion. It
            // decides whether AddRecordToUpgradeHistory runs at the end.
            var upgrade = false;

            // For a new file, an empty SQLite file is created and InitNewDatabase builds its
            // contents. None of the version-driven flags in the else branch are set for a new
            // file.
            if (!File.Exists(_databaseName))
            {
                PolicyManagerWindowsService.GetLog().Trace("Create DB file:{0}", _databaseName);
                SQLiteConnection.CreateFile(configDatabaseName);
                PolicyManagerWindowsService.GetLog().Trace("Create DB file - SUCCESS");
                InitNewDatabase();
                upgrade = true;
            }
            else
            {
                // Read once here and compared against every threshold below. The steps in this
                // branch that change the schema do not change this local value.
                var dbVersion = GetVersion(DbType.ConfigurationDb);

                if (dbVersion < ConfigDatabaseVersion)
                {
                    // The backup is taken before UpgradeTo28, UpgradeTo30 or any table creation
                    // below alters the file.
                    BackupOldDb(dbVersion, _databaseName);
                    IsFirstUpgrade = true;
                    upgrade = true;
                }

                // If either table is missing, the missing ones are created and IsNewInstallation
                // stays true. Only when both already exist is the installation treated as an
                // existing one.
                if (!IsTableExists("groupsDb", DbType.ConfigurationDb) || !IsTableExists("rolesDb", DbType.ConfigurationDb))
                {
                    if (!IsTableExists("groupsDb", DbType.ConfigurationDb))
                    {
                        UpgradeTo28();
                    }

                    if (!IsTableExists("rolesDb", DbType.ConfigurationDb))
                    {
                        UpgradeTo30();
                    }
                }
                else
                {
                    IsNewInstallation = false;
                }

                // Runs after UpgradeTo30, so rolesDb exists by the time roles are read.
                var currentRoles = GetRoles();

                var ssr = currentRoles.Find(r => r.RoleType == RoleTypeEnum.SelfService);

                // DeleteSSRoleRoles runs whenever at least one role has RoleType SelfService.
                if (currentRoles.Count > 0 && ssr != null)
                {
                    DeleteSSRoleRoles();
                }

                if (GetWebSettings() == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Create Web settings (upgrade)");
                    CreateWebSettings();
                }

                // The thresholds are independent and cumulative. An older file sets every flag
                // whose threshold is above its version. For example, a stored version of 725 sets
                // the flags for the 730, 731, 800 blocks and above, but not those for 720 and
                // below.
                if (dbVersion < 412)
                {
                    UpdateSSRoleName = true;
                }

                if (dbVersion < 424)
                {
                    UpgradeToNewWebRolesFormat = true;
                }

                if (dbVersion < 532)
                {
                    UpgradeNotificationLimit = true;
                }

                if (dbVersion < 540)
                {
                    UpgradeTicketSettings = true;
                }

                if (dbVersion < 545)
                {
                    UpgradeOffice365Rules = true;
                }

                if (dbVersion < 542)
                {
                    UpgradeComputerColumnsSettings = true;
                }

                if (dbVersion < 600)
                {
                    UpgradeChHistIndex = true;
                }

                if (dbVersion < 620)
                {
                    UpgradeTeamsWebQuery = true;
                    UpgradeSuspendDefaultOptions = true;
                }

                if (dbVersion < 630)
                {
                    UpgradeADUsersLicenseRules = true;
                }

                // A stored version of exactly 630 fails the 630 check above but passes this one,
                // so only these two flags and the later ones are set.
                if (dbVersion < 631)
                {
                    UpgradeExcludeSharedMbxLicenseRules = true;
                    UpgradeCertifyRule = true;
                }

                if (dbVersion < 640)
                {
                    UpgradeNewDistributionGroupRule = true;
                    UpgradeClearEmptySetting = true;
                    UpgradeRemoveOffice365Usage = true;
                    UpgradeOffice365LicensingChangeDetection = true;
                }

                if (dbVersion < 700)
                {
                    UpgradeOffice365MailboxSharedRule = true;
                }

                if (dbVersion < 710)
                {
                    UpgradeOffice365RulesAddAlternateEmail = true;
                    UpgradeRulesMaxNumMembers = true;
                    UpgradeRulesClutter = true;
                    UpgradeRuleNewSharedMailbox = true;
                    UpgradeO365EnableModernAuthentication = true;
                    UpgradeO365Usage = true;
                    UpgradeADGroupsCertificationReview = true;
                }

                if (dbVersion < 720)
                {
                    UpgradeLimitNumberEmailsSentPerMinute = true;
                    UpgradeArchivedTeams = true;
                    UpgradeLastPostingActivityCalculation = true;
                    UpgradeRulesSuspendOperationStatus = true;
                    UpgradeMaintainPrivateChannelOwnership = true;
                    UpgradeTeamsCertificationReview = true;
                    UpgradeMicrosoftTeamsChannels = true;
                }

                if (dbVersion < 730)
                {
                    UpgradeADGroupsCertificationReview2 = true;
                    UpgradeRoles = true;
                    UpgradeOffice365LicensingChangeDetection = true;
                    UpgradeGetFormatDataWorkaround = true;
                    UpgradeOneDrivePostCreationTasks = true;
                }

                if (dbVersion < 731)
                {
                    UpgradeNewDistributionGroup731 = true;
                    UpgradeADUsersSetProxyAddresses731 = true;
                    UpgradeUpgradeO365RecycleBinWebQuery731 = true;
                }

                // These tables are created whenever they are missing, whatever the stored version.
                if (!IsTableExists("adminUnitsDb", DbType.ConfigurationDb))
                {
                    CreateAUDatabase();
                }

                if (!IsTableExists("licenseProfilesDb", DbType.ConfigurationDb))
                {
                    CreateLicenseProfileDatabase();
                }

                if (dbVersion < 800)
                {
                    UpgradeGroupColumnsSettings800 = true;
                    UpgradeJoinGroups800 = true;
                    UpgradeApproveReject800 = true;
                    UpgradeRestrictedGroups800 = true;
                }

                if (dbVersion < 800)
                {
                    UpgradeMailboxPostCreationBodyText = true;
                }

                if (dbVersion < 800)
                {
                    UpgradeAdminUnits = true;
                    UpgradeADUsersHybridInactive = true;
                    UpgradeOffice365UsersandGuestsInactive = true;
                    UpgradePropertiesToDisplayLicenses = true;
                }

                if (dbVersion < 820)
                {
                    UpgradeLegacyMFA820 = true;
                    UpgradeDoSSRename = true;
                }

                if (dbVersion < 821)
                {
                    UpgradeDoLicenseGraphRule = true;
                }

                if (dbVersion < 840)
                {
                    UpgradePrepareMultiForestData = true;
                }

                if (dbVersion < 841)
                {
                    UpgradeRemoveParamsFromWebQuery840 = true;
                    UpgradeADUsersTeamsDirectRoutingAssignment = true;
                    UpgradeSelfServicePasswordSelfServiceEnrollmentDetails840 = true;
                }

                if (dbVersion < 900)
                {
                    UpgradeRulesRemoveFormServerFormCredentials = true;
                }

                // Uses <= rather than <, so a file at exactly 923 also sets these two flags.
                if (dbVersion <= 923)
                {
                    UpgradeEnableCloneUserCloudGroup923 = true;
                    UpgradeDefaultLicenseOptimization923 = true;
                }

                if (dbVersion < 930)
                {
                    UpgradeGuestUsers930 = true;
                    UpgradeSkypeUsersOnline930 = true;
                }

                if (dbVersion < 940)
                {
                    UpgradeValidateOffice365UsersValidateLicense930 = true;
                    UpgradeUseLegacyEXOCommands940 = true;
                    UpgradMsolRulesInplaceupgrade940 = true;
                }

                if (dbVersion < 1010)
                {
                    UpgradEmailSettings1010 = true;
                }

                if (GetPublicApiSettings() == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Create Public Api settings (upgrade)");
                    CreatePublicApiSettings();
                }

                // The flag is set only if the new-user rule exists, its web form is non-null, and
                // its UpgradeCode is below 195. For example, a code of 190 sets it, while 195, a
                // null form or a missing rule leave it false.
                var rules = GetRulesObj();

                var upgradeOtherPropertiestoAttrPolicyCode = 195;

                if (rules != null && rules.Count > 0)
                {
                    //new user
                    var r = rules.Find(r1 => r1.RuleId == SharedGuids.NewUserRule);
                    if (r != null && ((PSQueryPolicyRule)r).WebFormDefinition != null && ((PSQueryPolicyRule)r).WebFormDefinition.UpgradeCode < upgradeOtherPropertiestoAttrPolicyCode)
                    {
                        UpgradeOtherPropertiestoAttrPolicy = true;
                    }
                }
            }

            // Runs for both new and existing configuration files, once rolesDb is guaranteed to
            // exist.
            InsertIURoles();

            // A new management-history file gets its indexes straight away through
            // DoUpgradeChHistIndexes instead of through the UpgradeChHistIndex flag. An existing
            // file only gets versionDb added when that table is missing.
            if (!File.Exists(_databaseMHName))
            {
                PolicyManagerWindowsService.GetLog().Trace("Create MH DB file:{0}", _databaseMHName);
                SQLiteConnection.CreateFile(_databaseMHName);
                PolicyManagerWindowsService.GetLog().Trace("Create MH DB file - SUCCESS");
                InitNewMhDatabase();
                DoUpgradeChHistIndexes();
            }
            else
            {
                if (!IsTableExists("versionDb", DbType.ManagementHistroyDb))
                {
                    InitVersionTableIfNotExistDatabase(DbType.ManagementHistroyDb);
                }
            }

            if (!File.Exists(GetDbFileName(DbType.TimeSavingDb)))
            {
                PolicyManagerWindowsService.GetLog().Trace("Create Report DB file:{0}", GetDbFileName(DbType.TimeSavingDb));
                SQLiteConnection.CreateFile(GetDbFileName(DbType.TimeSavingDb));
                PolicyManagerWindowsService.GetLog().Trace("Create Report DB file - SUCCESS");
                InitNewReportDatabase();
            }
            else
            {
                // An existing file whose version is below 413 gets the series report tables.
                if (GetVersion(DbType.TimeSavingDb) < 413)
                {
                    InitSeriesReportDatabase(); //report refactoring - 4.13
                }
            }

            // Checked for both new and existing files, so an older file that lacks the table gains
            // it. InitSACacheTable is likewise called on every construction.
            if (!IsTableExists("userPreferencesDb", DbType.TimeSavingDb))
            {
                InitUserPreferencesDatabase();
            }

            InitSACacheTable();

            if (!IsTableExists("webQuerySharedQuotaDb", DbType.TimeSavingDb))
            {
                InitWebQuerySharedQuotaDb();
            }

            // A newly created run-history file sets MigrateRHDB when the configuration database's
            // stored version is below 400. For an existing file, the two table checks are
            // independent, so both upgrades can run in one start.
            if (!File.Exists(_databaseRHName))
            {
                PolicyManagerWindowsService.GetLog().Trace("Create Run Histroy DB file:{0}", _databaseRHName);
                SQLiteConnection.CreateFile(_databaseRHName);
                PolicyManagerWindowsService.GetLog().Trace("Create Run Histroy DB file - SUCCESS");
                InitNewRHDatabase();
                if (GetVersion(DbType.ConfigurationDb) < 400)
                {
                    MigrateRHDB = true;
                }
            }
            else
            {
                if (!IsTableExists("totalRuleRuns", DbType.RunHistoryDb))
                {
                    UpgradeRHDatabase();
                }
                if (!IsTableExists("T_runHistoryDbFts", DbType.RunHistoryDb))
                {
                    AlertNewRHDatabase();
                }
            }

            // The version is read again here rather than taken from dbVersion, so this also covers
            // a configuration file created earlier in this constructor.
            if (GetVersion(DbType.ConfigurationDb) < 402)
            {
                MigratePasswords = true;

                // Only a monitor on this instance is held here, not the named configuration mutex
                // that the helper methods take.
                lock (this)
                {
                    try
                    {
                        using (var conn = new SQLiteConnection(
                            string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                                _databaseName)))
                        {
                            conn.Open();
                            // The inner catch logs a failed insert so that conn.Close still runs.
                            // The outer catch covers failures to open the connection.
                            try
                            {
                                using (
                                    var command =
                                        new SQLiteCommand(
                                            "INSERT INTO 'initialDb' ('initial') VALUES (@parameter0);", conn))
                                {
                                    // Inserts a fixed marker row into initialDb alongside setting
                                    // MigratePasswords.
                                    command.Parameters.Add(
                                        new SQLiteParameter("@parameter0", "MarkerEncryptionUpgrade"));
                                    command.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ex, "MigratePasswords");
                            }
                            conn.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "MigratePasswords");
                    }
                }
            }

            // EnableLicenseCheckRule is raised whenever the stored configuration version is still
            // below ConfigDatabaseVersion at this point.
            if (GetVersion(DbType.ConfigurationDb) < ConfigDatabaseVersion)
            {
                EnableLicenseCheckRule = true;
            }

            PolicyManagerWindowsService.GetLog().Trace("IsNewInstallation:{0}", IsNewInstallation);

            if (!IsTableExists("serverinfoDb", DbType.ConfigurationDb))
            {
                Upgrade400Tables();
            }

            if (!File.Exists(_databaseWorkItemsName))
            {
                PolicyManagerWindowsService.GetLog().Trace("Create Work Items DB file:{0}", _databaseWorkItemsName);
                SQLiteConnection.CreateFile(_databaseWorkItemsName);
                PolicyManagerWindowsService.GetLog().Trace("Create Work Items DB file - SUCCESS");
                InitWorkItemsDatabase();
                UpgradeWIStateTables();
            }
            else
            {
                // Uses <=, so a work-items file at exactly 739 is upgraded. A newly created file
                // receives the same upgrade right after its tables are created.
                if (GetVersion(DbType.WorkItemsDb) <= 739)
                {
                    UpgradeWIStateTables();
                }
            }

            if (!File.Exists(GetDbFileName(DbType.ReportsDb)))
            {
                PolicyManagerWindowsService.GetLog().Trace("Create Reports DB file:{0}", GetDbFileName(DbType.ReportsDb));
                SQLiteConnection.CreateFile(_databaseReportsName);
                PolicyManagerWindowsService.GetLog().Trace("Create Reports DB file - SUCCESS");
                InitReportsDatabase();
            }

            if (!File.Exists(_databaseVaName))
            {
                PolicyManagerWindowsService.GetLog().Trace("Create Va DB file:{0}", _databaseVaName);
                SQLiteConnection.CreateFile(_databaseVaName);
                PolicyManagerWindowsService.GetLog().Trace("Create Va DB file - SUCCESS");
                InitVaDatabase();
            }

            // This path is for the ServiceAdoptionDb file, even though the log text says "Report".
            // It is created with ReportDatabaseVersion.
            var reportDatabaseName = GetDbFileName(DbType.ServiceAdoptionDb);
            if (!File.Exists(reportDatabaseName))
            {
                PolicyManagerWindowsService.GetLog().Trace("Create Report DB file:{0}", reportDatabaseName);
                SQLiteConnection.CreateFile(reportDatabaseName);
                PolicyManagerWindowsService.GetLog().Trace("Create Report DB file - SUCCESS");
                SaCreateDb(ReportDatabaseVersion);
            }

            // Runs on every construction, after all the database files exist.
            InsertPredefinedVirtualAttributes();

            // IsFirstUpgrade is set above only when an existing configuration file was older than
            // ConfigDatabaseVersion.
            if (IsFirstUpgrade)
            {
                ResetSFRegDate();
            }

            if (upgrade)
            {
                AddRecordToUpgradeHistory();
            }

            PolicyManagerWindowsService.GetLog().Trace("DbManager<<");
        }

        /// <summary>
        /// Returns one item per installHistoryDb row. A null serverId or version becomes null, and
        /// a null timestamp becomes the current local time. Any exception is logged, and whatever
        /// rows were read so far are returned, which may be an empty list.
        /// </summary>
        public List<InstallHistoryItem> GetInstallHistoreis()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetInstallHistoreis>>");
            var result = new List<InstallHistoryItem>();

            try
            {
                // The configuration mutex serializes access with other users of the same named
                // lock. It is released in finally even when the query throws.
                _dbLockerMutex.WaitOne();
                using (
                    var conn =
                        new SQLiteConnection(
                            String.Format(
                                "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
                {
                    conn.Open();
                    using (
                        var command = new SQLiteCommand("SELECT * from installHistoryDb", conn))
                    {
                        using (SQLiteDataReader rdr = command.ExecuteReader())
                        {
                            foreach (DbDataRecord vals in rdr)
                            {
                                result.Add(new InstallHistoryItem()
                                {
                                    ServerId = vals["serverId"] == DBNull.Value ? null : (string)vals["serverId"],
                                    Version = vals["version"] == DBNull.Value ? null : (string)vals["version"],
                                    InstallTime = vals["installTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)vals["installTimestamp"]
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetInstallHistoreis>>");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("GetInstallHistoreis<<");

            return result;
        }

        /// <summary>
        /// Keeps one row per product version. The first start of a version inserts a row, and a
        /// later start of the same version overwrites that row's timestamp and server id. Errors
        /// are logged and swallowed.
        /// </summary>
        private void AddRecordToUpgradeHistory()
        {
            PolicyManagerWindowsService.GetLog().Trace("AddRecordToUpgradeHistory>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (
                    var conn =
                    new SQLiteConnection(
                        String.Format(
                            "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
                {
                    conn.Open();

                    // Creates the table on first use, so the SELECT below does not fail on an
                    // older file that lacks it.
                    using (var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS installHistoryDb (id INTEGER PRIMARY KEY, version TEXT, serverId TEXT,installTimestamp DATETIME);", conn))
                    {
                        var result = command.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("create command result: {0}", result);
                    }

                    // The key is the ProductVersion of the executing assembly's file, not the
                    // database version.
                    var softwareVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
                    var se = new SystemEnvironment();
                    var serverId = se.SystemId;

                    long count = 0;

                    using (var command = new SQLiteCommand("SELECT COUNT(*) FROM 'installHistoryDb' where version=@parameter0;", conn))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", softwareVersion));
                        count = (long)command.ExecuteScalar();
                        PolicyManagerWindowsService.GetLog().Trace($"select count: {count}");
                    }

                    // Choosing between insert and update by count keeps version values unique
                    // without relying on a constraint on the version column.
                    if (count == 0)
                    {
                        using (var command = new SQLiteCommand("INSERT INTO 'installHistoryDb' ('version','serverId','installTimestamp') VALUES (@parameter0,@parameter1,@parameter2);", conn))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", softwareVersion));
                            command.Parameters.Add(new SQLiteParameter("@parameter1", serverId));
                            command.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.Now)));
                            var result = command.ExecuteNonQuery();
                            PolicyManagerWindowsService.GetLog().Trace("Insert: {0}", result);
                        }
                    }
                    else
                    {
                        using (var command = new SQLiteCommand("UPDATE 'installHistoryDb' SET installTimestamp=@parameter1,serverId=@parameter2 WHERE version=@parameter0;", conn))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", softwareVersion));
                            command.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(DateTime.Now)));
                            command.Parameters.Add(new SQLiteParameter("@parameter2", serverId));
                            var result = command.ExecuteNonQuery();
                            PolicyManagerWindowsService.GetLog().Trace("Update: {0}", result);
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "AddRecordToUpgradeHistory>>");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("AddRecordToUpgradeHistory<<");
        }

        /// <summary>
        /// Builds a time 60 days before the current local time and passes it to UpdateSACacheTable
        /// both as the Data1 text, formatted with the current culture by ToString, and as the
        /// record time, under the fixed id shown and SharedGuids.ArchiveRule.
        /// </summary>
        public void ResetSFRegDate()
        {
            PolicyManagerWindowsService.GetLog().Trace("ResetSFRegDate>>");

            var newTime = DateTime.Now.AddDays(-60);

            UpdateSACacheTable(1010101010, SharedGuids.ArchiveRule, new CaheDataRecord()
            {
                Data1 = newTime.ToString()
            }, newTime);

            PolicyManagerWindowsService.GetLog().Trace("ResetSFRegDate<<");
        }

        /// <summary>
        /// Runs Resource.UpgradeWorkItemsDb731Command against the work-items file while holding the
        /// work-items mutex. The constructor calls it both after creating a new file and for an
        /// existing file at version 739 or below. Failures are only logged.
        /// </summary>
        private void UpgradeWIStateTables()
        {
            PolicyManagerWindowsService.GetLog().Trace("UpgradeWIStateTables>>");
            try
            {
                _dbLockerMutexWi.WaitOne();
                using (
                    var conn =
                    new SQLiteConnection(
                        String.Format(
                            "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.WorkItemsDb))))
                {
                    conn.Open();

                    using (var command = new SQLiteCommand(Resource.UpgradeWorkItemsDb731Command, conn))
                    {
                        var result = command.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("UpgradeWIStateTables command:{0}", result);
                        command.Dispose();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpgradeWIStateTables | ");
            }
            finally
            {
                _dbLockerMutexWi.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("UpgradeWIStateTables<<");
        }

        /// <summary>
        /// Creates the work-items schema from Resource.CreateWorkItemsDbCommand on a file the
        /// constructor has just created as an empty file. The constructor then calls
        /// UpgradeWIStateTables.
        /// </summary>
        private void InitWorkItemsDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace("InitWorkItemsDatabase>>");
            try
            {
                _dbLockerMutexWi.WaitOne();
                using (
                    var conn =
                    new SQLiteConnection(
                        String.Format(
                            "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.WorkItemsDb))))
                {
                    conn.Open();

                    using (var command = new SQLiteCommand(Resource.CreateWorkItemsDbCommand, conn))
                    {
                        var result = command.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("InitWorkItemsDatabase command:{0}", result);
                        command.Dispose();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "InitWorkItemsDatabase | ");
            }
            finally
            {
                _dbLockerMutexWi.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("InitWorkItemsDatabase<<");
        }

        /// <summary>
        /// The lock comes from GetMutex(DbType.ReportsDb) for both the wait and the release, so
        /// both calls must return the same mutex for the release to succeed.
        /// </summary>
        private void InitReportsDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace("InitReportsDatabase>>");
            try
            {
                GetMutex(DbType.ReportsDb).WaitOne();
                using (
                    var conn =
                    new SQLiteConnection(
                        String.Format(
                            "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ReportsDb))))
                {
                    conn.Open();

                    using (var command = new SQLiteCommand(Resource.CreateReportsDbCommand, conn))
                    {
                        var result = command.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("InitReportsDatabase command:{0}", result);
                        command.Dispose();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "InitReportsDatabase | ");
            }
            finally
            {
                GetMutex(DbType.ReportsDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("InitReportsDatabase<<");
        }

        /// <summary>
        /// string.Format fills the command template's placeholders with VaDatabaseVersion, so the
        /// SQL text that runs already carries the version value.
        /// </summary>
        private void InitVaDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace("InitVaDatabase>>");
            try
            {
                _dbLockerMutexVa.WaitOne();
                using (
                    var conn =
                    new SQLiteConnection(
                        String.Format(
                            "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.VaDb))))
                {
                    conn.Open();

                    using (
                        var command = new SQLiteCommand(string.Format(
                                Resource.CreateVaDbInsertNewStateCommand, VaDatabaseVersion), conn))
                    {
                        var result = command.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("CreateVaTables command:{0}", result);
                        command.Dispose();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "InitVaDatabase | ");
            }
            finally
            {
                _dbLockerMutexVa.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("InitVaDatabase<<");
        }

        /// <summary>
        /// Raises each database's stored version to its target only when the stored value is lower,
        /// and never lowers it. TimeSavingDb and ServiceAdoptionDb share ReportDatabaseVersion.
        /// Once a version is raised, later constructions no longer set the upgrade flags tied to
        /// it. The flagged work must therefore be finished before this is called, or it will not be
        /// flagged again.
        /// </summary>
        public void UpdateConfigDBVesionIfItOld()
        {
            if (GetVersion(DbType.ConfigurationDb) < ConfigDatabaseVersion)
            {
                UpgradeDbVersion(DbType.ConfigurationDb, ConfigDatabaseVersion);
            }

            if (GetVersion(DbType.RunHistoryDb) < RunHistoryDatabaseVersion)
            {
                UpgradeDbVersion(DbType.RunHistoryDb, RunHistoryDatabaseVersion);
            }

            if (GetVersion(DbType.TimeSavingDb) < ReportDatabaseVersion)
            {
                UpgradeDbVersion(DbType.TimeSavingDb, ReportDatabaseVersion);
            }

            if (GetVersion(DbType.ManagementHistroyDb) < ManagmentHistroyDatabaseVersion)
            {
                UpgradeDbVersion(DbType.ManagementHistroyDb, ManagmentHistroyDatabaseVersion);
            }

            if (GetVersion(DbType.WorkItemsDb) < WorkItemsDatabaseVersion)
            {
                UpgradeDbVersion(DbType.WorkItemsDb, WorkItemsDatabaseVersion);
            }

            if (GetVersion(DbType.VaDb) < VaDatabaseVersion)
            {
                UpgradeDbVersion(DbType.VaDb, VaDatabaseVersion);
            }

            if (GetVersion(DbType.ServiceAdoptionDb) < ReportDatabaseVersion)
            {
                UpgradeDbVersion(DbType.ServiceAdoptionDb, ReportDatabaseVersion);
            }

            if (GetVersion(DbType.ReportsDb) < RuleReportsDatabaseVersion)
            {
                UpgradeDbVersion(DbType.ReportsDb, RuleReportsDatabaseVersion);
            }
        }
    }
}
