/*
 * Exposes license-quota rules, per-SKU quota counters, virtual-attribute records and mailbox
 * locations through the PowerShell host to the scripts it runs. GetAllLicenseQuotaRulesDefinitions
 * turns stored license-quota rules into nested Hashtables of quota settings and resolved form
 * parameters. Collected counts come back in through UpdateLicenseQuotaInfo. DecrementLicenseQuota
 * and ChangeLicenseQuota then adjust the Assigned and Free counters as licenses are applied. On a
 * replica whose role is Secondary, the reads and counter updates are sent to the publisher through
 * ExecuteOnPublisher instead of the local database. Mailbox locations are parsed once from an
 * embedded XML resource and cached in _lstMailboxLocationItems under a lock on the host instance.
 */
using Cyverex.Graph;
using Cyverex.Graph.Common;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Xml;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : System.Management.Automation.Host.PSHost
    {
        /// <summary>
        /// Returns a Hashtable keyed by RuleId with one entry per parseable license-quota rule.
        /// Each entry holds ExtType, Enabled, Name, FormParams (form parameter id to resolved
        /// value) and QuotaInfo (SKU id to Quota, Price and Mode). A rule whose quota XML or
        /// parameters raise an exception is logged at trace level and left out, and the remaining
        /// rules are still returned.
        /// </summary>
        public Hashtable GetAllLicenseQuotaRulesDefinitions()
        {
            // Keeps only system rules whose FormId contains the license-quota form id. The foreach
            // below casts every kept rule to PSQueryPolicyRule.
            var rules = _dbManager.GetRulesObj().Where(r => r.Type == RuleTypeHandleEnum.System && (r as PSQueryPolicyRule).FormId != null && (r as PSQueryPolicyRule).FormId.Contains("PM.Ext.AD.LicenseQuota")).ToList();
            // Admin units are loaded once and shared by all rules. They are used only to replace
            // the $AdminUnitFormScope and $AdminUnitFormAdminUnitId placeholders.
            var adminUnitWebQueries = _dbManager.GetAdminUnitsObj();
            var allLicenseQuotaInfos = new Hashtable();
            foreach (PSQueryPolicyRule rule in rules)
            {
                if (rule.QueryVarVals != null && rule.QueryVarVals.Count > 0)
                {
                    ExtSetVal quotaInfo = rule.QueryVarVals.Find(x => x.Id == "FormLicenseQuota");
                    // A case-insensitive substring check for "RootNode" filters out empty or
                    // non-XML values before the parse is attempted.
                    if (quotaInfo != null && !string.IsNullOrWhiteSpace(quotaInfo.Val) && quotaInfo.Val.IndexOf("RootNode", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        var quotaInfoStr = quotaInfo.Val;
                        try
                        {
                            // A parse exception is caught at the outer catch, so only this rule is
                            // skipped.
                            var quotaDef = ConfigFileLicenseQuotaRootNodeSer.FromXml(quotaInfoStr);
                            if (quotaDef != null)
                            {
                                var ruleInfo = new Hashtable();
                                var licenseInfo = new Hashtable();
                                var formParams = new Hashtable();

                                ruleInfo.Add("ExtType", rule.SourceExtId);
                                // Enabled comes from the parsed quota XML, not from the rule
                                // object.
                                ruleInfo.Add("Enabled", quotaDef.Enabled);
                                ruleInfo.Add("Name", rule.Name);

                                if (quotaDef.Children != null && quotaDef.Children.Count > 0)
                                {
                                    foreach (ConfigFileLicenseQuotaNodeSer rec in quotaDef.Children)
                                    {
                                        var recInfo = new Hashtable();

                                        recInfo.Add("Quota", rec.Quota);
                                        recInfo.Add("Price", rec.Price);
                                        recInfo.Add("Mode", rec.EnforceMode);

                                        // Entries are keyed by the child node Id. A repeated Id
                                        // makes Hashtable.Add throw, which drops the whole rule
                                        // through the outer catch.
                                        licenseInfo.Add(rec.Id, recInfo);
                                    }
                                }

                                // PM.Ext.AD rules get the list that includes FormScope and the
                                // contains-search switch. Any other SourceExtId gets the list with
                                // FormAdminUnitId and the OData and Graph query entries.
                                // Parameters not in the chosen list are never copied into
                                // FormParams.
                                var lstFormParams = (rule.SourceExtId == "PM.Ext.AD") ? new string[] { "FormScope", "FormCMDFilter", "FormCMDFilterAdditional", "FormDisableContainsSearch", "FormFilter", "FormSelectProperties", "FormPropertiesToDisplay" } : new string[] { "FormAdminUnitId", "FormCMDFilter", "FormFilter", "FormCMDFilterOData", "FormInitializationScript", "FormRequiredProperties", "FormPropertiesToDisplay", "FormMSGraphAdvancedQueries" };

                                foreach (ExtSetVal val in rule.QueryVarVals)
                                {
                                    if (!lstFormParams.Contains(val.Id))
                                    {
                                        continue;
                                    }
                                    Object valObj = val.Val;
                                    // Substitution happens only when the scope text contains the
                                    // placeholder and the rule is bound to a non-empty admin unit
                                    // id. Otherwise the scope is passed on unchanged.
                                    if (val.Id == "FormScope" && valObj != null && ((string)valObj).IndexOf("$AdminUnitFormScope") != -1 && rule.AdminUnitId.HasValue && rule.AdminUnitId != Guid.Empty)
                                    {
                                        var awPsQuery = adminUnitWebQueries.Find(zx => zx.AdminUnitId == rule.AdminUnitId);
                                        if (awPsQuery != null && awPsQuery.SettingsVals != null && awPsQuery.SettingsVals.Count > 0)
                                        {
                                            var awPsQueryFormScope = awPsQuery.SettingsVals.Find(o => o.Id == "AdminUnitFormScope");
                                            if (awPsQueryFormScope != null && !string.IsNullOrWhiteSpace(awPsQueryFormScope.Val))
                                            {
                                                PolicyManagerWindowsService.GetLog().Trace("GetAllLicenseQuotaRulesDefinitions>>AdminUnitFormScope Init: {0}", val.Val);
                                                // When the admin unit's scope is itself a PowerShell
                                                // expression (it starts with "$" or "($"), it is
                                                // inserted verbatim. The subexpression form
                                                // "$($AdminUnitFormScope)" is replaced before the
                                                // bare token, because replacing the bare token first
                                                // would leave the value wrapped in "$(...)".
                                                if (awPsQueryFormScope.Val.Trim().StartsWith("$") || awPsQueryFormScope.Val.Trim().StartsWith("($"))
                                                {
                                                    valObj = ((string)valObj).Replace("$($AdminUnitFormScope)", awPsQueryFormScope.Val).Replace("$AdminUnitFormScope", awPsQueryFormScope.Val);
                                                }
                                                else
                                                {
                                                    string awpqf = awPsQueryFormScope.Val;
                                                    // Inside a "$(...)" expression that concatenates
                                                    // with "+", a literal scope must be a quoted
                                                    // PowerShell string. Surrounding quotes are trimmed,
                                                    // inner quotes are doubled, and the whole value is
                                                    // wrapped in quotes. For example, OU=Sales becomes
                                                    // "OU=Sales" including the quotes.
                                                    if (((string)valObj).IndexOf("+") != -1 && ((string)valObj).Trim().StartsWith("$("))
                                                    {
                                                        awpqf = "\"" + awPsQueryFormScope.Val.Trim('"').Replace("\"", "\"\"") + "\"";
                                                    }
                                                    valObj = ((string)valObj).Replace("$($AdminUnitFormScope)", awpqf).Replace("$AdminUnitFormScope", awpqf);
                                                }
                                                PolicyManagerWindowsService.GetLog().Trace("GetAllLicenseQuotaRulesDefinitions>>AdminUnitFormScope Fix: {0}", valObj);
                                            }
                                            else
                                            {
                                                // The admin unit has settings but no
                                                // AdminUnitFormScope value, so the scope becomes an
                                                // empty string. If the admin unit is not found at
                                                // all, the placeholder text stays as it was.
                                                valObj = string.Empty;
                                            }
                                        }
                                    }

                                    // Only an exact match of the placeholder is replaced. The
                                    // admin unit's AdminUnitFormAdminUnitId setting takes its
                                    // place, and the placeholder remains when that setting is
                                    // missing or blank.
                                    if (val.Id == "FormAdminUnitId" && valObj != null && (string)valObj == "$AdminUnitFormAdminUnitId" && rule.AdminUnitId.HasValue && rule.AdminUnitId != Guid.Empty)
                                    {
                                        var awPsQuery = adminUnitWebQueries.Find(zx => zx.AdminUnitId == rule.AdminUnitId);
                                        if (awPsQuery != null && awPsQuery.SettingsVals != null && awPsQuery.SettingsVals.Count > 0)
                                        {
                                            var awPsQueryFormScope = awPsQuery.SettingsVals.Find(o => o.Id == "AdminUnitFormAdminUnitId");
                                            if (awPsQueryFormScope != null && !string.IsNullOrWhiteSpace(awPsQueryFormScope.Val))
                                            {
                                                valObj = awPsQueryFormScope.Val;
                                            }
                                        }
                                    }

                                    if (valObj != null)
                                    {
                                        // A value that embeds a GroupObjectHolder element is
                                        // reduced to the content of the attribute named by
                                        // GuardianIdAttribute. Both the open-tag and the
                                        // self-closing forms are detected.
                                        if (((string)valObj).IndexOf("<GroupObjectHolder ", StringComparison.Ordinal) != -1 ||
                                            ((string)valObj).IndexOf("<GroupObjectHolder/>", StringComparison.Ordinal) != -1)
                                        {
                                            try
                                            {
                                                // Carriage returns and line feeds are stripped
                                                // before the text is given to XmlReader. If parsing
                                                // fails, the error is logged and valObj keeps its
                                                // text unchanged.
                                                using (XmlReader xr = XmlReader.Create(new StringReader(((string)valObj).Replace("\r", "").Replace("\n", ""))))
                                                {
                                                    xr.ReadToFollowing("GroupObjectHolder");
                                                    xr.MoveToAttribute(GuardianIdAttribute);
                                                    valObj = xr.ReadContentAsString();
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                PolicyManagerWindowsService.GetLog().Error(ex, "Faild to get GroupObjectHolder");
                                            }
                                        }
                                    }
                                    // The three filter parameters are turned into ScriptBlock
                                    // objects, so FormParams carries compiled script for these ids
                                    // and plain values for all the others.
                                    if (val.Id == "FormCMDFilter" || val.Id == "FormFilter" || val.Id == "FormCMDFilterAdditional")
                                    {
                                        if (!String.IsNullOrWhiteSpace(valObj as string) && (
                                            ((string)valObj).IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 ||
                                            ((string)valObj).IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1))
                                        {
                                            try
                                            {
                                                using (XmlReader xr = XmlReader.Create(new StringReader(((string)valObj).Trim().Replace("\r", "").Replace("\n", ""))))
                                                {
                                                    // The ConfitionObjectHolder form keeps its script in
                                                    // the first PsSetValue element. Only that element's
                                                    // text is used, and the rest of the XML is ignored.
                                                    xr.ReadToFollowing("PsSetValue");
                                                    xr.MoveToElement();
                                                    valObj = xr.ReadElementContentAsString();
                                                    // Trim removes every leading and trailing brace and
                                                    // space. For example, "{ $_.Enabled -eq $true }"
                                                    // becomes "$_.Enabled -eq $true" before it is
                                                    // compiled.
                                                    valObj = ((string)valObj).Trim(new char[] { '{', '}', ' ' });
                                                    valObj = ScriptBlock.Create((string)valObj);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // If the XML or the script fails to parse, valObj
                                                // stays a string and is still added to FormParams.
                                                PolicyManagerWindowsService.GetLog().Error(ex, "Failed to get ConfitionObjectHolder");
                                            }
                                        }
                                        else if (!String.IsNullOrWhiteSpace(valObj as string))
                                        {
                                            valObj = ((string)valObj).Trim(new char[] { '{', '}', ' ' });
                                            valObj = ScriptBlock.Create((string)valObj);
                                        }
                                    }
                                    // A parameter id that repeats in QueryVarVals makes
                                    // Hashtable.Add throw, so the rule is dropped through the
                                    // outer catch.
                                    formParams.Add(val.Id, valObj);
                                }
                                ruleInfo.Add("FormParams", formParams);
                                ruleInfo.Add("QuotaInfo", licenseInfo);
                                allLicenseQuotaInfos.Add(rule.RuleId, ruleInfo);
                            }
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "GetAllLicenseQuotaRulesDefinitions>>");
                        }
                    }
                }
            }
            return allLicenseQuotaInfos;
        }
        /// <summary>
        /// Stores collected quota counts for each rule. collectedData is keyed by Guid rule id.
        /// Each value is a Hashtable with an int UsersCount and a QuotaInfo Hashtable keyed by SKU
        /// id, whose values hold Quota, Assigned, Free and Mode. Unboxing casts throw if a value
        /// has another type, such as long, and nothing here catches that, so the exception reaches
        /// the caller. Rule or SKU entries that are not Hashtables are skipped.
        /// </summary>
        public void UpdateLicenseQuotaInfo(Hashtable collectedData)
        {
            foreach (Guid ruleId in collectedData.Keys)
            {
                var collectedRuleData = collectedData[ruleId] as Hashtable;
                if (collectedRuleData != null)
                {
                    var licenseQuotaData = new LicenseQuotaData()
                    {
                        UsersCount = (int)collectedRuleData["UsersCount"],
                        Data = new List<LicenseQuotaDataRecord>()
                    };
                    var quotaInfo = (Hashtable)collectedRuleData["QuotaInfo"];
                    foreach (string sku in quotaInfo.Keys)
                    {
                        var skuData = quotaInfo[sku] as Hashtable;
                        if (skuData != null)
                        {
                            // Active is true for every enforcement mode except None.
                            var i = new LicenseQuotaDataRecord()
                            {
                                Quota = (int)skuData["Quota"],
                                SkuId = sku,
                                Assigned = (int)skuData["Assigned"],
                                Free = (int)skuData["Free"],
                                Active = ((LicenseEnforcementQuotaModeEnum)skuData["Mode"] != LicenseEnforcementQuotaModeEnum.None)
                            };
                            licenseQuotaData.Data.Add(i);
                        }
                    }
                    // Replaces the stored quota data for the rule as a whole, stamped with local
                    // time, using one database write per rule.
                    _dbManager.UpdateLicenseQuota(ruleId.ToString(), licenseQuotaData, DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Returns the stored quota counters for one rule. On a Secondary replica, the publisher is
        /// asked, and its LicenseQuotaData record is read from XML. Null is returned when that
        /// record is absent, blank or the call throws. Otherwise the local database is read. The
        /// local read sits outside the try, so its exceptions reach the caller.
        /// </summary>
        public LicenseQuotaData GetWebQueryLicenseQuotaInfo(string ruleId)
        {
            try
            {
                var replicationSettings = _dbManager.GetReplicationSettings();
                if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.Secondary)
                {
                    var result = ExecuteOnPublisher(_dbManager, "GetWebQueryLicenseQuotaInfo", new List<AdvPv> {
                        new AdvPv{ Name = "RuleId", Value = ruleId},
                    });
                    if (result != null)
                    {
                        var respRec = result.Find(x => x.Name == "LicenseQuotaData");
                        if (respRec != null && !String.IsNullOrWhiteSpace(respRec.Value))
                        {
                            return LicenseQuotaData.FromXml(respRec.Value);
                        }
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DecrementLicenseQuota>>");
                return null;
            }
            var quotaData = _dbManager.GetLicenseQuotaData(ruleId);
            if (quotaData.Value != null)
            {
                return quotaData.Value;
            }
            return null;
        }

        /// <summary>
        /// Delegates to RuleManager. Any exception is logged at trace level and turned into a null
        /// result, so callers must handle null.
        /// </summary>
        public AllLicenseQuotaInfos GetAllLicenseQuotaInfos()
        {
            try
            {
                return RuleManager.GetAllLicenseQuotaInfos(_dbManager);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetAllLicenseQuotaInfos>>");
            }
            return null;
        }
        /// <summary>
        /// Records that the comma-separated SKU ids in appliedLicenses were assigned under ruleId.
        /// A blank list returns without any database access. On a Secondary replica, the request
        /// goes to the publisher, whose response is only logged, and local counters are not
        /// touched. Errors are logged, not thrown.
        /// </summary>
        public void DecrementLicenseQuota(string ruleId, string appliedLicenses)
        {
            if (String.IsNullOrWhiteSpace(appliedLicenses))
            {
                return;
            }
            try
            {
                var replicationSettings = _dbManager.GetReplicationSettings();
                if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.Secondary)
                {
                    var result = ExecuteOnPublisher(_dbManager, "DecrementLicenceQuota", new List<AdvPv> {
                        new AdvPv{ Name = "RuleId", Value = ruleId},
                        new AdvPv{ Name = "AppliedLicenses", Value = appliedLicenses}
                    });
                    if (result != null)
                    {
                        foreach (var rec in result)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Publisher Response: {0}-{1}", rec.Name, rec.Value);
                        }
                    }
                    return;
                }
                DecrementLicenseQuotaInt(_dbManager, ruleId, appliedLicenses);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DecrementLicenseQuota>>");
            }  
        }
        /// <summary>
        /// Adds one to Assigned and subtracts one from Free, never below zero, for each stored SKU
        /// record whose SkuId matches a listed id, ignoring case. For example, Quota 10, Assigned
        /// 9, Free 1 becomes 10 and 0, and another call gives 11 and 0. Data is written back only
        /// when the rule has at least one record.
        /// </summary>
        public static void DecrementLicenseQuotaInt(DbManager dbManager, string ruleId, string appliedLicenses)
        {
            try
            {
                var lstAppliesLicenses = appliedLicenses.Split(',');
                var quotaData = dbManager.GetLicenseQuotaData(ruleId);
                if (quotaData.Value != null && quotaData.Value.Data != null && quotaData.Value.Data.Count > 0)
                {
                    foreach (LicenseQuotaDataRecord rec in quotaData.Value.Data)
                    {
                        // Each record changes at most once per call, even if its id is listed
                        // twice.
                        if (lstAppliesLicenses.Contains(rec.SkuId, StringComparer.OrdinalIgnoreCase))
                        {
                            rec.Assigned++;
                            if (rec.Free > 0)
                            {
                                rec.Free--;
                            }
                        }
                    }
                    dbManager.UpdateLicenseQuota(ruleId, quotaData.Value, DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "_DecrementLicenseQuota>>");
            }
        }

        /// <summary>
        /// Applies a change of a user's SKU set from oldLicenses to appliedLicenses. It returns
        /// early only when both lists are blank, so a pure addition or a pure removal is still
        /// processed. Forwarding on a Secondary replica and error handling follow the same pattern
        /// as DecrementLicenseQuota, with userUpn also passed to the publisher.
        /// </summary>
        public void ChangeLicenseQuota(string ruleId, string appliedLicenses, string oldLicenses, string userUpn)
        {
            if (String.IsNullOrWhiteSpace(appliedLicenses) && String.IsNullOrWhiteSpace(oldLicenses))
            {
                return;
            }
            try
            {
                var replicationSettings = _dbManager.GetReplicationSettings();
                if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.Secondary)
                {
                    var result = ExecuteOnPublisher(_dbManager, "UpdateLicenseQuota", new List<AdvPv> {
                        new AdvPv{ Name = "RuleId", Value = ruleId},
                        new AdvPv{ Name = "AppliedLicenses", Value = appliedLicenses},
                        new AdvPv{ Name = "OldLicenses", Value = oldLicenses},
                        new AdvPv{ Name = "upn", Value = userUpn}
                    });
                    if (result != null)
                    {
                        foreach (var rec in result)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Publisher Response: {0}-{1}", rec.Name, rec.Value);
                        }
                    }
                    return;
                }
                ChangeLicenseQuotaInt(_dbManager, ruleId, appliedLicenses, oldLicenses, userUpn);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "ChangeLicenseQuota>>");
            }
        }
        /// <summary>
        /// Counts only the difference between the two comma-separated sets. The difference is
        /// computed with case-sensitive comparison, while records are matched to SKU ids ignoring
        /// case. For example, old "A,B" and new "B,C" give nw = [C] and ov = [A], so C gains an
        /// assignment, A loses one, and B is untouched. Null lists are treated as empty.
        /// </summary>
        public static void ChangeLicenseQuotaInt(DbManager dbManager, string ruleId, string appliedLicenses, string oldLicenses, string userUpn)
        {
            try
            {
                var spltAfter = (appliedLicenses ?? string.Empty).Split(',');
                var spltBefore = (oldLicenses ?? string.Empty).Split(',');
                var nw = spltAfter.Where(t => !spltBefore.Contains(t)).ToList();
                var ov = spltBefore.Where(t => !spltAfter.Contains(t)).ToList();
                var quotaData = dbManager.GetLicenseQuotaData(ruleId);
                if (quotaData.Value != null && quotaData.Value.Data != null && quotaData.Value.Data.Count > 0)
                {
                    foreach (LicenseQuotaDataRecord rec in quotaData.Value.Data)
                    {
                        if (nw.Contains(rec.SkuId, StringComparer.OrdinalIgnoreCase))
                        {
                            // An added SKU works as in DecrementLicenseQuotaInt: Assigned goes up
                            // and Free goes down, floored at zero.
                            rec.Assigned++;
                            if (rec.Free > 0)
                            {
                                rec.Free--;
                            }
                        }
                        if (ov.Contains(rec.SkuId, StringComparer.OrdinalIgnoreCase))
                        {
                            // For a removed SKU, Assigned never drops below zero. Free rises only
                            // if Quota minus the new Assigned is still positive. For example,
                            // Quota 5, Assigned 5, Free 0 becomes Assigned 4 and Free 1.
                            if (rec.Assigned >= 1)
                            {
                                rec.Assigned--;
                            }
                            if (rec.Quota - rec.Assigned > 0)
                            {
                                rec.Free++;
                            }
                        }
                    }
                    dbManager.UpdateLicenseQuota(ruleId, quotaData.Value, DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "ChangeLicenseQuotaInt>>");
            }
        }
        /// <summary>
        /// Turns PowerShell input into Guid lists and asks the database to remove records for
        /// deleted objects, passing recovered ids separately. Each recoveredIds element must be a
        /// PSObject wrapping a string id. Values of removedObjects must be arrays of ids, and their
        /// keys are ignored. A malformed id or an unexpected element type stops the call before the
        /// database step and returns only an Error entry.
        /// </summary>
        public Hashtable RemoveRecordsForDeletedVaObjects(Hashtable removedObjects, int period, Array recoveredIds)
        {
            Hashtable result = new Hashtable();
            try
            {
                if (_dbManager != null)
                {
                    List<Guid> lstRemovedObjectsIds = new List<Guid>();
                    List<Guid> lstRecoveredObjectsIds = new List<Guid>();

                    if (recoveredIds != null)
                    {
                        foreach (object x in recoveredIds)
                        {
                            var key = ((PSObject)x).BaseObject as string;
                            if (!String.IsNullOrWhiteSpace(key))
                            {
                                lstRecoveredObjectsIds.Add(Guid.Parse(key));
                            }
                        }
                    }

                    foreach (DictionaryEntry x in removedObjects)
                    {
                        Array arr_objectsObjectIds = x.Value as Array;
                        if (arr_objectsObjectIds != null && arr_objectsObjectIds.Length > 0)
                        {
                            foreach (object objectIdItem in arr_objectsObjectIds)
                            {
                                lstRemovedObjectsIds.Add(Guid.Parse(objectIdItem.ToString()));
                            }
                        }
                    }
                    // ObjectsCount holds whatever the database call returns. When _dbManager is
                    // null, the returned Hashtable is empty.
                    result["ObjectsCount"] = _dbManager.RemoveRecordsForDeletedVaObjects(lstRemovedObjectsIds, period, lstRecoveredObjectsIds);
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "RemoveRecordsForDeletedVaObjects<<: {0}");
                result["Error"] = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Returns an empty dictionary without a database manager. Otherwise the database result is
        /// returned as is, and its count is traced.
        /// </summary>
        public Dictionary<string, List<string>> GetVAObjectsIds(VaSystemEnum targetSystem)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetVAObjectsIds>>");
            var result = new Dictionary<string, List<string>>();
            if (_dbManager != null)
            {
                result = _dbManager.GetVAObjectsIds(targetSystem);
            }
            PolicyManagerWindowsService.GetLog().Trace("GetVAObjectsIds<<: {0}", result.Count);
            return result;
        }
        /// <summary>
        /// Same pattern as GetVAObjectsIds, for ids marked to delete.
        /// </summary>
        public HashSet<string> GetVAObjectsMarkedToDeleteIds()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetVAObjectsMarkedToDeleteIds>>");
            var result = new HashSet<string>();
            if (_dbManager != null)
            {
                result = _dbManager.GetVAObjectsMarkedToDeleteIds();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetVAObjectsMarkedToDeleteIds<<: {0}", result.Count);
            return result;
        }
        /// <summary>
        /// Finds a location by Id with a case-sensitive String.Compare. It falls back to
        /// UnknownMailboxLocation instead of returning null.
        /// </summary>
        public MailboxLocationItem GetMailboxCollectionItemById(string id)
        {
            
            var resulList = this.GetMailboxLocationItems().Find(r => String.Compare(r.Id, id)==0);
            if (resulList != null)
            {
                return resulList;
            }
            return UnknownMailboxLocation;
        }
        /// <summary>
        /// Chooses a mailbox location from a server name and a database name. Both are upper-cased
        /// and searched as substrings, case-sensitive, in the stored Region and Location, so only
        /// upper-case stored text can match. A single Region match is returned directly. With
        /// several matches, the first whose Location contains the database is returned, or else the
        /// first Region match. With no match, or with a blank argument, UnknownMailboxLocation is
        /// returned.
        /// </summary>
        public MailboxLocationItem GetMailboxCollectionItem(string servername, string database)
        {
            if (String.IsNullOrWhiteSpace(servername) || String.IsNullOrWhiteSpace(database))
            {
                return UnknownMailboxLocation;
            }
            string sn = servername.ToUpper();
            string db = database.ToUpper();
            var resulList = this.GetMailboxLocationItems().FindAll(r => r.Region.IndexOf(sn) != -1);
            if (resulList != null && resulList.Count > 0)
            {
                if (resulList.Count == 1)
                {
                    return resulList[0];
                }
                var res = resulList.Find(z => z.Location.IndexOf(db) != -1);
                if (res != null)
                {
                    return res;
                }

                PolicyManagerWindowsService.GetLog().Trace("GetMailboxCollectionItem [No Record]: " + servername + " | " + database);
                return resulList[0];

            }
            PolicyManagerWindowsService.GetLog().Trace("GetMailboxCollectionItem [No Record]: " + servername + " | " + database);
            return UnknownMailboxLocation;
        }

        /// <summary>
        /// Loads the location list from the embedded resource on first use and returns the same
        /// cached instance afterwards. The lock covers only this initialisation.
        /// </summary>
        public List<MailboxLocationItem> GetMailboxLocationItems()
        {
            lock (this)
            {
                if (_lstMailboxLocationItems != null)
                {
                    return _lstMailboxLocationItems;
                }
                // The empty list is cached before parsing. If the resource is missing or parsing
                // fails, an empty or partial list stays cached and is not reloaded.
                _lstMailboxLocationItems = new List<MailboxLocationItem>();
                try
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Cyverex.PolicyManager.MailboxLocations.xml"))
                    {
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                var xmlQQ = reader.ReadToEnd();
                                if (!String.IsNullOrWhiteSpace(xmlQQ))
                                {
                                    using (XmlReader xr = XmlReader.Create(new StringReader(xmlQQ)))
                                    {
                                        // Each location element yields one item from its name, id,
                                        // region, location and position attributes.
                                        // MoveToAttribute leaves the reader where it is when an
                                        // attribute is absent, so that field takes the Value of
                                        // the current position instead.
                                        while (xr.ReadToFollowing("location"))
                                        {
                                            xr.MoveToAttribute("name");
                                            var name = xr.Value;
                                            xr.MoveToAttribute("id");
                                            var id = xr.Value;
                                            xr.MoveToAttribute("region");
                                            var region = xr.Value;
                                            xr.MoveToAttribute("location");
                                            var location = xr.Value;
                                            xr.MoveToAttribute("position");
                                            var position = xr.Value;
                                            _lstMailboxLocationItems.Add(new MailboxLocationItem
                                            {
                                                Id = id,
                                                Name = name,
                                                Region = region,
                                                Location = location,
                                                Position = position
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "GetMailboxLocationItems");
                }
                return _lstMailboxLocationItems;
            }
        }
        /// <summary>
        /// Returns virtual attributes for the given object ids, keyed as the database returns them.
        /// Without a database manager, the result is an empty dictionary.
        /// </summary>
        public Dictionary<string, List<VaData>> GetVirtualAttributes(List<Guid> objectsIds)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetVirtualAttributes>>");
            Dictionary<string, List<VaData>> result = new Dictionary<string, List<VaData>>();
            if (_dbManager != null)
            {
                result = _dbManager.GetObjectVirtualAttributes(objectsIds);
            }
            PolicyManagerWindowsService.GetLog().Trace("GetVirtualAttributes<<: {0}", result.Count);
            return result;
        }

        /// <summary>
        /// Clears csvaTreatAsContainer on Office virtual-attribute objects stored under the
        /// empty-string key whose ids are not in allItems. It returns false and changes nothing
        /// when there is no database manager, when allItems is null or when allItems has five or
        /// fewer items. Otherwise it returns true, even if clearing threw and was only logged.
        /// </summary>
        public bool ValidateVAOnAzureAU(ArrayList allItems)
        {
            PolicyManagerWindowsService.GetLog().Trace("ValidateVAOnAzureAU>>");
            if (_dbManager == null || allItems == null || allItems.Count <= 5)
            {
                return false;
            }
            try
            {
                var objectsIdsToClear = new List<string>();
                var dbClrGuIds = _dbManager.GetVAObjectsIds(VaSystemEnum.Office);
                if (dbClrGuIds.Count > 0 && dbClrGuIds.ContainsKey(String.Empty))
                {
                    foreach (var dbClrGuId in dbClrGuIds[String.Empty])
                    {
                        // ArrayList.Contains uses Equals, so a stored id counts as present only if
                        // an element of allItems is equal to that id string. For example, with 6
                        // listed ids and 8 stored ids that include those 6, the other 2 are
                        // cleared.
                        if (!allItems.Contains(dbClrGuId))
                        {
                            objectsIdsToClear.Add(dbClrGuId);
                        }
                    }
                }
                if (objectsIdsToClear.Count > 0)
                {
                    _dbManager.ClearVirtualAttributes(objectsIdsToClear, new List<string> { "csvaTreatAsContainer" });
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "ValidateVAOnAzureAU");
            }
            PolicyManagerWindowsService.GetLog().Trace("ValidateVAOnAzureAU<<");
            return true;
        }
    }
}
