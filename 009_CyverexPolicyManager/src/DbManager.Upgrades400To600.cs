/*
 * Applies one-off upgrade steps to the configuration SQLite database and the management-history
 * database. Each public method performs one migration: it re-encrypts stored passwords with the
 * AES key from GetEk, adds a flag row or indexes, rewrites variables on specific rules, moves
 * run-history rows, renames the self-service role, or sets the SMTP limit. Direct SQL against the
 * configuration file at _databaseName runs while _dbLockerMutex is held, and direct SQL against
 * the management-history file runs while _dbLockerMutexMh is held; the mutex is released in a
 * finally block. Most failures are traced and swallowed, so a failing step does not stop the
 * caller. Several steps finish by stamping ConfigDatabaseVersion with UpgradeDbVersion.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Ionic.Zip;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using DbType = Cyverex.PolicyManager.Common.DbType;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Converts every stored secret in the configuration database to AES form: global settings,
        /// plugin ext settings, replication settings, group membership rules and query rules. Each
        /// is read, converted in memory and written back through its own save method. The version
        /// stamp is written only after all sections are saved, and only if none of them throws.
        /// </summary>
        public void MigratePasswordDb()
        {
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB>>");

            //archive db
            try
            {
                // Copies the database file before anything is changed. For example, with
                // _databaseName "pm.db" and a version of 4, the copy is "pm.db.4_backup".
                // File.Copy does not overwrite an existing file, so when that backup already
                // exists the exception is traced and the migration still goes on.
                System.IO.File.Copy(_databaseName, _databaseName + string.Format(".{0}_backup", GetVersion(DbType.ConfigurationDb)));
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "MigratePasswordDB");
            }

            //Settings
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB>>Settings");
            // Each call encrypts whatever value is currently stored in these two fields, so
            // calling it again would encrypt the result a second time.
            PolicyManagerSettings settings = GetSettings(true);
            settings.AccountPassword = DataProtector.EncryptStringAes(settings.AccountPassword, GetEk());
            settings.SmtpPassword = DataProtector.EncryptStringAes(settings.SmtpPassword, GetEk());
            SaveSettings(settings, true);
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB<<Settings");

            //Ext settings
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB>>Ext Settings");
            var extSettings = GetAllExtSettings();
            foreach (var plugin in extSettings)
            {
                foreach (var setting in plugin.Value)
                {
                    // Only values serialized as a Credentials XML element are converted,
                    // recognised by the exact UTF-16 XML declaration prefix and a self-closing
                    // end. Any other plugin value, including null or blank, is left as it is.
                    if (!string.IsNullOrWhiteSpace(setting.Val) &&
                        setting.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                        setting.Val.EndsWith("/>"))
                    {
                        setting.Val = ConvertXmlPasswordFromPrevVersion(setting.Val, false);
                    }
                }
            }
            // Saving is a separate pass after all conversions, and every plugin's list is written
            // back even when none of its values changed.
            foreach (var plugin in extSettings)
            {
                SaveExtSettings(plugin.Key, plugin.Value);
            }
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB<<Ext Settings");

            //Replication Settings
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB>>Replication");
            ReplicationSettings repSettings = GetReplicationSettings(true);
            repSettings.ConnectPassword = DataProtector.EncryptStringAes(repSettings.ConnectPassword, GetEk());
            SaveReplicationSettings(repSettings, true);
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB<<Replication");

            //Groups
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB>>Group");
            var groups = GetGroupsObj();
            // The explicitly typed foreach casts each group to PSGroupPolicyRule, so an element of
            // another type would throw InvalidCastException and abort the whole migration. Groups
            // with no MembershipRules are neither converted nor saved.
            foreach (PSGroupPolicyRule group in groups)
            {
                if (group.MembershipRules != null)
                {
                    foreach (var rule in group.MembershipRules)
                    {
                        rule.RuleQueryCommands = ConvertXmlPasswordFromPrevVersion(rule.RuleQueryCommands, false);
                    }
                    UpdateGroup(group.RuleId.ToString(), group.ToXml(false));
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB<<Group");

            //Rules
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB>>Rules");
            var rules = this.GetRulesObj();
            // Every rule is cast to PSQueryPolicyRule and saved with UpdateRule at the end of the
            // loop body, whether or not any field was converted. Each nullable command field is
            // checked before conversion.
            foreach (PSQueryPolicyRule rule in rules)
            {
                if (rule.PreCommands != null)
                {
                    rule.PreCommands = ConvertXmlPasswordFromPrevVersion(rule.PreCommands, false);
                }
                if (rule.PostCommands != null)
                {
                    rule.PostCommands = ConvertXmlPasswordFromPrevVersion(rule.PostCommands, false);
                }
                if (rule.ActionCommands != null)
                {
                    rule.ActionCommands = ConvertXmlPasswordFromPrevVersion(rule.ActionCommands, false);
                }
                if (rule.QueryCommands != null)
                {
                    rule.QueryCommands = ConvertXmlPasswordFromPrevVersion(rule.QueryCommands, false);
                }
                if (rule.WebFormDefinition != null)
                {
                    if (rule.WebFormDefinition.GetObjectPropertiesCommands != null)
                    {
                        rule.WebFormDefinition.GetObjectPropertiesCommands = ConvertXmlPasswordFromPrevVersion(rule.WebFormDefinition.GetObjectPropertiesCommands, false);
                    }
                    if (rule.WebFormDefinition.ValidateCommands != null)
                    {
                        rule.WebFormDefinition.ValidateCommands = ConvertXmlPasswordFromPrevVersion(rule.WebFormDefinition.ValidateCommands, false);
                    }
                }
                // The three variable-value lists use the same Credentials XML test as the ext
                // settings, so plain variable values are left as they are.
                if (rule.ActionVarVals != null)
                {
                    foreach (var setting in rule.ActionVarVals)
                    {
                        if (!string.IsNullOrWhiteSpace(setting.Val) &&
                            setting.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                            setting.Val.EndsWith("/>"))
                        {
                            setting.Val = ConvertXmlPasswordFromPrevVersion(setting.Val, false);
                        }
                    }
                }
                if (rule.QueryVarVals != null)
                {
                    foreach (var setting in rule.QueryVarVals)
                    {
                        if (!string.IsNullOrWhiteSpace(setting.Val) &&
                            setting.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                            setting.Val.EndsWith("/>"))
                        {
                            setting.Val = ConvertXmlPasswordFromPrevVersion(setting.Val, false);
                        }
                    }
                }
                if (rule.OutputVarVals != null)
                {
                    foreach (var setting in rule.OutputVarVals)
                    {
                        if (!string.IsNullOrWhiteSpace(setting.Val) &&
                            setting.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") &&
                            setting.Val.EndsWith("/>"))
                        {
                            setting.Val = ConvertXmlPasswordFromPrevVersion(setting.Val, false);
                        }
                    }
                }
                UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB<<Rules");

            // The version stamp is reached only if no section threw, because only the backup copy
            // is wrapped in a try.
            this.UpgradeDbVersion(DbType.ConfigurationDb, ConfigDatabaseVersion);

            PolicyManagerWindowsService.GetLog().Trace("MigratePasswordDB<<");
        }

        /// <summary>
        /// Adds the 'PublisherChangeHistoryWarn' marker row to the initialDb table of the
        /// configuration database unless it is already there, so repeated calls leave exactly one
        /// such row.
        /// </summary>
        public void DoAddChangeHistoryUpgradeFlag()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoAddChangeHistoryUpgradeFlag>>");
            
            try
            {
                _dbLockerMutex.WaitOne();

                // The connection string uses new=False, so the existing database file is opened
                // rather than created.
                using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    conn.Open();

                    // The inner try keeps a failed query or insert from skipping conn.Close; the
                    // outer try catches failures in opening the connection. Both only trace.
                    try
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM 'initialDb' where initial='PublisherChangeHistoryWarn';", conn))
                        {
                            // SQLite returns COUNT(*) as a 64-bit integer, so the scalar is
                            // unboxed as long, not int.
                            if ( (long)cmd.ExecuteScalar() == 0)
                            {
                                using (SQLiteCommand command = new SQLiteCommand("INSERT INTO 'initialDb' ('initial') VALUES (@parameter0);", conn))
                                {
                                    command.Parameters.Add(new SQLiteParameter("@parameter0", "PublisherChangeHistoryWarn"));
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "DoAddChangeHistoryUpgradeFlag");
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DoAddChangeHistoryUpgradeFlag");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("DoAddChangeHistoryUpgradeFlag<<");
        }

        /// <summary>
        /// Creates three ascending indexes on changesDb in the management-history database, on
        /// InitiatorID, objectID and ruleID. IF NOT EXISTS makes the step repeatable without error.
        /// </summary>
        public void DoUpgradeChHistIndexes()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeChHistIndexes>>");

            string UPGRADE_COMMANDS = "CREATE INDEX IF NOT EXISTS 'InitiatorIDIndex' ON 'changesDb' ('InitiatorID' ASC);" +
                                      "CREATE INDEX IF NOT EXISTS 'objectIDIndex' ON 'changesDb' ('objectID' ASC);" +
                                      "CREATE INDEX IF NOT EXISTS 'ruleIDIndex' ON 'changesDb' ('ruleID' ASC);";

            try
            {
                // This step works on the management-history file rather than _databaseName, so it
                // takes that file's own mutex.
                _dbLockerMutexMh.WaitOne();

                using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", this.GetDbFileName(DbType.ManagementHistroyDb))))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(UPGRADE_COMMANDS, conn))
                    {
                        // All three CREATE INDEX statements go in one command text and run in one
                        // ExecuteNonQuery call. The returned count is only traced.
                        int result = cmd.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("command result: {0}", result);
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DoUpgradeChHistIndexes");
            }
            finally
            {
                _dbLockerMutexMh.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeChHistIndexes<<");
        }

        /// <summary>
        /// Resets the query variables of four Office 365 web-query rules, and of every rule created
        /// from one of them (matched by SourceTemplateRuleId). The listed filter variables are
        /// removed and a single FormFilter set to "$Null" is added. Each rule it touches is saved
        /// with UpdateRule.
        /// </summary>
        public void DoUpgradeOffice365Rules()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365Rules>>");

            List<PolicyRule> rules = GetRulesObj();
            if (rules != null &&
                rules.Count > 0)
            {
                // Maps each template rule id to the variable ids to strip. Every list includes
                // FormFilter, so the removal below also drops any old FormFilter before the new
                // one is appended, and a rule ends with one FormFilter entry.
                Dictionary<Guid, List<string>> variablesToConvert = new Dictionary<Guid, List<string>> {
                    { SharedGuids.WebQueryOffice365ActiveUsersRuleId, new List<string> { "FormEnabledFilter", "FormTitleFilter", "FormDepartmentFilter", "FormSelectProperties", "FormCityFilter", "FormStateFilter", "FormCountryFilter", "FormUsageLocationFilter", "FormFilter" } },
                    { SharedGuids.WebQueryOffice365ExternalUsersRuleId, new List<string> { "FormEnabledFilter", "FormTitleFilter", "FormDepartmentFilter", "FormSelectProperties", "FormCityFilter", "FormStateFilter", "FormCountryFilter", "FormUsageLocationFilter", "FormFilter" } },
                    { SharedGuids.WebQueryOffice365ContactsRuleId, new List<string> { "FormSelectProperties", "FormFilter" } },
                    { SharedGuids.WebQueryOffice365RecycleBinUsersRuleId, new List<string> { "FormEnabledFilter", "FormTitleFilter", "FormDepartmentFilter", "FormSelectProperties", "FormCityFilter", "FormStateFilter", "FormCountryFilter", "FormUsageLocationFilter", "FormFilter" } },
                };

                foreach (var conv in variablesToConvert)
                {
                    // Matches the template rule itself and every rule derived from it. For
                    // example, a rule whose SourceTemplateRuleId is the contacts template is
                    // handled with the contacts list.
                    var ruleList = rules.Where(x => x.RuleId == conv.Key || x.SourceTemplateRuleId == conv.Key).ToList();
                    if (ruleList.Count > 0)
                    {
                        foreach (PSQueryPolicyRule rule in ruleList)
                        {
                            if (rule.QueryVarVals == null)
                            {
                                rule.QueryVarVals = new List<ExtSetVal>();
                            }
                            if (rule.QueryVarVals.Count > 0)
                            {
                                // For a contacts rule with QueryVarVals {FormCityFilter,
                                // FormFilter=x, Y}, only FormSelectProperties and FormFilter are
                                // in its list, so {FormCityFilter, Y} remains and then
                                // FormFilter=$Null is appended.
                                rule.QueryVarVals.RemoveAll(q => conv.Value.Contains(q.Id));
                            }
                            rule.QueryVarVals.Add(new ExtSetVal { Id = "FormFilter", Val = "$Null" });
                            PolicyManagerWindowsService.GetLog().Trace("Fix:>>" + rule.RuleId.ToString());
                            this.UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
                        }
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeOffice365Rules<<");
        }

        /// <summary>
        /// Makes sure the AD plugin's default computer column list starts with an Enabled column.
        /// For example, "Name,OS" becomes "Enabled,Name,OS", while "Name,Enabled" is left as it is.
        /// </summary>
        public void DoUpgradeComputerColumnsSettings()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeComputerColumnsSettings>>");

            var settings = GetExtSettings("PM.Ext.AD");
            if (settings != null)
            {
                var column = settings.Find(s => s.Id == "AD_DefWebColumnsComputers");
                if (column != null &&
                    !string.IsNullOrWhiteSpace(column.Val))
                {
                    // Empty entries from doubled commas are ignored. Any entry that starts with
                    // "Enabled" counts as already present, so the setting is saved only when none
                    // does.
                    if (column.Val.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).All(c => !c.StartsWith("Enabled")))
                    {
                        var colval = "Enabled," + column.Val;
                        column.Val = colval;
                        this.SaveExtSettings("PM.Ext.AD", settings);
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeComputerColumnsSettings<<");
        }

        /// <summary>
        /// Replaces the legacy FormShowTicket reference on a fixed set of built-in AD rules and one
        /// Office 365 rule with the value from the plugin's legacy ShowTicket setting. When that
        /// setting is absent, "$WebUI_ShowTicket" is used instead.
        /// </summary>
        public void DoUpgradeTicket()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeTicket>>");

            Guid[] adRules = new Guid[] {
                SharedGuids.CloneUserRule,
                SharedGuids.NewDLGroupRule,
                SharedGuids.NewLinkedMailboxRule,
                SharedGuids.NewSharedMailboxRule,
                SharedGuids.NewUserRule,
                SharedGuids.NewUserWithLinkedMailboxRule,
                SharedGuids.PriorityBookingRule,
                SharedGuids.SuspendGroupRule,
                SharedGuids.SuspendUserRule,
                SharedGuids.UndoSuspendGroupRule,
                SharedGuids.UndoSuspendUserRule
            };

            Guid[] o365Rules = new Guid[] {
                SharedGuids.NewUserO365Rule
            };

            // Both legacy settings are looked up once before the loop, and the same values are
            // used for every matching rule.
            ExtSetVal lValadShowTick = null;
            var adSettings = GetExtSettings("PM.Ext.AD");
            if (adSettings != null)
            {
                lValadShowTick = adSettings.Find(s => s.Id == "AD_User_ShowTicket");
            }

            ExtSetVal lValo365ShowTick = null;
            var o365Settings = GetExtSettings("PM.Ext.O365");
            if (o365Settings != null)
            {
                lValo365ShowTick = o365Settings.Find(s => s.Id == "Office365_User_ShowTicket");
            }

            var rules = this.GetRulesObj();
            foreach (var rule in rules)
            {
                // Rules that are not PSQueryPolicyRule are skipped by the as-cast instead of
                // throwing. Matching uses RuleId only, so rules created from these templates are
                // not handled here.
                var psRule = rule as PSQueryPolicyRule;
                if (psRule != null)
                {
                    if (adRules.Contains(psRule.RuleId))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("Rule AD to upgrade: {0}", psRule.RuleId);
                        // Only the first FormShowTicket entry is looked at because of the break
                        // below. A rule is saved only when that entry still holds exactly the
                        // legacy reference string.
                        foreach (var val in psRule.ActionVarVals)
                        {
                            if (val.Id == "FormShowTicket")
                            {
                                PolicyManagerWindowsService.GetLog().Trace("'FormShowTicket' setting found");
                                if (val.Val == "$AD_User_ShowTicket")
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Setting value '$AD_User_ShowTicket' to upgrade found");
                                    if (lValadShowTick != null)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("Legacy ext. setting 'AD_User_ShowTicket' found. Value: {0}", lValadShowTick.Val);
                                        // Strips every leading and trailing parenthesis, so
                                        // "(abc)" becomes "abc". A null legacy value stays null
                                        // through the null-conditional call.
                                        val.Val = lValadShowTick.Val?.Trim(new char[] { '(', ')' });
                                    }
                                    else
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("Legacy ext. setting 'AD_User_ShowTicket' is not found. Set value to default '$WebUI_ShowTicket'");
                                        val.Val = "$WebUI_ShowTicket";
                                    }
                                    this.UpdateRule(psRule.RuleId.ToString(), psRule.ToXml(false));
                                }
                                break;
                            }
                        }
                    }
                    else if (o365Rules.Contains(rule.RuleId))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("Rule O365 to upgrade: {0}", psRule.RuleId);
                        foreach (var val in psRule.ActionVarVals)
                        {
                            if (val.Id == "FormShowTicket")
                            {
                                PolicyManagerWindowsService.GetLog().Trace("'FormShowTicket' setting found");
                                if (val.Val == "$Office365_User_ShowTicket")
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Setting value '$Office365_User_ShowTicket' to upgrade found");
                                    if (lValo365ShowTick != null)
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("Legacy ext. setting 'Office365_User_ShowTicket' found. Value: {0}", lValo365ShowTick.Val);
                                        val.Val = lValo365ShowTick.Val?.Trim(new char[] { '(', ')' });
                                    }
                                    else
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace("Legacy ext. setting 'Office365_User_ShowTicket' is not found. Set value to default '$WebUI_ShowTicket'");
                                        val.Val = "$WebUI_ShowTicket";
                                    }
                                    this.UpdateRule(psRule.RuleId.ToString(), psRule.ToXml(false));
                                }
                                break;
                            }
                        }
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("<<DoUpgradeTicket");
        }

        /// <summary>
        /// Moves run-history records out of the legacy runHistoryDb table. All rows are read into
        /// memory first, then DeleteAllRunHistoryRecords clears the current store, each record is
        /// re-added with AddRunHistoryRecord, and finally the legacy table is dropped. Only after
        /// that is the version stamped.
        /// </summary>
        public void MigrateRHtoNewDB()
        {
            PolicyManagerWindowsService.GetLog().Trace("MigrateRHtoNewDB>>");

            List<RunHistoryRecord> records = new List<RunHistoryRecord>();
            bool readFailed = false;

            try
            {
                _dbLockerMutex.WaitOne();

                using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT id, recordData FROM 'runHistoryDb';", conn))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            foreach (DbDataRecord row in reader)
                            {
                                // Each XML record gets its row id back, because the id is stored
                                // in its own column and not in recordData.
                                long id = (long)row["id"];
                                RunHistoryRecord rh = RunHistoryRecord.FromXml((string)row["recordData"]);
                                rh.Id = id;
                                records.Add(rh);
                            }
                        }
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // If reading fails, the method returns early, so nothing is deleted or dropped and
                // the version is not stamped. A later call can retry from the untouched legacy
                // table.
                readFailed = true;
                PolicyManagerWindowsService.GetLog().Trace(ex, "MigrateRHtoNewDB");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            if (readFailed)
            {
                return;
            }

            PolicyManagerWindowsService.GetLog().Trace("MigrateRHtoNewDB<<");

            // Clearing runs after the full read has succeeded and before re-adding, so the
            // re-added records do not sit next to records copied by an earlier attempt.
            this.DeleteAllRunHistoryRecords();

            if (records.Count > 0)
            {
                foreach (var record in records)
                {
                    this.AddRunHistoryRecord(record);
                }
            }

            // A failed DROP is only traced, and the version is still upgraded below.
            try
            {
                _dbLockerMutex.WaitOne();

                using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("DROP TABLE 'runHistoryDb';", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "MigrateRHtoNewDB");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            this.UpgradeDbVersion(DbType.ConfigurationDb, ConfigDatabaseVersion);
        }

        /// <summary>
        /// Renames the stored self-service role to the name held in _selfserviceRole, matched by
        /// RoleId. The role's XML is then written straight to rolesDb.
        /// </summary>
        public void DoUpdateSsRoleName()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpdateSSRoleName>>");

            var role = _GetRoles().Find(r => r.RoleId == _selfserviceRole.RoleId);
            // When no stored role has that id, the method returns before the UPDATE and the
            // version stamp.
            if (role == null)
            {
               return;
            }

            role.RoleName = _selfserviceRole.RoleName;

            try
            {
                _dbLockerMutex.WaitOne();

                using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    conn.Open();
                    // The role id is bound as its string form because roleID is compared as text.
                    // The affected-row count is only traced.
                    using (SQLiteCommand command = new SQLiteCommand("UPDATE 'rolesDb' SET roleXML = @parameter1 WHERE roleID = @parameter0;", conn))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", role.RoleId.ToString()));
                        command.Parameters.Add(new SQLiteParameter("@parameter1", role.ToXml()));
                        var result = command.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("UpdateRole result:{0}", result);
                    }
                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DoUpdateSSRoleName");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            this.UpgradeDbVersion(DbType.ConfigurationDb, ConfigDatabaseVersion);
        }

        public void DoUpgradeADCollectionTable()
        {
        }

        /// <summary>
        /// Builds attribute policy entries from the rule's numbered custom-attribute variables,
        /// CustomAttr1 through CustomAttr{count}. It returns null instead of an empty list when the
        /// rule has no ActionVarVals or no slot produces an entry, so callers must check for null.
        /// </summary>
        private List<AttributePolicyInfo> GetMigrationOtherProptoAttrPolicy(PSQueryPolicyRule rule, int count)
        {
            List<AttributePolicyInfo> lPolicyInfo = new List<AttributePolicyInfo>();
            if (rule.ActionVarVals == null ||
                rule.ActionVarVals.Count == 0)
            {
                return null;
            }

            // Each slot i reads three variables: CustomAttr{i}DefLabel, CustomAttr{i}DefAttr and
            // CustomAttr{i}DefPV. A missing variable counts as an empty string. A count of zero or
            // less skips the loop and gives null.
            for (int i = 1; i <= count; i++)
            {
                var propLabelName = string.Format("CustomAttr{0}DefLabel", i);
                var propAttrDefName = string.Format("CustomAttr{0}DefAttr", i);
                var propAttrPvName = string.Format("CustomAttr{0}DefPV", i);
                var propAttrName = string.Format("CustomAttr{0}", i);
                var lLabel = string.Empty;
                var lAttrDef = string.Empty;
                var lAttrPv = string.Empty;

                var lLabelVal = rule.ActionVarVals.Find(z => z.Id == propLabelName);
                if (lLabelVal != null)
                {
                    lLabel = lLabelVal.Val;
                }

                var lAttrDefVal = rule.ActionVarVals.Find(z => z.Id == propAttrDefName);
                if (lAttrDefVal != null)
                {
                    lAttrDef = lAttrDefVal.Val;
                }

                var lAttrPvVal = rule.ActionVarVals.Find(z => z.Id == propAttrPvName);
                if (lAttrPvVal != null)
                {
                    lAttrPv = lAttrPvVal.Val;
                }

                // A slot is considered only when its DefAttr value is non-blank and is not
                // "($Null)", compared case-insensitively.
                if (!string.IsNullOrWhiteSpace(lAttrDef) &&
                    string.Compare(lAttrDef, @"($Null)", StringComparison.OrdinalIgnoreCase) != 0)
                {
                    bool needAdd = false;
                    var lPolicyData = new AttributePolicyInfo()
                    {
                        PropertyId = propAttrName,
                        PolicyDetails = new AttributePolicyDetails()
                    };

                    // An entry is added only when it carries a label override, possible values, or
                    // both; a slot with an attribute but neither of these is dropped.
                    if (!string.IsNullOrWhiteSpace(lLabel))
                    {
                        needAdd = true;
                        lPolicyData.PolicyDetails.OvrLabel = lLabel;
                    }

                    if (!string.IsNullOrWhiteSpace(lAttrPv))
                    {
                        needAdd = true;
                        lPolicyData.PolicyDetails.PossibleValues = lAttrPv;
                        // The raw possible-values string is kept, and the default is the first
                        // comma-separated item after CR/LF are removed. For example,
                        // "Sales,\r\nHR" gives "Sales" and " A, B" gives "A".
                        var pvs = lAttrPv.Trim().Replace("\r", "").Replace("\n", "").Split(',');
                        lPolicyData.PolicyDetails.DefaultValue = pvs[0];
                    }

                    if (needAdd)
                    {
                        lPolicyInfo.Add(lPolicyData);
                    }
                }
            }

            if (lPolicyInfo.Count > 0)
            {
                return lPolicyInfo;
            }

            return null;
        }

        /// <summary>
        /// Sets the SMTP notification limit to "Unlimited" in the settings returned by
        /// GetSettings(false) and saves them with the same flag. Nothing is written when no
        /// settings are returned.
        /// </summary>
        public void DoUpgradeNotificationLimit()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeNotificationLimit>>");

            PolicyManagerSettings settings = GetSettings(false);
            if (settings != null)
            {
                settings.SmtpLimit = "Unlimited";
                SaveSettings(settings, false);
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeNotificationLimit<<");
        }
    }
}
