/*
 * Keeps the change-history store, the initial configuration database and the predefined admin
 * units in a consistent state for the policy manager. Both change-history methods either forward
 * the call to the publisher, when this node is a replication subscriber, or edit the local changes
 * database while holding the mutex that guards it. InitNewDatabase builds the configuration tables
 * under a separate mutex and seeds default settings. It then calls the role, admin-unit and
 * license-profile setup steps. ValidateAdminUnits creates every predefined admin unit that is not
 * yet stored, filling its settings from the wizard forms that its business rules reference, and
 * can then resync rule labels with admin-unit names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Xml.Serialization;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;
using DbType = Cyverex.PolicyManager.Common.DbType;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Saves the serialized record as the ChangesXml column of the changesDb row whose id
        /// equals record.Id. The return value only reports whether an exception occurred: an id
        /// with no matching row updates zero rows and still returns true.
        /// </summary>
        public bool UpdateChangeHistory(ChangesRecord record)
		{
            // A subscriber never writes locally; the record is sent to the publisher as JSON under
            // the name ChangesRecord, and the publisher's answer is returned instead.
            var replSettings = this.GetReplicationSettings();
            if(replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {               
                var resAdvPvs = CPSHost.ExecuteOnPublisher(this, "UpdateChangeHistory", new List<AdvPv>() { new AdvPv() { Name = "ChangesRecord", Value = JsonConvert.SerializeObject(record) } });
                // The publisher's answer must carry an "id" entry whose value is a JSON boolean.
                // Any other reply ends in the exception below, which is raised outside the try
                // block, so callers receive an exception rather than false.
                if(resAdvPvs != null && resAdvPvs.Count > 0)
                {
                    var idProp = resAdvPvs.Find(x => x.Name == "id");
                    if (idProp != null && !string.IsNullOrWhiteSpace(idProp.Value))
                    {
                        return JsonConvert.DeserializeObject<bool>(idProp.Value);
                    }
                }
                throw new Exception("UpdateChangeHistory");
            }
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("UpdateChangeHistory>>");
                // _dbLockerMutexMh serializes access to the database at _databaseMHName; the
                // finally block releases it on both success and failure.
                _dbLockerMutexMh.WaitOne();
                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseMHName)))
                {
                    conn.Open();
                    using (SQLiteCommand command = new SQLiteCommand("UPDATE 'changesDb' SET ChangesXml = @parameter1 WHERE id = @parameter0;", conn))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", record.Id));
                        command.Parameters.Add(new SQLiteParameter("@parameter1", record.ToXml()));
                        command.ExecuteNonQuery();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into a false result instead of being passed to the
                // caller.
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateChangeHistory>>");
                return false;
            }
            finally
            {
                _dbLockerMutexMh.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("UpdateChangeHistory<<");
            return true;
        }

        /// <summary>
        /// Removes every changesDb row whose objectID appears in objectIds, either locally or on
        /// the publisher for a subscriber. As in UpdateChangeHistory, the result only reports
        /// whether an exception was thrown, not how many rows were deleted.
        /// </summary>
        public bool DeleteChangeHistoryRecordsByObjectIds(List<string> objectIds)
        {
            var replSettings = this.GetReplicationSettings();
            if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // The id list goes to the publisher as a JSON array under the name "id", and its
                // reply is read back from an "id" entry holding a JSON boolean.
                var resAdvPvs = CPSHost.ExecuteOnPublisher(this, "DeleteChangeHistoryRecordsByObjectIds", new List<AdvPv>() { new AdvPv() { Name = "id", Value = JsonConvert.SerializeObject(objectIds) } });
                if (resAdvPvs != null && resAdvPvs.Count > 0)
                {
                    var idProp = resAdvPvs.Find(x => x.Name == "id");
                    if (idProp != null && !string.IsNullOrWhiteSpace(idProp.Value))
                    {
                        return JsonConvert.DeserializeObject<bool>(idProp.Value);
                    }
                }
                throw new Exception("DeleteChangeHistoryRecordsByObjectIds");
            }
            try
            {
                // This quoted, comma-joined string is only used in the trace message; the SQL
                // statement itself uses parameters.
                var ids = String.Join(",", objectIds.Select(b => "'" + b + "'").ToList());
                PolicyManagerWindowsService.GetLog().Trace("DeleteChangeHistoryRecordsByObjectIds>>:{0}", ids);
                _dbLockerMutexMh.WaitOne();
                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseMHName)))
                {
                    conn.Open();
                    // Builds one placeholder per id from its position, so ["a","b"] gives
                    // @id0,@id1 and the statement becomes DELETE from changesDb where objectID IN
                    // (@id0,@id1);.
                    var parameterNames = objectIds.Select((b, index) => "@id" + index).ToList();
                    using (SQLiteCommand command = new SQLiteCommand("DELETE from changesDb where objectID IN (" + String.Join(",", parameterNames) + ");", conn))
                    {
                        // one parameter per item, a single parameter does not work with the IN operator
                        for (int index = 0; index < objectIds.Count; index++)
                        {
                            // Binds each value to the placeholder with the same index, so the
                            // placeholder names and values stay aligned with objectIds.
                            command.Parameters.Add(new SQLiteParameter(parameterNames[index], objectIds[index]));
                        }
                        var result = command.ExecuteNonQuery();
                        // ExecuteNonQuery returns the number of deleted rows, which is only
                        // logged.
                        PolicyManagerWindowsService.GetLog().Trace("DeleteChangeHistoryRecordsByObjectIds result:{0}", result);
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DeleteChangeHistoryRecordsByObjectIds>>");
                return false;
            }
            finally
            {
                _dbLockerMutexMh.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("DeleteChangeHistoryRecordsByObjectIds<<");
            return true;
        }
        /// <summary>
        /// Creates the configuration schema in _databaseName and seeds it with default settings and
        /// the schema version. It then runs the role, admin-unit and license-profile setup steps.
        /// These run after the mutex is released and even when the table step logged an exception.
        /// </summary>
        private void InitNewDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace("InitNewDatabase>>");
            try
            {
                // Default folder when creating the database
                _dbLockerMutex.WaitOne();
                // Both container values are read while the mutex is held and are written into the
                // default settings as the export and report folders.
                string reportsContainer;
                string listContainer;
                    reportsContainer = GetReportsContainer();
                    listContainer = GetListContainer();
                
                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    // Create a database table
                    SQLiteCommand command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS rulesDb (id INTEGER PRIMARY KEY, ruleID TEXT, rule TEXT);", conn);
                    SQLiteCommand command2 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS configDb (id INTEGER PRIMARY KEY, configData TEXT);", conn);
                    // configDb rows 1 and 2 use fixed ids: row 1 receives the serialized
                    // PolicyManagerSettings and row 2 the serialized PolicyWebUiSettings. If
                    // either id already exists, the insert throws, and the catch below skips every
                    // statement after it.
                    SQLiteCommand command4 = new SQLiteCommand("INSERT INTO 'configDb' ('id', 'configData') VALUES (1, @parameter0);", conn);
                    SQLiteCommand command41 = new SQLiteCommand("INSERT INTO 'configDb' ('id', 'configData') VALUES (2, @parameter0);", conn);
                    SQLiteCommand command5 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS versionDb (id INTEGER PRIMARY KEY, version INTEGER);", conn);
                    SQLiteCommand command6 = new SQLiteCommand("INSERT INTO 'versionDb' ('id', 'version') VALUES (@parameter0, @parameter1);", conn);
                    SQLiteCommand command7 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS configExtDb (id INTEGER PRIMARY KEY, extID TEXT, extParamID TEXT, paramVal TEXT);", conn);
                    SQLiteCommand command8 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS licenseExtDb (id INTEGER PRIMARY KEY, extID TEXT, licText TEXT);", conn);
                    SQLiteCommand command9 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS extStatusesDb (id INTEGER PRIMARY KEY, extID TEXT, enabled INTEGER);", conn);
                    SQLiteCommand command10_ = new SQLiteCommand("CREATE TABLE IF NOT EXISTS initialDb (id INTEGER PRIMARY KEY, initial TEXT);", conn);
                    SQLiteCommand command10 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS groupsDb (id INTEGER PRIMARY KEY, groupID TEXT, groupXML TEXT);", conn);
                    SQLiteCommand command11 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS rolesDb (id INTEGER PRIMARY KEY, roleID TEXT, roleXML TEXT);", conn);
                    // Defaults for a fresh install: empty SMTP credentials and server, port 25,
                    // SSL off, two limited and two parallel sessions, and a rule run-time limit of
                    // 48.
                    var pmSettings = new PolicyManagerSettings()
                    {
                        SmtpServerName = "",
                        SmtpPort = 25,
                        SmtpFrom = "from.address@company.com",
                        SmtpLimit = "Unlimited",
                        SmtpNotify = "",
                        SmtpAccountName = "",
                        SmtpPassword = "",
                        SmtpEnableSSL = false,
                        AccountPassword = "",
                        AccountToExecuteRules = "",
                        ContainerForExportFiles = listContainer,
                        ContainerForReportFiles = reportsContainer,
                        MaxLimitedSession = 2,
                        MaxParallelSession = 2,
                        MaxRuleRunTime = 48
                    };
                    // If the host name cannot be resolved, the exception is only logged and
                    // IisServerName stays empty, so database setup continues.
                    var iisServerName = string.Empty;
                    try
                    {
                        var hostName = GetFQDN();
                        iisServerName = string.Format("https://{0}/", hostName);
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "CreateWebSettings>>");
                    }
                    var policyWebUiSettings = new PolicyWebUiSettings()
                    {
                        IisServerName = iisServerName,
                        BackgroundImageName = "Background9.jpg",
                        EnableTimeSaving = false,
                        EnableEnterpriseSearch = false,
                        EnableDoubleClick = false,
                        HideSSLinksOnLogonPage = false,
                        HideKeepMeSignedInOnLogonPage = false,
                        DisplayIE10_11Warn = true,
                        StoreChangeHistoryJsonAudit = false,
                        AllowOffice365External = false,
                        SupportPasswordChangeNextLogon = false
                    };
                    // Parameters are bound before the connection opens; the statements themselves
                    // run only after conn.Open.
                    command41.Parameters.Add(new SQLiteParameter("@parameter0", policyWebUiSettings.ToXml()));
                    command4.Parameters.Add(new SQLiteParameter("@parameter0", PolicyManagerSettingsSerializer.ToXml(pmSettings)));
                    conn.Open();
                    // Order matters: configDb must be created before the command4 and command41
                    // inserts, and versionDb before command6. Each result is only traced, because
                    // CREATE TABLE IF NOT EXISTS makes table creation repeatable.
                    int result = command.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command result: {0}", result);
                    result = command2.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command2 result: {0}", result);
                    result = command4.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command4 result: {0}", result);
                    result = command41.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command41 result: {0}", result);
                    result = command5.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command5 result: {0}", result);
                    command6.Parameters.Add(new SQLiteParameter("@parameter0", System.Data.DbType.AnsiString));
                    // Stores the ConfigDatabaseVersion value in versionDb.
                    command6.Parameters.Add(new SQLiteParameter("@parameter1", ConfigDatabaseVersion));
                    result = command6.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command6 result: {0}", result);
                    result = command7.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command7 result: {0}", result);
                    result = command8.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command8 result: {0}", result);
                    result = command9.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command9 result: {0}", result);
                    result = command10_.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command10 result: {0}", result);
                    result = command10.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command10 result: {0}", result);
                    result = command11.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command11 result: {0}", result);
                    // The commands are created outside using blocks, so they are disposed here
                    // explicitly. An exception above skips these calls, and the connection's using
                    // block still closes the connection.
                    command.Dispose();
                    command2.Dispose();
                    command4.Dispose();
                    command41.Dispose();
                    command5.Dispose();
                    command6.Dispose();
                    command7.Dispose();
                    command8.Dispose();
                    command9.Dispose();
                    command10_.Dispose();
                    command10.Dispose();
                    command11.Dispose();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; InitNewDatabase has no return value that
                // reports them.
                PolicyManagerWindowsService.GetLog().Trace(ex, "InitNewDatabase>>");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("InitNewDatabase<<");

            // These three steps run outside the try and the mutex, so any exception they throw
            // reaches the caller.
            InsertDefaultRoles();
            CreateAUDatabase();
            CreateLicenseProfileDatabase();
        }
        /// <summary>
        /// Ensures that each predefined admin unit declared by the modules exists as a stored
        /// admin-unit query. onUpgrade selects which initial form values are used and, when no
        /// admin units exist yet, renames units after the first label of their upgrade rule. It
        /// also decides whether rule labels are resynced at the end. A null or empty module list
        /// does nothing.
        /// </summary>
        public void ValidateAdminUnits(List<PmExtension> modules, bool onUpgrade)
        {
            PolicyManagerWindowsService.GetLog().Trace(string.Format("ValidateAdminUnits>> onUpgrade: {0}", onUpgrade));
            if (modules == null || modules.Count == 0)
            {
                return;
            }

            var existAdminUnineQueries = this.GetWebQueryAdminUnits();
            var dictNamesForAU = new Dictionary<Guid, string>();
            // The rename map is built only on upgrade when no admin units are stored yet. It
            // records the first label of the unit's MainUpgradeRuleId rule when that label is
            // non-blank, differs from the unit's own name and is neither of the two excluded
            // labels.
            if (onUpgrade && existAdminUnineQueries.Count == 0)
            {
                var rules = GetRulesObj();
                foreach (var module in modules)
                {
                    if (module.PredefinedAdminUnits != null && module.PredefinedAdminUnits.Count > 0)
                    {
                        foreach (var item in module.PredefinedAdminUnits)
                        {
                            if (item.MainUpgradeRuleId != Guid.Empty)
                            {
                                var rule = rules.Find(r => r.RuleId == item.MainUpgradeRuleId);
                                if (rule != null && rule.Labels != null && rule.Labels.Count > 0 &&
                                    rule.Labels[0] != item.Name && !string.IsNullOrWhiteSpace(rule.Labels[0])
                                    && rule.Labels[0] != "My Organization" && rule.Labels[0] != "Microsoft Office 365")
                                {
                                    // For example, a unit named A whose upgrade rule has the first
                                    // label Sales is created below as Sales.
                                    dictNamesForAU[item.Id] = rule.Labels[0];
                                    PolicyManagerWindowsService.GetLog().Trace(string.Format("map_renameAU>>[{0}]={1}", item.Id, rule.Labels[0]));
                                }
                            }
                        }
                    }
                }
            }


            if (existAdminUnineQueries == null)
            {
                existAdminUnineQueries = new List<AdminUnitWebQuery>();
            }
            // Collects the business rules that name at least one admin unit, and maps each form id
            // (RefFormsId) to the initial setting values its properties define. A form id that
            // appears in several modules or configurations gathers the values of all of them into
            // one list.
            var psQueryPolicyRules = new List<PSQueryPolicyRule>();
            var dictAllForms = new Dictionary<string, List<ExtSetVal>>();
            foreach (var module in modules)
            {
                if (module.BusinessRules != null && module.BusinessRules.Count > 0)
                {
                    psQueryPolicyRules.AddRange(module.BusinessRules.Where(x => x.RulePolicyAdminUnits != null && x.RulePolicyAdminUnits.Count > 0).ToList());
                }
                if (module.AdminUnitConfigurations != null && module.AdminUnitConfigurations.Count > 0)
                {
                    foreach (var adminUnit in module.AdminUnitConfigurations)
                    {
                        if (!dictAllForms.ContainsKey(adminUnit.RefFormsId))
                        {
                            dictAllForms[adminUnit.RefFormsId] = new List<ExtSetVal>();
                        }
                        if (adminUnit.RefFormProperties != null)
                        {
                            foreach (var prop in adminUnit.RefFormProperties)
                            {
                                if (prop.Setting != null)
                                {
                                    // On upgrade the WizardInitValueOnUpgrade value is used,
                                    // otherwise WizardInitValue. In either case, the two
                                    // action-scope settings with no initial value are still
                                    // recorded with an empty string, while other settings without
                                    // one are left out.
                                    if (onUpgrade)
                                    {
                                        // validate initial values on upgrade when applicable
                                        if (!string.IsNullOrWhiteSpace(prop.WizardInitValueOnUpgrade))
                                        {
                                            dictAllForms[adminUnit.RefFormsId].Add(new ExtSetVal() { Id = prop.Setting.Id, Val = prop.WizardInitValueOnUpgrade });
                                        }
                                        else if (prop.Setting.Id == "AdminUnitFormActionScopeAdditional" || prop.Setting.Id == "AdminUnitFormActionScopeMove")
                                        {
                                            dictAllForms[adminUnit.RefFormsId].Add(new ExtSetVal() { Id = prop.Setting.Id, Val = string.Empty });
                                        }
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrWhiteSpace(prop.WizardInitValue))
                                        {
                                            dictAllForms[adminUnit.RefFormsId].Add(new ExtSetVal() { Id = prop.Setting.Id, Val = prop.WizardInitValue });
                                        }
                                        else if (prop.Setting.Id == "AdminUnitFormActionScopeAdditional" || prop.Setting.Id == "AdminUnitFormActionScopeMove")
                                        {
                                            dictAllForms[adminUnit.RefFormsId].Add(new ExtSetVal() { Id = prop.Setting.Id, Val = string.Empty });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            foreach (var module in modules)
            {
                if (module.PredefinedAdminUnits == null || module.PredefinedAdminUnits.Count == 0)
                {
                    continue;
                }
                foreach (var predefinedAdminUnit in module.PredefinedAdminUnits)
                {
                    // Units already stored are left unchanged, so repeated calls only add the
                    // missing ones.
                    if (existAdminUnineQueries.Any(x => x.AdminUnitId == predefinedAdminUnit.Id))
                    {
                        continue;
                    }

                    var adminUnitSettingVals = new List<ExtSetVal>();
                    var allFormIdsForPredefinedAU = new HashSet<string>();
                    // A business rule contributes when its RulePolicyAdminUnits contains this
                    // unit's id. Its RulePolicyAdminUnitsWizardIds value is a comma-separated list
                    // of form ids.
                    var bRulesForAU = psQueryPolicyRules.Where(x => x.RulePolicyAdminUnits.Contains(predefinedAdminUnit.Id)).ToList();
                    if (bRulesForAU.Count > 0)
                    {
                        foreach (var stringFormIds in bRulesForAU.Select(x => x.RulePolicyAdminUnitsWizardIds).ToList())
                        {
                            if (!string.IsNullOrWhiteSpace(stringFormIds))
                            {
                                // populate wizard forms all distinct
                                foreach (var formId in stringFormIds.Split(new char[] { ',' }))
                                {
                                    // Entries are trimmed and blanks are dropped, and the HashSet
                                    // removes duplicates: "F1, F2" and "F2,F3" give F1, F2 and F3.
                                    var formIdVal = formId.Trim();
                                    if (!string.IsNullOrWhiteSpace(formIdVal))
                                    {
                                        allFormIdsForPredefinedAU.Add(formIdVal);
                                    }
                                }
                            }
                        }
                    }

                    if (allFormIdsForPredefinedAU.Count > 0)
                    {
                        foreach (var formId in allFormIdsForPredefinedAU)
                        {
                            if (dictAllForms.ContainsKey(formId))
                            {
                                foreach (var val in dictAllForms[formId])
                                {
                                    // When several forms define the same setting id, only the
                                    // first value met is kept. HashSet enumeration order is not
                                    // specified, so any of the forms may be the one that wins.
                                    // Each value is copied into a new ExtSetVal, so later changes
                                    // do not alter the dictAllForms entries.
                                    if (!adminUnitSettingVals.Any(v => v.Id == val.Id))
                                    {
                                        adminUnitSettingVals.Add(new ExtSetVal() { Id = val.Id, Val = val.Val });
                                    }
                                }
                            }
                        }
                    }


                    // The name from the rename map takes precedence over the declared name.
                    var auName = predefinedAdminUnit.Name;
                    if (dictNamesForAU.Count > 0 && dictNamesForAU.ContainsKey(predefinedAdminUnit.Id))
                    {
                        auName = dictNamesForAU[predefinedAdminUnit.Id];
                    }

                    // For this one unit id, and only when settings were collected, the four scope
                    // settings listed below are overwritten with the (GetCurrentSSUserDomain)
                    // token whatever value their forms supplied.
                    if (predefinedAdminUnit.Id == new Guid("ce3be3a6-4655-4dc7-927d-b65114c0ca0a") && adminUnitSettingVals.Count > 0)
                    {
                        // set SSDomain variable for syncing users with OU
                        string[] ids = { "AdminUnitFormActionScope2", "AdminUnitFormActionScope3", "AdminUnitFormActionScope4", "AdminUnitFormActionScope5" };
                        foreach (var settingVal in adminUnitSettingVals)
                        {
                            if (ids.Contains(settingVal.Id))
                            {
                                settingVal.Val = "(GetCurrentSSUserDomain)";
                            }
                        }
                    }

                    // The unit is stored as enabled, with its description and the collected
                    // values. Custom settings are always empty for predefined units.
                    UpdateAdminUnit(new AdminUnitWebQuery()
                    {
                        AdminUnitId = predefinedAdminUnit.Id,
                        Name = auName,
                        CustomSettingsDef = new List<PoShSetting>(), // no custom settings for predefined au
                        CustomSettingsVals = new List<ExtSetVal>(),// no custom settings for predefined au
                        Description = predefinedAdminUnit.Description,
                        Enabled = true,
                        SettingsVals = adminUnitSettingVals
                    });
                }
            }

            // update labels in Rules
            if (!onUpgrade)
            {
                // The cache is cleared before the rules are reloaded, so the reload reads current
                // data. The admin-unit list is fetched again so that units created above are
                // included.
                ClearRuleCache();
                PolicyManagerWindowsService.GetLog().Trace("ValidateAdminUnits Update Rules>>");
                var pRules = this.GetRulesObj();
                foreach (var au in GetWebQueryAdminUnits())
                {
                    // Matches rules whose AdminUnits string equals the unit id's default Guid
                    // text. String.Compare is case-sensitive, so a label that differs only in
                    // letter case is also rewritten.
                    foreach (var rule in pRules.Where(x => x.AdminUnits == au.AdminUnitId.ToString()).ToList())
                    {
                        if (rule.Labels != null && rule.Labels.Count > 0 && String.Compare(rule.Labels[0], au.Name) != 0)
                        {
                            // update label for AdminUnit
                            rule.Labels[0] = au.Name;
                            // Only the first label is replaced; the rule is saved again as XML
                            // under its own id.
                            UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
                        }
                    }
                }
                PolicyManagerWindowsService.GetLog().Trace("ValidateAdminUnits Update Rules<<");
            }

            PolicyManagerWindowsService.GetLog().Trace("ValidateAdminUnits<<");

        }


    }
}
