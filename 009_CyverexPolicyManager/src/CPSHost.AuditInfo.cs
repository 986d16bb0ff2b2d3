/*
 * Gives the script host the lookups its scripts call for: license checks, parent admin-unit
 * lookups for a rule, work-item, report and audit queries, service adoption cache records, and
 * host or installation metadata. Most methods go through the shared _dbManager field and return an
 * empty result, null or an empty pair when it is not set. The query and delete methods share one
 * error path: on failure they call GetPublisherName, and if replication settings name a publisher
 * server, they throw a new exception naming that server; otherwise the original exception is
 * rethrown. The audit methods turn a script Hashtable into query objects, with Limit defaulting to
 * 20.
 */
namespace Cyverex.PolicyManager
{
    using Cyverex.PolicyManager.Common;
    using Cyverex.PolicyManager.Common.Misc;
    using Cyverex.PolicyManager.Common.Model;
    using Cyverex.PolicyManager.Contracts;
    using Cyverex.PolicyManager.Helpers;
    using Newtonsoft.Json;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Security.Principal;
    using System.Text;
    using System.Web;
    using System.ServiceModel.Security;

    partial class CPSHost : System.Management.Automation.Host.PSHost
    {
        /// <summary>
        /// Returns whether extension ext may run under the given license map; a license only counts
        /// when Valid is set and FreeWareMode is not. Example: with only "Daltator Administrator |
        /// On-Prem Essentials" valid, "PM.Ext.AD" returns true through the nested branch, while any
        /// extension outside that group of four falls through to the final check and returns false.
        /// </summary>
        public bool ExtensionLicensed(System.Collections.Generic.Dictionary<string, LicenseStatus> ls, string ext)
        {
            // A null license map always gives false.
            if (ls != null)
            {
                if (LicensePlanNames.ExtensionsNotIncludedIntoEnterpriseLicensePlan.Contains(ext)) // Not included in a Enterprise license plan only
                {
                    // Extensions in this group ignore Enterprise and Manage Protect Suite licenses
                    // entirely; only a license keyed by the extension's own name can grant them.
                    return ls.Where(z => z.Key == ext).Any(x => x.Value.Valid && !x.Value.FreeWareMode);
                    // Otherwise AD Administration license plan  or the Enterprise or Manage Protect Suite license present ?
                }
                else if ((!ls.ContainsKey("Cyverex Software | Administrator | Enterprise"))
                    || ((ls.ContainsKey("Cyverex Software | Administrator | Enterprise")) && !ls["Cyverex Software | Administrator | Enterprise"].Valid))
                {
                    // Reached only when there is no valid Enterprise license, and then only when
                    // there is no valid Manage Protect Suite license either.
                    if ((!ls.ContainsKey("Daltator | Manage Protect Suite"))
                        || ((ls.ContainsKey("Daltator | Manage Protect Suite")) && !ls["Daltator | Manage Protect Suite"].Valid))
                    {
                        if ((ext == "PM.Ext.AD") || (ext == "PM.Ext.AD-DG")
                            || (ext == "PM.Ext.ExchangeOnPrem") || (ext == "PM.Ext.Utils"))
                        {
                            // On-Prem Essentials grants just these four on-premises extensions;
                            // for any other extension, or if this license is missing, control
                            // falls to the general check below.
                            if (ls.Where(z => z.Key == "Daltator Administrator | On-Prem Essentials").Any(x => x.Value.Valid && !x.Value.FreeWareMode))
                            {
                                return true;
                            }
                        }
                    }
                }

                // General rule: a valid, non-freeware Enterprise, Manage Protect Suite or own-name
                // license grants the extension. An Enterprise license that is valid but in
                // freeware mode passes the earlier test yet does not count here.
                return ls.Where(z => (z.Key == "Cyverex Software | Administrator | Enterprise") || (z.Key == "Daltator | Manage Protect Suite")
                    || (z.Key == ext)).Any(x => x.Value.Valid && !x.Value.FreeWareMode); ;
            }

            return false;
        }

        /// <summary>
        /// True means no suite license is in effect and no Office 365 extension license is valid
        /// and non-freeware; an empty map therefore returns true. The map must not be null, as the
        /// LINQ calls would throw.
        /// </summary>
        public bool IsOffice365InTrialMode(System.Collections.Generic.Dictionary<string, LicenseStatus> ls)
        {
            var lsEnterpriseOrManageProtectSuiteLicenseValid = ls.Where(z => (z.Key == "Cyverex Software | Administrator | Enterprise") || 
                (z.Key == "Daltator | Manage Protect Suite")).Any(x => x.Value.Valid && !x.Value.FreeWareMode);

            // A valid suite license overrides any Office 365 trial state.
            if (lsEnterpriseOrManageProtectSuiteLicenseValid)
            {
                return false;
            }

            // Checking for Office 365 license
            var lsO365Valid =
                ls.Where(z => LicensePlanNames.Office365ExtensionNamesHelper.Contains(z.Key)).Any(x => x.Value.Valid && 
                    !x.Value.FreeWareMode);

            return !lsO365Valid;
        }

        /// <summary>
        /// Finds the parent admin unit of the rule whose id is viewID and returns it as an (Id,
        /// DisplayName) pair, or (null, null) if it cannot be resolved. viewID must be a GUID
        /// string, as Guid.Parse throws otherwise.
        /// </summary>
        public KeyValuePair<string, string> GetIfParentAUPresent(string viewID)
        {
            if (_dbManager != null)
            {
                var gSrch = Guid.Parse(viewID);
                var rule = _dbManager.GetRulesObj().Find(r => r.RuleId == gSrch);

                // Only PowerShell query rules carry form variables, so rules of any other type end
                // with the empty pair.
                if(rule != null && rule is PSQueryPolicyRule)
                {
                    var rulePS = (PSQueryPolicyRule)rule;

                    if(rulePS.QueryVarVals != null && rulePS.QueryVarVals.Count > 0)
                    {
                        var queryVar = rulePS.QueryVarVals.Find(p => p.Id == "FormAdminUnitId");

                        if ((queryVar != null) && !string.IsNullOrWhiteSpace(queryVar.Val))
                        {
                            // A value containing "GroupObjectHolder" is read as the XML of a
                            // serialized holder and parsed directly.
                            if (queryVar.Val.IndexOf("GroupObjectHolder") != -1)
                            {
                                var parentAU = GroupObjectHolder.FromXml(queryVar.Val.Trim());
                                return new KeyValuePair<string, string>(parentAU.Id, parentAU.DisplayName);
                            }
                            else if (queryVar.Val.IndexOf("$AdminUnitFormAdminUnitId") != -1)
                            {
                                if (rulePS.AdminUnitId.HasValue && (rulePS.AdminUnitId != Guid.Empty))
                                {
                                    var adminUnitRule = _dbManager.GetAdminUnitsObj().Find(
                                        f => f.AdminUnitId == rulePS.AdminUnitId.Value);

                                    if ((adminUnitRule != null) && (adminUnitRule.SettingsVals != null) && 
                                        (adminUnitRule.SettingsVals.Count > 0))
                                    {
                                        var queryVar1 = adminUnitRule.SettingsVals.Find(ss => ss.Id == "AdminUnitFormAdminUnitId");

                                        if ((queryVar1 != null) && !string.IsNullOrWhiteSpace(queryVar1.Val) &&
                                            queryVar1.Val.IndexOf("GroupObjectHolder") != -1)
                                        {
                                            var parentAU = GroupObjectHolder.FromXml(queryVar1.Val.Trim());
                                            return new KeyValuePair<string, string>(parentAU.Id, parentAU.DisplayName);
                                        }
                                    } 
                                }
                            }
                        }
                    }
                }
            }

            return new KeyValuePair<string, string> (null, null);
        }

        /// <summary>
        /// Same result shape as GetIfParentAUPresent, but it skips the rule's FormAdminUnitId
        /// variable and reads only the AdminUnitFormAdminUnitId setting of the admin unit the rule
        /// belongs to.
        /// </summary>
        public KeyValuePair<string, string> GetIfParentAUHybridPresent(string viewID)
        {
            if (_dbManager != null)
            {
                var gSrch = Guid.Parse(viewID);
                var rule = _dbManager.GetRulesObj().Find(r => r.RuleId == gSrch);

                if (rule != null && rule is PSQueryPolicyRule)
                {
                    var rulePS = (PSQueryPolicyRule)rule;

                    // A missing or empty AdminUnitId means the rule has no owning admin unit, so
                    // the empty pair is returned.
                    if (rulePS.AdminUnitId.HasValue && (rulePS.AdminUnitId != Guid.Empty))
                    {
                        var adminUnitRule = _dbManager.GetAdminUnitsObj().Find(
                            f => f.AdminUnitId == rulePS.AdminUnitId.Value);

                        if ((adminUnitRule != null) && (adminUnitRule.SettingsVals != null) &&
                            (adminUnitRule.SettingsVals.Count > 0))
                        {
                            var queryVar1 = adminUnitRule.SettingsVals.Find(ss => ss.Id == "AdminUnitFormAdminUnitId");

                            if ((queryVar1 != null) && !string.IsNullOrWhiteSpace(queryVar1.Val) &&
                                queryVar1.Val.IndexOf("GroupObjectHolder") != -1)
                            {
                                var parentAU = GroupObjectHolder.FromXml(queryVar1.Val.Trim());
                                return new KeyValuePair<string, string>(parentAU.Id, parentAU.DisplayName);
                            } 
                        }
                    }
                }
            }

            return new KeyValuePair<string, string>(null, null);
        }

        /// <summary>
        /// Sends script output to the service trace log, with a different prefix for strings,
        /// ArrayList items and other objects.
        /// </summary>
        public void WriteLogMessage(object logObject)
        {
            if (logObject is string)
            {
                PolicyManagerWindowsService.GetLog().Trace("ScriptHost>>:{0}", logObject ?? string.Empty);
            }
            else
            {
                var lst = logObject as System.Collections.ArrayList;
                // A null logObject is neither a string nor an ArrayList, so it reaches the final
                // branch and is logged as an empty string.
                if (lst != null)
                {
                    // An empty ArrayList writes nothing; otherwise each element is traced on its
                    // own line.
                    if (lst.Count > 0)
                    {
                        foreach (var item in lst)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("ScriptHost [ArrayList]>>:{0}", item.ToString());
                        }
                    }
                }
                else
                {
                    PolicyManagerWindowsService.GetLog().Trace("ScriptHost [object]>>:{0}", logObject != null ? logObject.ToString() : string.Empty);
                }
            }
        }

        /// <summary>
        /// Returns the configured server name only when this installation's replication role is
        /// Publisher and that name is not blank. Any failure is traced and swallowed, so callers
        /// inside catch blocks always get a string back.
        /// </summary>
        public string GetPublisherName()
        {
            try
            {
                if (_dbManager != null)
                {
                    var replicationSettings = _dbManager.GetReplicationSettings(false);

                    if (replicationSettings != null && !string.IsNullOrWhiteSpace(replicationSettings.ServerName) && replicationSettings.ReplicationRole == ReplicationRoleEnum.Publisher)
                    {
                        return replicationSettings.ServerName;
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetPublisherName>>");
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the matching work items, or an empty list when no database manager is set.
        /// </summary>
        public List<WorkItem> QueryWorkItems(WorkItemSearchQuery searchData)
        {
            try
            {
                if (_dbManager != null)
                {
                    return _dbManager.GetWorkItems(searchData);
                }
            }
            catch (Exception ex)
            {
                // A non-blank publisher name makes the error report that publisher as down or
                // inaccessible instead of passing on the original exception; the settings are read
                // again for the message itself.
                if (!string.IsNullOrWhiteSpace(GetPublisherName()))
                {
                    throw new Exception(
                        string.Format(
                            "Failed to query work item records. Reason: Publisher Service {0} is down or inaccessible.", 
                                GetPublisherName()));
                }
                else
                {
                    throw ex;
                }
            }


            return new List<WorkItem>();
        }

        /// <summary>
        /// Follows the same pattern as QueryWorkItems for rule report items, including the
        /// publisher-based error message.
        /// </summary>
        public List<RuleReportItem> QueryRuleReportItems(RuleReportItemSearchQuery searchData)
        {
            try
            {
                if (_dbManager != null)
                {
                    return _dbManager.GetRuleReportItems(searchData);
                }
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrWhiteSpace(GetPublisherName()))
                {
                    throw new Exception(
                        string.Format(
                            "Failed to query work item records. Reason: Publisher Service {0} is down or inaccessible.",
                                GetPublisherName()));
                }
                else
                {
                    throw ex;
                }
            }

            return new List<RuleReportItem>();
        }


        /// <summary>
        /// Unlike the other query methods, failures here are rethrown without the publisher check.
        /// </summary>
        public List<RhReportItem> QueryRHReportItems(RhItemSearchQuery searchData)
        {
            try
            {
                if (_dbManager != null)
                {
                    return _dbManager.QueryRHReportItems(searchData);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return new List<RhReportItem>();
        }

        /// <summary>
        /// Does nothing when no database manager is set; failures are reported through the
        /// publisher message in the same way as in the query methods.
        /// </summary>
        public void DeleteRuleReportItemById(long recordItemId)
        {
            try
            {
                if (_dbManager != null)
                {
                    _dbManager.DeleteRuleReportItemById(recordItemId);
                }
            }
            catch(Exception ex)
            {
                if (!string.IsNullOrWhiteSpace(GetPublisherName()))
                {
                    throw new Exception(
                        string.Format(
                            "Failed to delete item records. Reason: Publisher Service {0} is down or inaccessible.",
                                GetPublisherName()));
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Null when no database manager is set; database errors reach the caller unchanged.
        /// </summary>
        public WorkItem GetWorkItemById(long workItemId)
        {
            if (_dbManager != null)
            {
                return _dbManager.GetWorkItemById(workItemId);
            }

            return null;
        }

        /// <summary>
        /// Adds an encrypted note property named propName to each object, built from seven fields
        /// joined by "[&gt;|&lt;]" in a fixed order: the idField value, DistinguishedName, viewId,
        /// actionId, gcviewId, tag and guardianId. Example: id "42", DN "CN=x", viewId "v", others
        /// empty gives "42[&gt;|&lt;]CN=x[&gt;|&lt;]v[&gt;|&lt;][&gt;|&lt;][&gt;|&lt;][&gt;|&lt;]"
        /// before protection.
        /// </summary>
        public Collection<PSObject> AddSecurityToken(string idField,
            Collection<PSObject> inData,
            string propName = "cyverexObjId",
            string viewId = "",
            string actionId = "",
            string gcviewId = "",
            string tag = "", string guardianId = "")
        {
            // An empty collection or a blank idField returns the input untouched; otherwise the
            // same objects are changed in place and the same collection is returned.
            if ((inData.Count > 0) && !string.IsNullOrWhiteSpace(idField))
            {
                foreach (PSObject item in inData)
                {
                    // A missing id property yields an empty first field, but a property that is
                    // present is expected to hold a non-null value, since Value is converted to
                    // text directly.
                    var data = item.Properties[idField] != null ? item.Properties[idField].Value.ToString() : string.Empty;

                    var strB = new StringBuilder(data);
                    strB.Append("[>|<]");
                    strB.Append(item.Properties["DistinguishedName"] != null &&
                        item.Properties["DistinguishedName"].Value != null ?
                            item.Properties["DistinguishedName"].Value.ToString() : string.Empty);
                    strB.Append("[>|<]");
                    strB.Append(viewId ?? string.Empty);
                    strB.Append("[>|<]");
                    strB.Append(actionId ?? string.Empty);
                    strB.Append("[>|<]");
                    strB.Append(gcviewId ?? string.Empty);
                    strB.Append("[>|<]");
                    strB.Append(tag ?? string.Empty);
                    strB.Append("[>|<]");
                    strB.Append(guardianId ?? string.Empty);

                    data = strB.ToString();

                    // The field order in this string is what any reader of the token must split
                    // on, so reordering or adding fields changes the token format.
                    item.Members.Add(
                        new PSNoteProperty(propName, Cyverex.PolicyManager.Common.Misc.DataProtector.ProtectData(data)));
                }
            }

            return inData;
        }

        /// <summary>
        /// Maps a service adoption table to its display label; any table without a case here gets
        /// an empty string.
        /// </summary>
        static string GetSALabel(DbServiceAdoptionTables db)
        {
            var label = string.Empty;

            switch(db)
            {
                case DbServiceAdoptionTables.sAExchangeOnlineDb:
                    label = "Exchange Online";
                    break;
                case DbServiceAdoptionTables.sASkypeDb:
                    label = "Skype for Business";
                    break;
                case DbServiceAdoptionTables.sAOneDriveDb:
                    label = "OneDrive";
                    break;
                case DbServiceAdoptionTables.sASharepointDb:
                    label = "Sharepoint Online";
                    break;
                case DbServiceAdoptionTables.sAYammerDb:
                    label = "Yammer";
                    break;
                case DbServiceAdoptionTables.sATeamsDb:
                    label = "Teams";
                    break;
                default:
                    break;
            }

            return label;
        }

        /// <summary>
        /// Builds the per-service Hashtable with the keys Label, Total, ConsumedUnits, Active and
        /// Updated.
        /// </summary>
        Hashtable GetSAHashInfo(DbServiceAdoptionTables tbl, ServiceAdoptionInformation info, DateTime? updated)
        {
            var hash = new Hashtable();
            hash.Add("Label", GetSALabel(tbl));

            if (info.MapInfos[tbl].HasAnyRecords)
            {
                long activeUsers = info.MapInfos[tbl].ActiveUsers;

                hash.Add("Total", info.TotalUsersCount);
                // ConsumedUnits is the total user count minus the active users of this service,
                // for example 100 total and 30 active gives 70.
                hash.Add("ConsumedUnits", info.TotalUsersCount - activeUsers);
                hash.Add("Active", activeUsers);
                hash.Add("Updated", updated);
            }
            else
            {
                // This is for a case when the table does not have any record ever
                hash.Add("Total", 0);
                // A table with no records reports all counts as zero but still carries the given
                // Updated value.
                hash.Add("ConsumedUnits", 0);
                hash.Add("Active", 0);
                hash.Add("Updated", updated);
            }

            return hash;
        }

        /// <summary>
        /// Uses the injected GetModulesCommand delegate when one is set, and otherwise the rule
        /// manager, but only outside a child PowerShell session. With neither available it throws.
        /// </summary>
        public List<PmExtension> GetModules()
        {
            if(GetModulesCommand != null)
            {
                return GetModulesCommand.Invoke();
            }
            else if((_ruleManager != null) && !IsChildPsSession)
            {
                return _ruleManager.GetModules();
            }

            throw new Exception("Wrong GetModules");
        }

        /// <summary>
        /// Returns the validation error message for running the report rule ruleId with the given
        /// parameters, or an empty string when they pass or the rule cannot be found. GetModules
        /// runs first and can throw before any check.
        /// </summary>
        public string ValidateRunReportParams(Guid ruleId, List<ExtSetVal> parameters)
        {
            string validationErrorMsg = string.Empty;

            var extensions = GetModules();

            if ((_dbManager == null) || (extensions == null))
            {
                return string.Empty;
            }

            var rl = _dbManager.GetRulesObj().Find(r => r.RuleId == ruleId) as PSQueryPolicyRule;

            if (rl == null)
            {
                return string.Empty;
            }

            // A rule created from a template is validated on a copy made by an XML round trip, and
            // the copy is given the stored rule's FormOverrides when it has any.
            if (rl.SourceTemplateRuleId != Guid.Empty)
            {
                rl = PolicyRule.FromXml(rl.ToXml(false)) as PSQueryPolicyRule;

                var rlGroup = _dbManager.GetRulesObj().Find(r => r.RuleId == ruleId) as PSQueryPolicyRule;
                if ((rlGroup != null) && (rlGroup.FormOverrides != null) && (rlGroup.FormOverrides.Count > 0))
                {
                    rl.FormOverrides = rlGroup.FormOverrides;
                }
            }

            try
            {
                // Validation reports problems by throwing; only the message is kept and returned.
                RuleManager.ValidateReportsRuleParameters(extensions, rl, parameters);
            }
            catch (Exception ex)
            {
                validationErrorMsg = ex.Message;
            }

            return validationErrorMsg;
        }

        /// <summary>
        /// Maps Hashtable keys onto an AuditQueryInfo, so a key that is absent becomes a null
        /// filter. Note that the key "Ip" fills ClientIp and "CyverexQuickSearch" fills Search.
        /// </summary>
        public List<AuditInfo> GetAuditInfoTable(Hashtable hash)
        {
            long limit = 20;

            // Limit is read only when it is a string; a non-numeric string makes long.Parse throw
            // here, outside the try, so that error is not turned into the publisher message.
            if (hash["Limit"] is string)
            {
                limit = long.Parse((hash["Limit"] as string) ?? string.Empty);
            }

            try
            {
                // From and To must be DateTime values or absent; any other type throws an
                // InvalidCastException, which then goes through the publisher error path below.
                return _dbManager.GetAuditInfoTable(new AuditQueryInfo()
                {
                    Limit = limit,
                    Search = hash["CyverexQuickSearch"] as string,
                    From = (DateTime?)hash["From"],
                    To = (DateTime?)hash["To"],
                    What = hash["What"] as string,
                    Who = hash["Who"] as string,
                    ClientIp = hash["Ip"] as string,
                    Where = hash["Where"] as string,
                    Why = hash["Why"] as string,
                    Object = hash["Object"] as string
                });
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrWhiteSpace(GetPublisherName()))
                {
                    throw new Exception(
                        string.Format(
                            "Failed to query audit records. Reason: Publisher Service {0} is down or inaccessible.",
                                GetPublisherName()));
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// PMG-F-EDETAILS
        /// From the hashtable data build a database query data structure
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>
        public List<AuditInfoEx> GetAuditInfoTableEx(Hashtable hash)
        {
            // Same parsing rules as GetAuditInfoTable, including the default limit of 20 and the
            // string-only Limit.
            long limit = 20;

            if (hash["Limit"] is string)
            {
                limit = long.Parse((hash["Limit"] as string) ?? string.Empty);
            }

            try
            {
                // Compared with GetAuditInfoTable, this query has no quick search and adds the
                // ticket, object, property, operation data and report format filters.
                return _dbManager.GetAuditInfoTableEx(new AuditQueryInfoEx()
                {
                    Limit = limit,                    
                    From = (DateTime?)hash["From"],
                    To = (DateTime?)hash["To"],
                    What = hash["What"] as string,
                    Who = hash["Who"] as string,
                    ClientIp = hash["Ip"] as string,
                    Where = hash["Where"] as string,
                    Why = hash["Why"] as string,
                    WhyTicket = hash["WhyTicket"] as string,
                    ObjectName = hash["ObjectName"] as string,
                    ObjectPath = hash["ObjectPath"] as string,
                    PropertyName = hash["PropertyName"] as string,
                    PropertyNewValue = hash["PropertyNewValue"] as string,
                    PropertyOldValue = hash["PropertyOldValue"] as string,
                    OperationData = hash["OperationData"] as string,
                    ReportFormat = hash["ReportFormat"] as string
                });
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrWhiteSpace(GetPublisherName()))
                {
                    throw new Exception(
                        string.Format(
                            "Failed to query audit records. Reason: Publisher Service {0} is down or inaccessible.",
                                GetPublisherName()));
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Builds the same extended query as GetAuditInfoTableEx but runs it against the archive
        /// named by connectionStringSQL and tableSQL.
        /// </summary>
        public List<AuditInfoEx> GetAuditInfoTableExFromArchive(Hashtable hash, string connectionStringSQL, string tableSQL)
        {
            long limit = 20;

            if (hash["Limit"] is string)
            {
                limit = long.Parse((hash["Limit"] as string) ?? string.Empty);
            }

            try
            {
                return _dbManager.GetAuditInfoTableExFromArchive(new AuditQueryInfoEx()
                {
                    Limit = limit,
                    From = (DateTime?)hash["From"],
                    To = (DateTime?)hash["To"],
                    What = hash["What"] as string,
                    Who = hash["Who"] as string,
                    ClientIp = hash["Ip"] as string,
                    Where = hash["Where"] as string,
                    Why = hash["Why"] as string,
                    WhyTicket = hash["WhyTicket"] as string,
                    ObjectName = hash["ObjectName"] as string,
                    ObjectPath = hash["ObjectPath"] as string,
                    PropertyName = hash["PropertyName"] as string,
                    PropertyNewValue = hash["PropertyNewValue"] as string,
                    PropertyOldValue = hash["PropertyOldValue"] as string,
                    OperationData = hash["OperationData"] as string,
                    ReportFormat = hash["ReportFormat"] as string
                }, connectionStringSQL, tableSQL);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrWhiteSpace(GetPublisherName()))
                {
                    throw new Exception(
                        string.Format(
                            "Failed to query audit records. Reason: Publisher Service {0} is down or inaccessible.",
                                GetPublisherName()));
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// PMG-F-O365
        /// Retrives service adoption cached records from the database.
        /// </summary>
        /// <param name="seriesId"></param>
        /// <param name="ruleId">A caled rule id</param>
        /// <returns>Cached data</returns>
        public CaheDataRecord GetSACacheTable(int seriesId, Guid ruleId)
        {
            try
            {
                // The result pairs a timestamp (Key) with the record (Value); the timestamp is
                // copied onto the record so callers see when it was last updated.
                var cs = _dbManager.GetSACacheTable(seriesId, ruleId);

                if (cs.Value != null)
                {
                    cs.Value.LastUpdatedTime = cs.Key;
                    return cs.Value;
                }
            }
            catch (Exception ex)
            {
                // Failures are traced and give null, the same result as when no record exists.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetSACacheTable << $seriesId | $ruleId");
            }

            return null;
        }

        /// <summary>
        /// PMG-C-O365
        /// Service adoption PowerView filters. A sidecar implemetation to store filters table. Since the filter variables on PowerView per ruleId are temorary.
        /// </summary>
        /// <param name="inList">Filtes per ruleId</param>
        public void SetSAPVFiltersList(Hashtable inList)
        {
            // Each key must be a rule Guid, because the cast throws otherwise; a value that is not
            // a string is stored as null Data1.
            PolicyManagerWindowsService.GetLog().Trace("SetSAPVFiltersList>>");

            if (inList == null)
            {
                // A null table returns early without writing the closing trace line.
                return;
            }

            foreach (var ruleKey in inList.Keys)
            {
                var ruleId = (Guid)ruleKey;
                var vl = inList[ruleKey] as string;

                // Filters are stored under series 0 of the cache table, stamped with local time.
                _dbManager.UpdateSACacheTable(0, ruleId, new CaheDataRecord() { Data1 = vl }, DateTime.Now);
            }

            PolicyManagerWindowsService.GetLog().Trace("SetSAPVFiltersList<<");
        }

        /// <summary>
        /// Appends the machine's domain name when the host name does not already end with it, for
        /// example "srv01" in "corp.local" gives "srv01.corp.local". With no domain, EndsWith on an
        /// empty string is true, so the bare host name is returned.
        /// </summary>
        public static string GetFQDNS()
        {
            try
            {
                var strHostName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                var hostName = Dns.GetHostName();

                if (!hostName.EndsWith(strHostName))
                {
                    hostName = hostName + "." + strHostName;
                }

                return hostName;
            }
            catch
            {
                // Traditional computers may have no hostnames configured, nor the underlying networks - resulting in a
                // net.dns.SocketException with message 'No such host is known'. Therefore, it is better to catch an
                // exception here - we don not need to know the host name shall it not be available.

                // Failing to retrieve host name is not fatal
            }

            // Reached only when a lookup throws.
            return string.Empty;
        }

        /// <summary>
        /// Instance wrapper around the static GetFQDNS.
        /// </summary>
        public string GetFQDN()
        {
            return CPSHost.GetFQDNS();
        }

        /// <summary>
        /// Serializes server and installation metadata as an indented JSON array of two holder
        /// objects, "Server" and "Installation", leaving out null values.
        /// </summary>
        public static string GetMData(SystemEnvironment sysEnv, string customerID)
        {
            DateTime? dateCreated = null;

            try
            {
                // The creation time is read from the directory holding the executing assembly,
                // with backslashes trimmed from both ends of the path; any failure leaves it
                // unset.
                var dir = new FileInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                    .Trim('\\'));

                if (dir != null)
                {
                    dateCreated = dir.CreationTimeUtc;
                }
            }
            catch (Exception)
            {
            }

            string prodVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

            var gObjects = new List<GraphObject>();

            var server = new GraphObject();
            server.Set("Name", sysEnv.HostName, false);
            // The IP is written as the literal text "{requestip}", not as a resolved address.
            server.Set("IP", "{requestip}", false);
            server.Set("ProductVersion", prodVer.ToString(), false);

            var serverHolder = new GraphObject();
            serverHolder.Set("Server", server, false);
            gObjects.Add(serverHolder);

            var installation = new GraphObject();
            // Falls back to the current UTC time when the creation time could not be read;
            // timestamps use an ISO 8601 form with milliseconds and a Z suffix.
            installation.Set("Created", dateCreated.HasValue ? dateCreated.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") : DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), false);
            installation.Set("Changed", DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"), false);
            installation.Set(GuardianIdAttribute, sysEnv.GetToken(), false);
            installation.Set("SystemId", sysEnv.SystemId, false);
            installation.Set("CustomerID", customerID, false);

            var installationHolder = new GraphObject();
            installationHolder.Set("Installation", installation, false);
            gObjects.Add(installationHolder);


            return JsonConvert.SerializeObject(gObjects.Where(item => item != null).ToArray(), Formatting.Indented, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Passes the metadata to the static UpdateSFLeadS with this host's database and rule
        /// managers and an empty string as the last argument.
        /// </summary>
        public void UpdateSFLead(string meta)
        {
            UpdateSFLeadS(_dbManager, _ruleManager, meta, String.Empty);
        }
    }
}
