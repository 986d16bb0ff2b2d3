/*
 * Answers named parameter requests for a policy-manager service and builds license-quota and
 * web-column data from stored rules and settings. GetParameterContent dispatches on the parameter
 * name. Several names are computed in code: the trial-license company update, usage log text, a
 * cached password description, license-quota XML, work-item states and adoption filter lists. Any
 * other name is resolved to a file path through the extensions' settings, and that file's text is
 * returned. GetAllLicenseQuotaInfos joins license-quota rules with collected quota data by rule
 * id, and GetPossibleWebColumnAttributes resolves a rule's display-property setting and picker
 * options, following the rule to its source template.
 */
using Cyverex.Graph.Common;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Model;
using CyverexSync.Utils;
using Cyverex.PolicyManager.Utils;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        /// <summary>
        /// Builds a record for a license-quota rule only when at least one configured SKU has
        /// collected data; other rules are left out. The returned object and its QuotaRecords list
        /// are always created, so an empty result is an empty list rather than null.
        /// </summary>
        public static AllLicenseQuotaInfos GetAllLicenseQuotaInfos(DbManager dbManager)
        {
            AllLicenseQuotaInfos tmp = new AllLicenseQuotaInfos();
            tmp.QuotaRecords = new List<LicenseQuotaRecordInfo>();
            // The cast inside the predicate runs only after the Type check succeeds, so only
            // PSQuery rules whose FormId contains the license-quota form id are kept; the foreach
            // below relies on the same cast.
            List<PolicyRule> licQuotaRules = dbManager.GetRulesObj().Where(r => r.Type == RuleTypeHandleEnum.PSQuery && ((PSQueryPolicyRule)r).FormId != null && ((PSQueryPolicyRule)r).FormId.Contains("PM.Ext.AD.LicenseQuota")).ToList();
            // Keyed by the lowercase string of a rule id; each value pairs the collection time
            // with the collected data.
            Dictionary<string, KeyValuePair<DateTime, LicenseQuotaData>> dataTable = dbManager.GetAllLicenseQuotaData();
            // Tracks labels already used as a display name, so only one record per label gets the
            // short name.
            List<string> usedLabels = new List<string>();
            foreach (PSQueryPolicyRule rr in licQuotaRules)
            {
                List<string> notificationEmails = new List<string>();
                string rrName = rr.Name;
                string adminUnitName = string.Empty;
                // With labels, the display name becomes "firstLabel/ruleName", e.g. label "Sales"
                // and name "AD Users" give "Sales/AD Users", and the first label is kept as the
                // record's Label.
                if (rr.Labels != null && rr.Labels.Count > 0)
                {
                    rrName = rr.Labels[0] + "/" + rr.Name;
                    adminUnitName = rr.Labels[0];
                }
                // AdminUnitId.Value throws when the rule has no admin unit, and nothing here
                // catches it, so every matched rule must carry one. The contacts list is shared by
                // reference, so adding to NotifyContacts below fills notificationEmails too.
                LicenseQuotaRecordInfo currTmp = new LicenseQuotaRecordInfo() { VirtualAdminUnitId = rr.AdminUnitId.Value, AdminUnitId = rr.RuleId, AdminUnitName = rrName, Name = rr.Name, Label = adminUnitName, NotifyContacts = notificationEmails };
                if (rr.QueryVarVals != null && rr.QueryVarVals.Count > 0)
                {
                    ExtSetVal customFormData = rr.QueryVarVals.Find(x => x.Id == "FormLicenseQuota");
                    // The stored form value is parsed only when it mentions the root node,
                    // ignoring case; otherwise the record gets no quota rows and is dropped at the
                    // final check.
                    if (customFormData != null && !string.IsNullOrWhiteSpace(customFormData.Val) && customFormData.Val.IndexOf("RootNode", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        string customFormValue = customFormData.Val;
                        try
                        {
                            ConfigFileLicenseQuotaRootNodeSer customFormConfig = ConfigFileLicenseQuotaRootNodeSer.FromXml(customFormValue);
                            if (customFormConfig != null)
                            {
                                if (!string.IsNullOrWhiteSpace(customFormConfig.NotificationContacts))
                                {
                                    foreach (string nnemail in customFormConfig.NotificationContacts.Split(new char[] { ';' }))
                                    {
                                        string nemail = nnemail.Trim();
                                        if (!string.IsNullOrWhiteSpace(nemail) && nemail.IndexOf('@') != -1 && !currTmp.NotifyContacts.Contains(nemail, StringComparer.OrdinalIgnoreCase))
                                            currTmp.NotifyContacts.Add(nemail);
                                    }
                                }
                                // Quota rows are built only for enabled configurations; a disabled
                                // one still collects contacts but has no rows, so it is left out.
                                if (customFormConfig.Enabled)
                                {
                                    // When the table has no data for this rule, the loop moves
                                    // straight to the next rule and this record is discarded. Guid
                                    // strings are already lowercase, and ToLower keeps the key in
                                    // the same form as the table.
                                    if (!dataTable.ContainsKey(rr.RuleId.ToString().ToLower()))
                                        continue;
                                    var data = dataTable[rr.RuleId.ToString().ToLower()];
                                    if (data.Value == null)
                                        continue;
                                    currTmp.UsersCount = data.Value.UsersCount;
                                    currTmp.CollectedDate = data.Key;
                                    // A fresh list is created even when no child SKUs match, and
                                    // an empty list is still dropped at the final check.
                                    currTmp.QuotaInfoData = new List<LicenseQuotaPerSkuInfo>();
                                    if (customFormConfig.Children != null && customFormConfig.Children.Count > 0)
                                    {
                                        foreach (ConfigFileLicenseQuotaNodeSer cf in customFormConfig.Children)
                                        {
                                            string currSkuId = cf.Id;
                                            int currQuota = cf.Quota;
                                            decimal currPrice = cf.Price;
                                            LicenseEnforcementQuotaModeEnum emode = cf.EnforceMode;
                                            // Each configured SKU is matched to collected data by
                                            // exact SkuId, and configured SKUs with no collected
                                            // entry produce no row. Quota and Price come from the
                                            // configuration, while Assigned and Unassigned come
                                            // from the collected data.
                                            var currData = data.Value.Data.Find(q => q.SkuId == currSkuId);
                                            if (currData != null)
                                            {
                                                currTmp.QuotaInfoData.Add(new LicenseQuotaPerSkuInfo() { Quota = currQuota, Assigned = currData.Assigned, Price = currPrice, EnforceMode = emode, Id = currSkuId, Unassigned = currData.Free });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A parse or lookup failure is logged and the rule falls through to
                            // the check below; it is kept only if rows had already been added
                            // before the failure.
                            PolicyManagerWindowsService.GetLog().Trace(ex, "GetParameterContent-ConfigFileLicenseQuotaRootNodeSer>>");
                        }
                    }
                }
                if (currTmp.QuotaInfoData != null && currTmp.QuotaInfoData.Count > 0)
                {
                    // Only the first "AD Users" record for a given label shows the bare label as
                    // its name; later ones keep "Label/Name", e.g. two "AD Users" rules labelled
                    // "Sales" show "Sales" then "Sales/AD Users".
                    if (!string.IsNullOrWhiteSpace(currTmp.Label) && !usedLabels.Contains(currTmp.Label) && currTmp.Name == "AD Users")
                    {
                        currTmp.AdminUnitName = currTmp.Label;
                        usedLabels.Add(currTmp.Label);
                    }
                    tmp.QuotaRecords.Add(currTmp);
                }
            }
            return tmp;
        }

        /// <summary>
        /// Returns null when there is no database manager or the rule id is unknown. Otherwise it
        /// returns a case-insensitive set, which is empty unless the rule's display-property value
        /// references a setting with "$". The out parameter receives picker options, or an empty
        /// string when none are found. The rule must be a PSQueryPolicyRule, since the cast is
        /// unchecked.
        /// </summary>
        public HashSet<string> GetPossibleWebColumnAttributes(Guid ruleId, out string strPickerOptions)
        {
            strPickerOptions = string.Empty;
            if (_dbManager == null)
                return null;
            var dictAllSettings = DbManager.GetAllExtSettings();
            var modules = GetModules();
            var rules = _dbManager.GetRulesObj();
            var r = rules.Find(z => z.RuleId == ruleId);
            if (r == null)
                return null;
            PSQueryPolicyRule ffRule = (PSQueryPolicyRule)r;
            // The property value is read from the rule itself, before the switch to its template
            // below, so a derived rule's own value wins.
            string rfp = string.Empty;
            if (ffRule.QueryVarVals != null && ffRule.QueryVarVals.Count > 0)
            {
                var xdt = ffRule.QueryVarVals.Find(s => s.Id == "FormPropertiesToDisplay");
                if (xdt != null && !string.IsNullOrWhiteSpace(xdt.Val))
                {
                    rfp = xdt.Val;
                }
                else if (ffRule.WebFormDefinition != null && ffRule.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.UseCustomPoShCtrlType))
                {
                    var xdt1 = ffRule.QueryVarVals.Find(s => s.Id == "FormSelectProperties");
                    if (xdt1 != null && !string.IsNullOrWhiteSpace(xdt1.Val))
                    {
                        rfp = xdt1.Val;
                    }
                }
            }
            PolicyRule srcRule = null;
            // From here on ffRule may be the source template, so picker options and overrides come
            // from the template when it still exists.
            if (ffRule.SourceTemplateRuleId != Guid.Empty)
            {
                srcRule = rules.Find(z => z.RuleId == ffRule.SourceTemplateRuleId);
                if (srcRule != null)
                    ffRule = (PSQueryPolicyRule)srcRule;
            }
            if (!string.IsNullOrWhiteSpace(ffRule.FormId))
            {
                // FormId is a comma list. Every entry, trimmed, is matched against every module's
                // form definitions, so the last match found wins and the options stay empty if
                // none match.
                foreach (var j in ffRule.FormId.Split(new char[] { ',' }).ToList())
                {
                    foreach (PmExtension match in modules)
                    {
                        if (match.FormDefinitions != null && match.FormDefinitions.Count > 0)
                        {
                            var xdt = match.FormDefinitions.Find(f => f.FormId == j.Trim());
                            if (xdt != null && xdt.QueryVariables != null && xdt.QueryVariables.Count > 0)
                            {
                                var xdt1 = xdt.QueryVariables.Find(v => v.Id == "FormPropertiesToDisplay");
                                if (xdt1 != null)
                                {
                                    strPickerOptions = xdt1.ValuePickerOptions;
                                }
                                else if (ffRule.WebFormDefinition != null && ffRule.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.UseCustomPoShCtrlType))
                                {
                                    var xdt11 = xdt.QueryVariables.Find(v => v.Id == "FormSelectProperties");
                                    if (xdt11 != null)
                                    {
                                        strPickerOptions = xdt11.ValuePickerOptions;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Form overrides are applied last and only when non-blank, so they replace picker
            // options found in the module definitions.
            if (ffRule.FormOverrides != null && ffRule.FormOverrides.Count > 0)
            {
                var xdt = ffRule.FormOverrides.Find(z => z.Id == "FormPropertiesToDisplay");
                if (xdt != null && !string.IsNullOrWhiteSpace(xdt.ValuePickerOptions))
                {
                    strPickerOptions = xdt.ValuePickerOptions;
                }
                else if (ffRule.WebFormDefinition != null && ffRule.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.UseCustomPoShCtrlType))
                {
                    var xdt1 = ffRule.FormOverrides.Find(v => v.Id == "FormSelectProperties");
                    if (xdt1 != null && !string.IsNullOrWhiteSpace(xdt1.ValuePickerOptions))
                    {
                        strPickerOptions = xdt1.ValuePickerOptions;
                    }
                }
            }
            HashSet<string> rfpNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only a value starting with "$" is resolved; any other value returns an empty set.
            if (rfp != null && rfp.Trim().StartsWith("$"))
            {
                foreach (var allS in dictAllSettings)
                {
                    // Removing every "$" gives the setting id, e.g. "$ColumnSet" becomes
                    // "ColumnSet". Each extension's settings are searched in turn, and the first
                    // non-blank match ends the search.
                    string fix = rfp.Replace("$", "");
                    var setting = allS.Value.Find(p => p.Id == fix);
                    if (setting != null && !string.IsNullOrWhiteSpace(setting.Val))
                    {
                        var split = setting.Val.Split(new char[] { ',' });
                        foreach (var entry in split)
                        {
                            if (string.IsNullOrWhiteSpace(entry))
                                continue;
                            // Entries are "name~extra" and only the part before the first '~' is
                            // kept, e.g. "mail~E-mail,,department~Dept" gives
                            // {"mail","department"}, with the empty entry skipped.
                            var split1 = entry.Split(new char[] { '~' });
                            rfpNames.Add(split1[0]);
                        }
                        break;
                    }
                }
            }
            return rfpNames;
        }
        /// <summary>
        /// Replaces the company parameter of licenses still marked as trial usage with the given
        /// name. Every license entry in the collection is saved back, whether it changed or not.
        /// </summary>
        private void UpdateCompanyInTrialLicense(string companyName)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpdateCompanyInTrialLicense>>");
            if (_dbManager == null)
                return;
            var licenses = _dbManager.GetLicensesData();
            if (licenses != null && licenses.Count > 0)
            {
                foreach (var cltr in licenses)
                {
                    if (cltr.Value != null && cltr.Value.Params != null)
                    {
                        for (int i = 0; i < cltr.Value.Params.Count(); i++)
                        {
                            // Both key and value are compared ignoring case; only the first
                            // matching parameter per license is replaced.
                            if (string.Compare(cltr.Value.Params[i].Key, "Company", true) == 0 && string.Compare(cltr.Value.Params[i].Value, "Trial Usage", true) == 0)
                            {
                                cltr.Value.Params[i].Value = companyName;
                                break;
                            }
                        }
                    }
                    _dbManager.SaveLicense(cltr.Key, cltr.Value);
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("UpdateCompanyInTrialLicense<<");
        }
        /// <summary>
        /// Static, so it is shared across all RuleManager instances. Null means the value has not
        /// been computed yet; an empty string records a failed attempt that is not retried.
        /// </summary>
        public static string ResetPasswordDescription { get; set; }
        /// <summary>
        /// Returns an empty string for unknown or failed requests. The password-description branch
        /// is the exception: it can return null when the reset-password rule is missing.
        /// parameterName must be non-null past the first check, because the later StartsWith calls
        /// dereference it.
        /// </summary>
        public string GetParameterContent(string parameterName)
        {
            string rc = string.Empty;
            // The prefix is 15 characters long, so Count() > 15 guarantees a suffix, e.g.
            // "LicenseCompany_Foo" passes "Foo" to the update. This branch always returns an empty
            // string.
            if (!string.IsNullOrWhiteSpace(parameterName) && parameterName.StartsWith("LicenseCompany_") && parameterName.Count() > 15)
            {
                string xCtr = parameterName.Substring(15);
                if (!string.IsNullOrWhiteSpace(xCtr))
                {
                    UpdateCompanyInTrialLicense(xCtr);
                }
                return rc;
            }
            if (parameterName == "ShareStatisticsPreview")
            {
                if (_dbManager != null)
                {
                    rc = CPSHost.GetRuleUsageLogText(_dbManager);
                }
                return rc;
            }
            if (parameterName.StartsWith("GetResetPasswordDescription"))
            {
                // The description is computed once and cached; if the reset-password rule is not
                // found, nothing is cached and the next call tries again.
                if (ResetPasswordDescription == null)
                {
                    var allRules = _dbManager.GetRulesObj();
                    var currRule = allRules.Find(r => r.RuleId == SharedGuids.ResetPasswordRuleId);
                    if (currRule != null)
                    {
                        lock (AllComandLetsInfosRaw)
                        {
                            try
                            {
                                // The session is built with only the two extensions whose scripts
                                // and variables are needed, and it must be prepared before its
                                // PowerShell instance is taken.
                                InitSessionInfo initSessionInfo = new InitSessionInfo() { ListOfExtension = new List<string> { "PM.Ext.Utils", "PM.Ext.AD" }, SessionFlags = SessionFlagsEnum.None };
                                PSGenericSession pses = new PSGenericSession() { DbManager = this.DbManager, RuleManagerInstance = this };
                                pses.PrepareSession(initSessionInfo);
                                var pso = pses.GetPowerShell();
                                List<PmExtension> extToInitScript = GetModules().Where(m => m.Id == "PM.Ext.Utils" || m.Id == "PM.Ext.AD").ToList();
                                // Scripts, then rule variables, then form variables are
                                // initialised in this order. The description is read from the
                                // session state only after all three steps have run.
                                CPSHost.InitScripts(pso, extToInitScript, out Dictionary<string, CPSHost.FixedFuncNames> fixedFuncNames);
                                CPSHost.InitVariables(pso, extToInitScript, DbManager, (PSQueryPolicyRule)currRule, null);
                                CPSHost.InitFormVariables(pso, extToInitScript, (PSQueryPolicyRule)currRule, AllComandLetsInfos, CPSHost.VariableInitType.Action, false, true, false);
                                // The "as string" cast yields null when the variable is missing or
                                // not a string, which leaves the cache null so it is recomputed on
                                // a later call.
                                var tmp = pso.Runspace.SessionStateProxy.GetVariable("FormCustomPasswordComplexityDescription") as string;
                                lock (this)
                                {
                                    ResetPasswordDescription = tmp;
                                }
                                PolicyManagerWindowsService.GetLog().Trace("FormCustomPasswordComplexityDescription->{0}", ResetPasswordDescription);
                            }
                            catch (Exception ex)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ex, "GetParameterContent>>");
                                lock (this)
                                {
                                    // On failure an empty string is cached, so the session is not
                                    // rebuilt on later calls.
                                    ResetPasswordDescription = string.Empty;
                                }
                            }
                        }
                    }
                }
                return ResetPasswordDescription;
            }
            if (parameterName.StartsWith("GetWebQueryLicenseQuotaInfo_"))
            {
                // Exactly one underscore is allowed, so an id containing '_' returns empty. A hit
                // is returned as "date time~@@~xml": the short date and time of collection, the
                // separator, then the quota data's XML.
                var split = parameterName.Split(new char[] { '_' });
                if (split.Count() == 2 && !string.IsNullOrWhiteSpace(split[1]))
                {
                    var data = DbManager.GetLicenseQuotaData(split[1]);
                    if (data.Value != null)
                        return string.Format("{0} {1}~@@~{2}", data.Key.ToShortDateString(), data.Key.ToShortTimeString(), data.Value.ToXml());
                }
                return rc;
            }
            if (parameterName.StartsWith("WorkItemNotificationCtrl"))
            {
                RecordInfoItems rii = new RecordInfoItems { Children = new List<RecordInfoItem>() };
                // Each state's Tag must be a type Id present in the type list, and both Id and Tag
                // must parse as integers. Otherwise an exception reaches the caller, since this
                // branch has no try.
                List<ExtSetValTag> states = DbManager.GetWorkItemState();
                List<ExtSetVal> types = DbManager.GetWorkItemType();
                Dictionary<string, string> tps = new Dictionary<string, string>();
                foreach (ExtSetVal x in types)
                {
                    tps[x.Id] = x.Val;
                }
                foreach (var state in states)
                {
                    string currName = state.Val + " (" + tps[state.Tag] + ")";
                    // The replacement applies to the whole text, type name included, e.g. "Pending
                    // (Approval)" becomes "Pending (Approval request)".
                    currName = currName.Replace("Approval", "Approval request");
                    rii.Children.Add(new RecordInfoItem() { Id = Convert.ToInt32(state.Id), DisplayName = currName, RefId = Convert.ToInt32(state.Tag) });
                }
                string recordInfos = rii.ToXml();
                return recordInfos;
            }
            if (parameterName.StartsWith("GetAllWebQueryLicenseQuotaInfo"))
            {
                return GetAllLicenseQuotaInfos(DbManager)?.ToXml();
            }
            if (string.Compare(parameterName, "AD_ManagedDomains", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (this.DbManager != null)
                {
                    try
                    {
                        // Returns Data1 of the cached AD check entry when present; lookup failures
                        // are logged and an empty string is returned.
                        var adCheckLastData = DbManager.GetSACacheTable(int.MaxValue, SharedGuids.ADCheckSettingsLastData);
                        if (adCheckLastData.Value != null && !string.IsNullOrWhiteSpace(adCheckLastData.Value.Data1))
                        {
                            rc = adCheckLastData.Value.Data1;
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "GetParameterContent AD_ManagedDomains>>");
                    }
                }
                return rc;
            }
            if (string.Compare(parameterName, "Office365_AdminConsent", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // The encryption-failure flag is not used; the consent info string is returned as
                // it is.
                rc = GetAdminConsentInfo(this, out bool failedEncr);
                return rc;
            }
            if (string.Compare(parameterName, "Office365_AdminConsentClear", StringComparison.OrdinalIgnoreCase) == 0)
            {
                ClearAdminConsentInfo();
                return rc;
            }
            if (string.Compare(parameterName, "CyverexAdoptionFilterValues", StringComparison.OrdinalIgnoreCase) == 0)
            {
                try
                {
                    HashSet<string> office = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> domain = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> city = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> country = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> dept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> company = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // One set per extension attribute, keyed 1 through WarnExpirationDays. The
                    // fixed indexes 1 to 14 below must lie in that range, or the lookup throws and
                    // the catch leaves rc empty.
                    Dictionary<int, HashSet<string>> eA = new Dictionary<int, HashSet<string>>();
                    for (int x = 1; x <= WarnExpirationDays; x++)
                    {
                        eA[x] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }
                    // Each set collects distinct values across all returned users, ignoring case;
                    // the sets are then turned into lists for the XML result.
                    foreach (SaUsageObjectInfo uii in this._dbManager.GetServiceAdoptionUsersTable(new SAQueryInfo() { MaxResults = -1, ShowLicensed = -1 }, false))
                    {
                        office.Add(uii.O);
                        dept.Add(uii.D);
                        domain.Add(uii.Domain);
                        city.Add(uii.C);
                        country.Add(uii.Country);
                        company.Add(uii.Co);
                        eA[1].Add(uii.E1);
                        eA[2].Add(uii.E2);
                        eA[3].Add(uii.E3);
                        eA[4].Add(uii.E4);
                        eA[5].Add(uii.E5);
                        eA[6].Add(uii.E6);
                        eA[7].Add(uii.E7);
                        eA[8].Add(uii.E8);
                        eA[9].Add(uii.E9);
                        eA[10].Add(uii.E10);
                        eA[11].Add(uii.E11);
                        eA[12].Add(uii.E12);
                        eA[13].Add(uii.E13);
                        eA[14].Add(uii.E14);
                        // The fifteenth attribute goes into the set at key WarnExpirationDays.
                        eA[WarnExpirationDays].Add(uii.E15);
                    }

                    rc = new ServiceAdoptionValues()
                    {
                        Office = office.ToList(),
                        Domain = domain.ToList(),
                        City = city.ToList(),
                        Country = country.ToList(),
                        Department = dept.ToList(),
                        Company = company.ToList(),
                        E1 = eA[1].ToList(),
                        E2 = eA[2].ToList(),
                        E3 = eA[3].ToList(),
                        E4 = eA[4].ToList(),
                        E5 = eA[5].ToList(),
                        E6 = eA[6].ToList(),
                        E7 = eA[7].ToList(),
                        E8 = eA[8].ToList(),
                        E9 = eA[9].ToList(),
                        E10 = eA[10].ToList(),
                        E11 = eA[11].ToList(),
                        E12 = eA[12].ToList(),
                        E13 = eA[13].ToList(),
                        E14 = eA[14].ToList(),
                        E15 = eA[WarnExpirationDays].ToList(),
                    }.ToXml();
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "CyverexAdoptionFilter>>");
                }
                return rc;
            }
            
            // "Office365_LicenseDefEx" looks up the same setting as "Office365_LicenseDef" but
            // reads MS365LicenseCache.xml from that file's directory, e.g. a stored path
            // "D:\Cfg\def.xml" becomes "D:\Cfg\MS365LicenseCache.xml".
            bool redirectCall = string.Compare(parameterName, "Office365_LicenseDefEx", StringComparison.OrdinalIgnoreCase) == 0;
            if (redirectCall)
                parameterName = "Office365_LicenseDef";
            string foundFile = string.Empty;
            try
            {
                var modules = GetModules();
                if (modules != null)
                {
                    foreach (PmExtension match in modules)
                    {
                        // Modules are scanned in the order GetModules returns them, and the first
                        // setting whose Id compares equal to the name under the default string
                        // comparer supplies the path.
                        var ses = DbManager.GetExtSettings(match.Id);
                        if (ses != null)
                        {
                            var r = ses.Find(u => Comparer<string>.Default.Compare(u.Id, parameterName) == 0);
                            if (r != null)
                            {
                                foundFile = r.Val;
                                break;
                            }
                        }
                    }
                }
                if (redirectCall && !string.IsNullOrWhiteSpace(foundFile))
                {
                    foundFile = Path.Combine(Path.GetDirectoryName(foundFile), "MS365LicenseCache.xml");
                }
                if (!string.IsNullOrWhiteSpace(foundFile))
                {
                    // A missing or unreadable file throws; the exception is logged and an empty
                    // string is returned.
                    rc = System.IO.File.ReadAllText(foundFile, Encoding.UTF8);
                }
                PolicyManagerWindowsService.GetLog().Trace("GetParameterContent>> file: {0}", foundFile ?? "");
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetParameterContent>>");
            }
            return rc;
        }
    }
}
