/*
 * Upgrade steps for the configuration database that rewrite stored rules and settings, plus a
 * backup, a host-move check and a work-item type lookup. Most rule upgrades load every rule with
 * GetRulesObj and pick a template rule and the rules derived from it through SourceTemplateRuleId.
 * They copy command blocks from the template, add template query settings the rule lacks, and
 * rewrite form ids or setting strings by substring replacement. Each changed rule is then
 * persisted by handing its ToXml(false) output to UpdateRule under its RuleId. The backup and
 * host-move check hold _dbLockerMutex while they touch the configuration database file, so the two
 * never run against that file at the same time.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Ionic.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Runs four passes over one snapshot of the rules, one per Office 365 template id, each
        /// shaped the same way: find the template, then refresh every PSQueryPolicyRule whose
        /// SourceTemplateRuleId points at it. The passes differ in which command blocks they copy
        /// and which strings they rewrite.
        /// </summary>
        public void DoUpgradeValidateOffice365UsersValidateLicense930()
        {
            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeValidateOffice365UsersValidateLicense930>>");

            // The list is loaded once and shared by all four passes, so a pass sees the rule
            // objects as earlier passes left them in memory, not as reloaded from the database.
            List<PolicyRule> allRules = GetRulesObj();

            // The template is located by its own RuleId, while the loop below selects derived
            // rules by SourceTemplateRuleId; OfType skips any derived rule that is not a
            // PSQueryPolicyRule.
            var sourceRule = allRules.Find(v => v.RuleId == SharedGuids.Office365UsersValidateLicenseRuleId) as PSQueryPolicyRule;
            foreach (var ruleQs in allRules.Where(x => x.SourceTemplateRuleId == SharedGuids.Office365UsersValidateLicenseRuleId).OfType<PSQueryPolicyRule>())
            {
                // String.Replace substitutes every occurrence, so a FormId of "PM.Ext.O365.Users"
                // becomes "PM.Ext.O365.UserGraphQueryDefault,PM.Ext.Utils.InitializationScript",
                // and any longer id starting with that text has its prefix rewritten the same way.
                ruleQs.FormId = ruleQs.FormId.Replace("PM.Ext.O365.Users", "PM.Ext.O365.UserGraphQueryDefault,PM.Ext.Utils.InitializationScript");

                ruleQs.PreCommands = sourceRule.PreCommands;
                ruleQs.QueryCommands = sourceRule.QueryCommands;
                ruleQs.ActionCommands = sourceRule.ActionCommands;
                // Only template settings whose Id is absent from the rule are added, so values
                // already stored on the derived rule keep their current value and are never
                // overwritten by the template.
                foreach (var sourceSetVal in sourceRule.QueryVarVals)
                {
                    if (ruleQs.QueryVarVals.Find(i => i.Id == sourceSetVal.Id) == null)
                    {
                        ruleQs.QueryVarVals.Add(sourceSetVal);
                    }
                }
                // Each rule is saved as soon as it is rebuilt, so a failure on a later rule leaves
                // earlier rules already written.
                UpdateRule(ruleQs.RuleId.ToString(), ruleQs.ToXml(false));
            }

            var sourceRule1 = allRules.Find(v => v.RuleId == SharedGuids.Office365UsersUpdateUsageLocationRuleId) as PSQueryPolicyRule;
            foreach (var ruleQs in allRules.Where(x => x.SourceTemplateRuleId == SharedGuids.Office365UsersUpdateUsageLocationRuleId).OfType<PSQueryPolicyRule>())
            {
                // Replaces the whole ".Set.OfficeLocation.Updated" id in place, keeping it and
                // wrapping it with the default query form before it and the initialization script
                // after it.
                ruleQs.FormId = ruleQs.FormId.Replace("PM.Ext.O365.Users.Set.OfficeLocation.Updated", "PM.Ext.O365.UserGraphQueryDefault,PM.Ext.O365.Users.Set.OfficeLocation.Updated,PM.Ext.Utils.InitializationScript");

                ruleQs.PreCommands = sourceRule1.PreCommands;
                // Unlike the license pass above, this pass also copies PostCommands and
                // FormOverrides from the template.
                ruleQs.PostCommands = sourceRule1.PostCommands;
                ruleQs.QueryCommands = sourceRule1.QueryCommands;
                ruleQs.ActionCommands = sourceRule1.ActionCommands;
                ruleQs.FormOverrides = sourceRule1.FormOverrides;
                foreach (var sourceSetVal in sourceRule1.QueryVarVals)
                {
                    if (ruleQs.QueryVarVals.Find(i => i.Id == sourceSetVal.Id) == null)
                    {
                        ruleQs.QueryVarVals.Add(sourceSetVal);
                    }
                }
                // This runs after the merge, so a FormSelectProperties entry just added from the
                // template is rewritten too; the replacement is by substring, e.g.
                // "DisplayName,Office" becomes "DisplayName,OfficeLocation".
                var selectProperties = ruleQs.QueryVarVals.Find(s => s.Id == "FormSelectProperties");
                if (selectProperties != null && selectProperties.Val != null)
                {
                    selectProperties.Val = selectProperties.Val.Replace("Office", "OfficeLocation");
                }
                UpdateRule(ruleQs.RuleId.ToString(), ruleQs.ToXml(false));
            }

            var sourceRule2 = allRules.Find(v => v.RuleId == SharedGuids.Office365UsersOneDrivepostcreationtasks) as PSQueryPolicyRule;
            foreach (var ruleQs in allRules.Where(x => x.SourceTemplateRuleId == SharedGuids.Office365UsersOneDrivepostcreationtasks).OfType<PSQueryPolicyRule>())
            {
                // Here the users form is replaced by the default query form alone, without the
                // initialization script that the first two passes add.
                ruleQs.FormId = ruleQs.FormId.Replace("PM.Ext.O365.Users", "PM.Ext.O365.UserGraphQueryDefault");

                ruleQs.PreCommands = sourceRule2.PreCommands;
                ruleQs.PostCommands = sourceRule2.PostCommands;
                ruleQs.QueryCommands = sourceRule2.QueryCommands;
                ruleQs.ActionCommands = sourceRule2.ActionCommands;
                ruleQs.FormOverrides = sourceRule2.FormOverrides;
                // These settings are merged from the template whose commands were just copied.
                foreach (var sourceSetVal in sourceRule2.QueryVarVals)
                {
                    if (ruleQs.QueryVarVals.Find(i => i.Id == sourceSetVal.Id) == null)
                    {
                        ruleQs.QueryVarVals.Add(sourceSetVal);
                    }
                }
                var selectProperties = ruleQs.QueryVarVals.Find(s => s.Id == "FormSelectProperties");
                if (selectProperties != null && selectProperties.Val != null)
                {
                    // "Title" becomes "JobTitle" anywhere in the list. ",PasswordNeverExpires,"
                    // collapses to "," only when the entry has commas on both sides:
                    // "A,PasswordNeverExpires,B" gives "A,B", but the entry stays if it is first
                    // or last.
                    selectProperties.Val = selectProperties.Val.Replace("Title", "JobTitle").Replace(",PasswordNeverExpires,", ",");
                }
                UpdateRule(ruleQs.RuleId.ToString(), ruleQs.ToXml(false));
            }

            var sourceRule3 = allRules.Find(v => v.RuleId == SharedGuids.Office365UsersMailboxPostCreationTasksGuid) as PSQueryPolicyRule;
            foreach (var ruleQs in allRules.Where(x => x.SourceTemplateRuleId == SharedGuids.Office365UsersMailboxPostCreationTasksGuid).OfType<PSQueryPolicyRule>())
            {
                ruleQs.FormId = ruleQs.FormId.Replace("PM.Ext.O365.Users", "PM.Ext.O365.UserGraphQueryDefault");

                ruleQs.PreCommands = sourceRule3.PreCommands;
                ruleQs.PostCommands = sourceRule3.PostCommands;
                ruleQs.QueryCommands = sourceRule3.QueryCommands;
                ruleQs.ActionCommands = sourceRule3.ActionCommands;
                ruleQs.FormOverrides = sourceRule3.FormOverrides;
                // These settings are merged from the template whose commands were just copied.
                foreach (var sourceSetVal in sourceRule3.QueryVarVals)
                {
                    if (ruleQs.QueryVarVals.Find(i => i.Id == sourceSetVal.Id) == null)
                    {
                        ruleQs.QueryVarVals.Add(sourceSetVal);
                    }
                }
                var selectProperties = ruleQs.QueryVarVals.Find(s => s.Id == "FormSelectProperties");
                if (selectProperties != null && selectProperties.Val != null)
                {
                    // Same rewrite as the OneDrive pass, plus "LicenseNames~Licenses" is reduced
                    // to "Licenses", e.g. "JobTitle,LicenseNames~Licenses" becomes
                    // "JobTitle,Licenses".
                    selectProperties.Val = selectProperties.Val.Replace("Title", "JobTitle").Replace(",PasswordNeverExpires,", ",")
                        .Replace("LicenseNames~Licenses", "Licenses");
                }
                UpdateRule(ruleQs.RuleId.ToString(), ruleQs.ToXml(false));
            }
            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeValidateOffice365UsersValidateLicense930<<");
        }

        /// <summary>
        /// Candidates are the external-users template itself or any rule derived from it. Because
        /// the loop breaks after the first save, only the first matching rule in GetRulesObj order
        /// is upgraded.
        /// </summary>
        public void DoUpgradeGuestUsers930()
        {
            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeGuestUsers930>>");

            foreach (var ruleQs in GetRulesObj().Where(x => x.RuleId == SharedGuids.WebQueryOffice365ExternalUsersRuleId || x.SourceTemplateRuleId == SharedGuids.WebQueryOffice365ExternalUsersRuleId).OfType<PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", ruleQs.RuleId);

                foreach (var setting in ruleQs.QueryVarVals)
                {
                    // Every setting of the rule is offered to TryUpgradeExtSetVal with the setting
                    // id, the old display list and the new one; the new list differs only by
                    // inserting Mail after Display Name.
                    TryUpgradeExtSetVal(setting, "FormPropertiesToDisplay",
                        $"Status~Status,DisplayName~Display Name,UserPrincipalName~User name,JobTitle~Title,Department,OfficeLocation~Office,Licensed~License,Sync",
                        $"Status~Status,DisplayName~Display Name,Mail,UserPrincipalName~User name,JobTitle~Title,Department,OfficeLocation~Office,Licensed~License,Sync");
                }

                // Saved once per rule after all settings have been offered, then the break ends
                // the loop.
                UpdateRule(ruleQs.RuleId.ToString(), ruleQs.ToXml(false));
                break;
            }
            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeGuestUsers930<<");

        }

        public void DoUpgradeSkypeUsersOnline930()
        {
            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeSkypeUsersOnline930>>");

            // Same selection as the guest-users step: the template or a derived rule, with only
            // the first match processed because of the break below.
            foreach (var ruleQs in GetRulesObj().Where(x => x.RuleId == SharedGuids.WebQueryOffice365SkypeUsersOnlineRuleId || x.SourceTemplateRuleId == SharedGuids.WebQueryOffice365SkypeUsersOnlineRuleId).OfType<PSQueryPolicyRule>())
            {
                PolicyManagerWindowsService.GetLog().Trace("Rule to upgrade: {0}", ruleQs.RuleId);

                foreach (var setting in ruleQs.QueryVarVals)
                {
                    // The two filter documents differ only in the PsSetValue expression: the new
                    // one tests DisplayName, UserPrincipalName and GivenName, while the
                    // ConditionItems lists are identical.
                    TryUpgradeExtSetVal(setting, "FormCMDFilter",
                        "<?xml version=\"1.0\" encoding=\"utf-16\"?><ConfitionObjectHolder xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">  <PsSetValue>{((Name -like $searchValueWithAsterisk) -or (DisplayName -like $searchValueWithAsterisk) -or (SipAddress -like $searchValueWithAsterisk) -or (SamAccountName -like $searchValueWithAsterisk) -or (UserPrincipalName -like $searchValueWithAsterisk) -or (FirstName -like $searchValueWithAsterisk) -or (LastName -like $searchValueWithAsterisk))}</PsSetValue>  <ConditionItems>    <ConditionItem FieldManualValue=\"Name\" Id=\"2afc5720-ae12-483e-a7af-b4d74da71548\" LinkWithNext=\"Or\" Field=\"Name\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"DisplayName\" Id=\"0b303ae4-34b9-47bc-8dd0-782f91c2e184\" LinkWithNext=\"Or\" Field=\"DisplayName\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"SipAddress\" Id=\"dd0a0b85-ecd3-4d9f-bb06-80b13ad94c5a\" LinkWithNext=\"Or\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"SamAccountName\" Id=\"a9bfae4a-861e-4dc1-8d46-f55da9e03cf4\" LinkWithNext=\"Or\" Field=\"SamAccountName\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"UserPrincipalName\" Id=\"cb007283-8129-4a22-a08d-6655476f3e19\" LinkWithNext=\"Or\" Field=\"UserPrincipalName\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"FirstName\" Id=\"066f12ea-8e7a-4fe0-b40a-9d551245ff33\" LinkWithNext=\"Or\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"LastName\" Id=\"2a38224b-aefc-4e29-b602-11b9c1f0f11d\" LinkWithNext=\"And\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />  </ConditionItems></ConfitionObjectHolder>",
                        "<?xml version=\"1.0\" encoding=\"utf-16\"?><ConfitionObjectHolder xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">  <PsSetValue>{((DisplayName -like $searchValueWithAsterisk) -or (UserPrincipalName -like $searchValueWithAsterisk) -or (GivenName -like $searchValueWithAsterisk))}</PsSetValue>  <ConditionItems>    <ConditionItem FieldManualValue=\"Name\" Id=\"2afc5720-ae12-483e-a7af-b4d74da71548\" LinkWithNext=\"Or\" Field=\"Name\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"DisplayName\" Id=\"0b303ae4-34b9-47bc-8dd0-782f91c2e184\" LinkWithNext=\"Or\" Field=\"DisplayName\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"SipAddress\" Id=\"dd0a0b85-ecd3-4d9f-bb06-80b13ad94c5a\" LinkWithNext=\"Or\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"SamAccountName\" Id=\"a9bfae4a-861e-4dc1-8d46-f55da9e03cf4\" LinkWithNext=\"Or\" Field=\"SamAccountName\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"UserPrincipalName\" Id=\"cb007283-8129-4a22-a08d-6655476f3e19\" LinkWithNext=\"Or\" Field=\"UserPrincipalName\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"FirstName\" Id=\"066f12ea-8e7a-4fe0-b40a-9d551245ff33\" LinkWithNext=\"Or\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />    <ConditionItem FieldManualValue=\"LastName\" Id=\"2a38224b-aefc-4e29-b602-11b9c1f0f11d\" LinkWithNext=\"And\" Operator=\"-like\" Value=\"$searchValueWithAsterisk\" GroupId=\"1188b7a0-53f6-4f06-bc34-352c6f549303\" />  </ConditionItems></ConfitionObjectHolder>"
                    );
                }

                UpdateRule(ruleQs.RuleId.ToString(), ruleQs.ToXml(false));
                break;
            }
            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeSkypeUsersOnline930<<");
        }

        /// <summary>
        /// Refreshes rules derived from the license optimization template, copying its query,
        /// action and pre commands and form overrides and adding any missing settings. Any
        /// exception is logged and the method returns normally.
        /// </summary>
        public void DoUpgradMsolRulesInplaceupgrade940()
        {
            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradMsolRulesInplaceupgrade940>>");

            try
            {
                List<PolicyRule> allRules = GetRulesObj();
                var LicenseOptimizationTemplate = allRules.Find(x => x.RuleId == SharedGuids.Office365UsersLicenseOptimizationTemplate) as PSQueryPolicyRule;
                // List.FindAll returns an empty list rather than null, so the null check below has
                // effect only on the template lookup.
                List<PolicyRule> oUsersRules = allRules.FindAll(x => x.SourceTemplateRuleId == SharedGuids.Office365UsersLicenseOptimizationTemplate);
                if (LicenseOptimizationTemplate != null && oUsersRules != null)
                {
                    // The foreach casts each rule explicitly. A derived rule of another type
                    // throws InvalidCastException, which the catch logs, leaving later rules
                    // unchanged while earlier ones are already saved.
                    foreach (PSQueryPolicyRule policyRule in oUsersRules)
                    {
                        policyRule.FormId = policyRule.FormId.Replace("PM.Ext.O365.Users", "PM.Ext.O365.UserGraphQueryDefault,PM.Ext.Utils.InitializationScript");
                        policyRule.QueryCommands = LicenseOptimizationTemplate.QueryCommands;
                        policyRule.ActionCommands = LicenseOptimizationTemplate.ActionCommands;
                        policyRule.PreCommands = LicenseOptimizationTemplate.PreCommands;
                        policyRule.FormOverrides = LicenseOptimizationTemplate.FormOverrides;
                        foreach (var queryVarVal in LicenseOptimizationTemplate.QueryVarVals)
                        {
                            if (policyRule.QueryVarVals.Find(z => z.Id == queryVarVal.Id) == null)
                            {
                                policyRule.QueryVarVals.Add(queryVarVal);
                            }
                        }
                        UpdateRule(policyRule.RuleId.ToString(), policyRule.ToXml(false));
                    }
                }

            }
            catch (Exception ex)
            {

                PolicyManagerWindowsService.GetLog().Trace(ex, $"DoUpgradMsolRulesInplaceupgrade940<<");
            }

            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradMsolRulesInplaceupgrade940<<");
        }

        /// <summary>
        /// Sets the email settings type to Contacts regardless of its previous value, then saves. A
        /// failure in reading or saving is only logged.
        /// </summary>
        public void DoUpgradeEmailSettings1010()
        {
            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeEmailSettings1010>>");
            try
            {
                PolicyManagerSettings settings = GetSettings(false);
                settings.EmailSettingsType = EmailSettingsTypeEnum.Contacts;
                SaveSettings(settings, false);
            }
            catch (Exception ex)
            {

                PolicyManagerWindowsService.GetLog().Trace(ex, $"DoUpgradeEmailSettings1010<<");
            }

            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeEmailSettings1010<<");
        }

        /// <summary>
        /// Adds Office365_UseLegacyEXOCommands with value "0" to the PM.Ext.O365 settings only when
        /// no setting with that id exists, so an existing value is preserved. If GetExtSettings
        /// returns null, nothing is written.
        /// </summary>
        public void DoUpgradeUseLegacyEXOXommands940()
        {
            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeUseLegacyEXOXommands940>>");
            ExtSetVal office365UseLegacyEXOCommands = null;
            List<ExtSetVal> extSettings =
                GetExtSettings("PM.Ext.O365");
            if (extSettings != null)
            {
                office365UseLegacyEXOCommands = extSettings.Find(s => s.Id == "Office365_UseLegacyEXOCommands");

                if (office365UseLegacyEXOCommands == null)
                {
                    office365UseLegacyEXOCommands = new ExtSetVal
                    {
                        Id = "Office365_UseLegacyEXOCommands",
                        Val = "0"
                    };
                    extSettings.Add(office365UseLegacyEXOCommands);
                    // The whole list, including the new entry, is written back under the same
                    // extension key.
                    SaveExtSettings("PM.Ext.O365", extSettings);
                }
            }
            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeUseLegacyEXOXommands940<<");
        }

        /// <summary>
        /// Enables the license change rule when the map from GetExtDisabledStatus has an
        /// Office365Ext entry set to true. Afterwards it records ConfigDatabaseVersion for the
        /// configuration database.
        /// </summary>
        public void EnableLicenseCheckRuleAction()
        {
            try
            {
                var exts = GetExtDisabledStatus();
                if (exts != null)
                {
                    if (exts.ContainsKey("Office365Ext") && exts["Office365Ext"])
                    {
                        PolicyRule licenseChangeRule = GetRulesObj().Find(r => r.RuleId == SharedGuids.LicenseChangeRule);
                        if (licenseChangeRule != null)
                        {
                            licenseChangeRule.Enabled = true;
                            UpdateRule(licenseChangeRule.RuleId.ToString(), licenseChangeRule.ToXml(false));
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                PolicyManagerWindowsService.GetLog().Trace(ex, "Set LicenseChangeRule enabled");
            }

            // Outside the try, so the version is recorded even when enabling the rule failed and
            // was only logged.
            UpgradeDbVersion(DbType.ConfigurationDb, ConfigDatabaseVersion);
        }


        /// <summary>
        /// Zips the configuration database file into the Backups data-store folder under a
        /// timestamped name. It returns true whether or not the archive was written, because
        /// failures are only logged.
        /// </summary>
        public bool DoConfigurationDbBackup()
        {
            PolicyManagerWindowsService.GetLog().Trace("DoConfigurationDbBackup>>");
            // The version is read before the mutex is taken and becomes part of the file name.
            long configDbVer = GetVersion(DbType.ConfigurationDb);
            try
            {
                _dbLockerMutex.WaitOne();
                string backupDirectory = PolicyManagerWindowsService.GetDataStoreDirectory("AdminAssistant", "Backups");
                // Format arguments are out of textual order: {2} is the directory, {0} the
                // timestamp and {1} the version, giving
                // "<dir>\Modify-Rules-Backup-<yyyyMMdd-HHmmss-fffffff>-<version>.zip"; the seven
                // fraction digits keep names distinct for backups taken within the same second.
                string backupFileName = string.Format("{2}\\Modify-Rules-Backup-{0}-{1}.zip",
                    DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff"), configDbVer, backupDirectory);

                using (ZipFile zip = new ZipFile())
                {
                    zip.AddFiles(new[] { _databaseName });
                    zip.Save(backupFileName);
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DoConfigurationDbBackup<<");
            }
            finally
            {
                // Released in finally so a failed zip does not leave the mutex held for later
                // database access.
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("DoConfigurationDbBackup<<");
            return true;
        }

        /// <summary>
        /// When the current host name differs, ignoring case, from the server name stored in the
        /// database, rewrites row 1 of serverinfoDb with this machine's system id and host name. It
        /// then sets the replication subscriber name to the host. A blank host name skips
        /// everything.
        /// </summary>
        public void CheckIsDBMoved()
        {
            SystemEnvironment systemEnvironment = new SystemEnvironment();
            //if this computer is not same as the PolicyServer in config then update this computer infor to Config.DB
            if (!string.IsNullOrWhiteSpace(systemEnvironment.HostName) && string.Compare(GetServerName(), systemEnvironment.HostName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                try
                {
                    _dbLockerMutex.WaitOne();
                    // new=False opens an existing file instead of creating one.
                    using (SQLiteConnection featureDatabaseConnection = new SQLiteConnection(
                        string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                    {
                        SQLiteCommand updateFeatureValueCommand =
                            new SQLiteCommand(
                                $@"UPDATE 'serverinfoDb' SET serverID = @parameter0, serverName=@parameter1 WHERE id = 1;",
                                featureDatabaseConnection);
                        updateFeatureValueCommand.Parameters.Add(new SQLiteParameter("@parameter0",
                            systemEnvironment.SystemId));
                        updateFeatureValueCommand.Parameters.Add(new SQLiteParameter("@parameter1",
                            systemEnvironment.HostName));
                        featureDatabaseConnection.Open();

                        // ExecuteNonQuery returns the number of rows changed; it is 0 when
                        // serverinfoDb has no row with id 1, because UPDATE never inserts.
                        int commandInsert = updateFeatureValueCommand.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("Upgrade400Tables commandInsert:{0}", commandInsert);
                        updateFeatureValueCommand.Dispose();
                        featureDatabaseConnection.Close();
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "CheckIsMoved>>");
                }
                finally
                {
                    _dbLockerMutex.ReleaseMutex();
                }

                // Runs after the mutex is released and outside the try, so an exception from
                // reading or saving the replication settings propagates to the caller.
                var replicationSettings = GetReplicationSettings(false);
                replicationSettings.SubscriberName = systemEnvironment.HostName;
                SaveReplicationSettings(replicationSettings, false);
            }
        }


        private void CreateServiceAdoptionTables(bool yammerOnly = false, bool teamsOnly = false)
        {
            PolicyManagerWindowsService.GetLog().Trace("CreateServiceAdoptionTables>>");
        }

        /// <summary>
        /// Returns null, empty or whitespace input unchanged. Otherwise it removes every percent
        /// sign, single quote and double quote, e.g. "50% o'clock" gives "50 oclock".
        /// </summary>
        protected static string FixSQLQueryParam(string inStr)
        {
            if (string.IsNullOrWhiteSpace(inStr))
            {
                return inStr;
            }

            return inStr.Replace("%", "").Replace("'", "").Replace("\"", "");
        }

        /// <summary>
        /// Reads every row of T_WIType from the work items database into id/value pairs, with
        /// RecordType as the id and DisplayName as the value. It does not take _dbLockerMutex. On
        /// any error it logs and returns the rows gathered so far, possibly none.
        /// </summary>
        public List<ExtSetVal> GetWorkItemType()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetWorkItemType>>");
            List<ExtSetVal> typeList = new List<ExtSetVal>();
            try
            {
                using (SQLiteConnection analyticsDatabaseConnection = new SQLiteConnection(
                        string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                            this.GetDbFileName(DbType.WorkItemsDb))))
                {
                    analyticsDatabaseConnection.Open();
                    using (SQLiteCommand analyticsDatabaseCommand =
                        new SQLiteCommand($@"SELECT * from T_WIType", analyticsDatabaseConnection))
                    {
                        using (var dataReader = analyticsDatabaseCommand.ExecuteReader())
                        {
                            foreach (DbDataRecord dataRecord in dataReader)
                            {
                                // RecordType must come back as a 64-bit integer for the cast to
                                // succeed, and a NULL DisplayName becomes a null Val. A value of
                                // another type throws, which ends the read with a partial list.
                                typeList.Add(new ExtSetVal
                                {
                                    Id = ((long)dataRecord["RecordType"]).ToString(),
                                    Val = (dataRecord["DisplayName"] == DBNull.Value) ? null : (string)dataRecord["DisplayName"],
                                });
                            }

                        }

                        analyticsDatabaseCommand.Dispose();
                    }

                    analyticsDatabaseConnection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetWorkItemType | ");

            }
            PolicyManagerWindowsService.GetLog().Trace("GetWorkItemType<<");
            return typeList;
        }
    }
}
