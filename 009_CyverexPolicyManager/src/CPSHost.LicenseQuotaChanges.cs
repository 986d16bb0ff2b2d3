/*
 * Implements the host's license-quota, rule-lookup and series-recording operations, all working
 * against the shared _dbManager field. Rule and group lookups parse a rule id string into a Guid
 * and search the lists the database manager returns. The quota methods follow one path:
 * GetRuleModifiedLicenseQuotaXml merges web-form edits into a rule's stored quota XML,
 * SaveRuleModifiedLicenseQuotaXml writes such XML back into the rule and triggers quota
 * recalculation, and GetLicenseQuoteHtmlReport compares two versions of that XML to produce an
 * HTML change report. Two methods turn LDAP distinguished names into canonical path names, and one
 * builds the rule and scope pick lists a caller may see from its access list.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Ionic.Zip;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.ServiceProcess;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using AttrPolicyHelper = Cyverex.PolicyManager.Common.AttrPolicyHelper;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        /// <summary>
        /// Builds one series data record from a hashtable with optional keys R1 to R8, read as
        /// doubles, and I1 to I8, read as ints, then stores it under the given series id. Nothing
        /// is stored when there is no database manager or when data is null.
        /// </summary>
        public void AddSeriesRecord(int serId, Hashtable data)
        {
            try
            {
                if (_dbManager != null && data != null)
                {
                    // Any key missing from the hashtable leaves that field at its default value,
                    // so a partial hashtable still produces a record.
                    SeriesDataRecord rec = new SeriesDataRecord();
                    if (data.ContainsKey("R1"))
                    {
                        rec.DataR1 = Convert.ToDouble(data["R1"]);
                    }
                    if (data.ContainsKey("I1"))
                    {
                        rec.DataI1 = Convert.ToInt32(data["I1"]);
                    }
                    if (data.ContainsKey("R2"))
                    {
                        rec.DataR2 = Convert.ToDouble(data["R2"]);
                    }
                    if (data.ContainsKey("I2"))
                    {
                        rec.DataI2 = Convert.ToInt32(data["I2"]);
                    }
                    if (data.ContainsKey("R3"))
                    {
                        rec.DataR3 = Convert.ToDouble(data["R3"]);
                    }
                    if (data.ContainsKey("I3"))
                    {
                        rec.DataI3 = Convert.ToInt32(data["I3"]);
                    }
                    if (data.ContainsKey("R4"))
                    {
                        rec.DataR4 = Convert.ToDouble(data["R4"]);
                    }
                    if (data.ContainsKey("I4"))
                    {
                        rec.DataI4 = Convert.ToInt32(data["I4"]);
                    }
                    if (data.ContainsKey("R5"))
                    {
                        rec.DataR5 = Convert.ToDouble(data["R5"]);
                    }
                    if (data.ContainsKey("I5"))
                    {
                        rec.DataI5 = Convert.ToInt32(data["I5"]);
                    }
                    if (data.ContainsKey("R6"))
                    {
                        rec.DataR6 = Convert.ToDouble(data["R6"]);
                    }
                    if (data.ContainsKey("I6"))
                    {
                        rec.DataI6 = Convert.ToInt32(data["I6"]);
                    }
                    if (data.ContainsKey("R7"))
                    {
                        rec.DataR7 = Convert.ToDouble(data["R7"]);
                    }
                    if (data.ContainsKey("I7"))
                    {
                        rec.DataI7 = Convert.ToInt32(data["I7"]);
                    }
                    if (data.ContainsKey("R8"))
                    {
                        rec.DataR8 = Convert.ToDouble(data["R8"]);
                    }
                    if (data.ContainsKey("I8"))
                    {
                        rec.DataI8 = Convert.ToInt32(data["I8"]);
                    }
                    // The record is timestamped with local time at the moment of the call, not
                    // with any time found in the data.
                    _dbManager.AddSerriesRecord(serId, rec, DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                // A value that cannot be converted, for example "abc" under R1, throws before the
                // store call, so nothing is saved and the error is only traced.
                PolicyManagerWindowsService.GetLog().Trace(ex, "AddSeriesRecord>>");
            }
        }

        /// <summary>
        /// Converts a distinguished name to a canonical name. Example:
        /// "CN=John,OU=Sales,DC=corp,DC=com" becomes "corp.com/Sales/John", and with parent set it
        /// becomes "corp.com/Sales". A null or blank input returns an empty string.
        /// </summary>
        public static string GetCanonicalName(string dn, bool parent)
        {
            if (string.IsNullOrWhiteSpace(dn))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            // Escaped commas and equals signs are swapped for placeholders so the split on ','
            // does not break inside a value. They are restored after the result is built.
            dn = dn.Replace("\\,", "~^@^~").Replace("\\=", "^~@~^");

            string[] rdns = dn.Split(',');

            // This branch handles names written domain-first that also contain CN= or OU=. Leading
            // DC= parts are renamed to CN= so they become path segments, not DNS labels. Example:
            // "DC=com,DC=corp,OU=Sales,CN=John" yields "John/Sales/corp/com".
            if (dn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase) && (dn.IndexOf("CN=", StringComparison.OrdinalIgnoreCase) != -1 || dn.IndexOf("OU=", StringComparison.OrdinalIgnoreCase) != -1))
            {
                for (int i = 0; i < rdns.Count(); i++)
                {
                    if (!rdns[i].StartsWith("DC="))
                    {
                        break;
                    }

                    // Replaces the two-character "DC" prefix with "CN" and keeps the "=" and the
                    // value. The StartsWith check above is case-sensitive, so a lower-case "dc="
                    // stops the renaming.
                    rdns[i] = rdns[i].Remove(0, 2).Insert(0, "CN");
                }
            }

            bool dnsType = false;

            // Walks the parts from last to first. Domain labels are pushed onto the front to form
            // the DNS name, and every other part is appended as a '/' segment.
            for (int i = rdns.Length - 1; i >= 0; i--)
            {
                string rdn = rdns[i];
                if (rdn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    // Each DC label is inserted as ".label" at the front. "DC=corp,DC=com"
                    // therefore builds ".com" and then ".corp.com", which leaves one leading dot
                    // that is removed later.
                    sb.Insert(0, '.');
                    sb.Insert(1, rdn.Substring(3));
                    dnsType = true;
                }
                else
                {
                    // With parent set, the first part of the name (the object's own name) is
                    // skipped, which gives the container's path.
                    if (parent && (i == 0))
                    {
                        continue;
                    }

                    if (sb.Length > 0)
                    {
                        sb.Append('/');
                    }

                    // Assumes a two-letter attribute type followed by '='. A part shorter than
                    // three characters throws here.
                    sb.Append(rdn.Substring(3));
                }
            }

            string returnValue = sb.ToString();
            returnValue = returnValue.Replace("~^@^~", "\\,").Replace("^~@~^", "\\="); // Add back escaped ,'s
            if ((returnValue.Length > 0) && dnsType)
            {
                // Drops the leading '.' that is left over from building the domain labels.
                returnValue = returnValue.Remove(0, 1);
            }

            return returnValue;
        }

        /// <summary>
        /// Performs the same conversion as GetCanonicalName, step for step, but as an instance
        /// member of the host.
        /// </summary>
        public string PMExtAD_GetCanonicalName(string dn, bool parent)
        {
            if (string.IsNullOrWhiteSpace(dn))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            dn = dn.Replace("\\,", "~^@^~").Replace("\\=", "^~@~^");

            string[] rdns = dn.Split(',');

            if (dn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase) && (dn.IndexOf("CN=", StringComparison.OrdinalIgnoreCase) != -1 || dn.IndexOf("OU=", StringComparison.OrdinalIgnoreCase) != -1))
            {
                for (int i = 0; i < rdns.Count(); i++)
                {
                    if (!rdns[i].StartsWith("DC="))
                    {
                        break;
                    }

                    rdns[i] = rdns[i].Remove(0, 2).Insert(0, "CN");
                }
            }

            bool dnsType = false;

            for (int i = rdns.Length - 1; i >= 0; i--)
            {
                string rdn = rdns[i];
                if (rdn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Insert(0, '.');
                    sb.Insert(1, rdn.Substring(3));
                    dnsType = true;
                }
                else
                {
                    if (parent && (i == 0))
                    {
                        continue;
                    }

                    if (sb.Length > 0)
                    {
                        sb.Append('/');
                    }

                    sb.Append(rdn.Substring(3));
                }
            }

            string returnValue = sb.ToString();
            returnValue = returnValue.Replace("~^@^~", "\\,").Replace("^~@~^", "\\="); // Add back escaped ,'s
            if ((returnValue.Length > 0) && dnsType)
            {
                returnValue = returnValue.Remove(0, 1);
            }

            return returnValue;
        }

        /// <summary>
        /// Returns "FirstLabel/RuleName" when the rule has labels, or the bare name when it has
        /// none. Example: label "Europe" and name "Quota" give "Europe/Quota". An unknown rule
        /// gives an empty string.
        /// </summary>
        public string GetLicenseQuoteAdminUnitNameByRuleId(string ruleId)
        {
            // Guid.Parse throws FormatException on a malformed id. The method does not catch it,
            // so the exception reaches the caller.
            Guid fRuleId = Guid.Parse(ruleId);
            PolicyRule fRule = _dbManager.GetRulesObj().Find(x => x.RuleId == fRuleId);
            if (fRule != null)
            {
                string crlName = fRule.Name;
                if (fRule.Labels != null && fRule.Labels.Count > 0)
                {
                    crlName = fRule.Labels[0] + "/" + fRule.Name;
                }

                return crlName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps each of the three enforcement modes to its report wording. Any other value gives an
        /// empty string.
        /// </summary>
        public string LQGetBehaviorDisplayName(LicenseEnforcementQuotaModeEnum enVal)
        {
            if (enVal == LicenseEnforcementQuotaModeEnum.ReportAssigned)
            {
                return "Report assigned license only";
            }
            else if (enVal == LicenseEnforcementQuotaModeEnum.ReportAndEnforce)
            {
                return "Report and enforce quota";
            }
            else if (enVal == LicenseEnforcementQuotaModeEnum.ReportOveruse)
            {
                return "Report overuse quota";
            }

            return string.Empty;
        }

        /// <summary>
        /// Compares the old and new quota XML plan by plan and returns the report HTML as Base64 of
        /// its UTF-8 bytes. Any exception, or an empty transform result, gives an empty string.
        /// </summary>
        public string GetLicenseQuoteHtmlReport(string oldXmlCondfig, string newXmlCondfig)
        {
            try
            {
                ReportGenerator rg = new ReportGenerator();
                string xslt = rg.GetXslt("CHReportTemplate.xslt");

                //----------- xml changes
                LicenseQuotaChangeXml lcXml = new LicenseQuotaChangeXml();
                lcXml.LCHRecords = new List<LCHRecord>();
                // Despite its name, newLicQuotaSettings holds the parsed old configuration and
                // newLicQuotaSettings2 holds the new one.
                ConfigFileLicenseQuotaRootNodeSer newLicQuotaSettings = ConfigFileLicenseQuotaRootNodeSer.FromXml(oldXmlCondfig);
                ConfigFileLicenseQuotaRootNodeSer newLicQuotaSettings2 = ConfigFileLicenseQuotaRootNodeSer.FromXml(newXmlCondfig);
                if (newLicQuotaSettings != null && newLicQuotaSettings.Children == null)
                {
                    newLicQuotaSettings.Children = new List<ConfigFileLicenseQuotaNodeSer>();
                }

                if (newLicQuotaSettings2 != null && newLicQuotaSettings2.Children != null)
                {
                    // Only plans present in the new configuration are visited, so a plan that
                    // exists only in the old XML produces no report row.
                    foreach (ConfigFileLicenseQuotaNodeSer lp in newLicQuotaSettings2.Children)
                    {
                        ConfigFileLicenseQuotaNodeSer matchedOldItem = newLicQuotaSettings.Children.Find(z => z.Id == lp.Id);
                        if (matchedOldItem == null)
                        {
                            // A plan missing from the old XML is reported against baseline values:
                            // "Report assigned license only", quota 0, blank price and blank
                            // message.
                            lcXml.LCHRecords.Add(
                                new LCHRecord
                                {
                                    PlanName = GetLicensePlanDisplay(lp.Id),
                                    PlanId = lp.Id,
                                    BehaviourOld = LQGetBehaviorDisplayName(LicenseEnforcementQuotaModeEnum.ReportAssigned),
                                    BehaviourNew = LQGetBehaviorDisplayName(lp.EnforceMode),
                                    QuotaOld = 0,
                                    QuotaNew = lp.Quota,
                                    PriceOld = "",
                                    PriceNew = lp.Price.ToString("C4"),
                                    MessageOld = string.Empty,
                                    MessageNew = lp.ErrorMessage
                                });
                        }
                        else
                        {
                            // A row is added only when quota, price, mode or message differ. The
                            // message comparison is case-sensitive, and two null messages count as
                            // equal.
                            if (matchedOldItem.Quota != lp.Quota || matchedOldItem.Price != lp.Price || matchedOldItem.EnforceMode != lp.EnforceMode || string.Compare(lp.ErrorMessage, matchedOldItem.ErrorMessage) != 0)
                            {
                                lcXml.LCHRecords.Add(
                                new LCHRecord
                                {
                                    PlanName = GetLicensePlanDisplay(lp.Id),
                                    PlanId = lp.Id,
                                    BehaviourOld = LQGetBehaviorDisplayName(matchedOldItem.EnforceMode),
                                    BehaviourNew = LQGetBehaviorDisplayName(lp.EnforceMode),
                                    QuotaOld = matchedOldItem.Quota,
                                    QuotaNew = lp.Quota,
                                    PriceOld = matchedOldItem.Price.ToString("C4"),
                                    PriceNew = lp.Price.ToString("C4"),
                                    MessageOld = matchedOldItem.ErrorMessage,
                                    MessageNew = lp.ErrorMessage
                                });
                            }
                        }
                    }
                }

                // Prices are formatted with "C4", which means the current culture's currency
                // format with four decimals, so the currency symbol depends on the host's culture.
                string xmlData = lcXml.ToXml();

                if (!string.IsNullOrWhiteSpace(xmlData) && !string.IsNullOrWhiteSpace(xslt))
                {
                    string fVal = rg.TransformXML(xmlData, xslt);
                    if (!string.IsNullOrWhiteSpace(fVal))
                    {
                        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fVal));
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Replaces the FormLicenseQuota variable of a PowerShell-query rule with the supplied XML,
        /// stamps the modifier from the execution context, persists the serialized rule and
        /// recalculates its quota. It returns false when the rule, the XML or that variable is
        /// missing, or when any step throws.
        /// </summary>
        public bool SaveRuleModifiedLicenseQuotaXml(string ruleId, string quotaXml, ExecutionOperationContextInfo executionContext)
        {
            bool returnVal = false;
            try
            {
                Guid fRuleId = Guid.Parse(ruleId);
                PSQueryPolicyRule fRule = _dbManager.GetRulesObj().Find(x => x.RuleId == fRuleId) as PSQueryPolicyRule;
                if (fRule != null && !string.IsNullOrWhiteSpace(quotaXml) && fRule.QueryVarVals != null && fRule.QueryVarVals.Count > 0)
                {
                    ExtSetVal fVal = fRule.QueryVarVals.Find(z => z.Id == "FormLicenseQuota");
                    if (fVal != null)
                    {
                        // The modify stamp is set before serialization so that it is saved with
                        // the rule. Recalculation runs after the update whatever the update
                        // returned, and the method returns the update's result.
                        fVal.Val = quotaXml;

                        // set modified info
                        RulesService.SetModifyInfoInfo(fRule, executionContext);

                        // save
                        returnVal = _dbManager.UpdateRule(ruleId, fRule.ToXml(false));

                        // recalcultate quota // call this to trigger enforcement content to be recalculated (PM-3387)
                        RuleManager.RecalucalteQuota(fRule, _dbManager);
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed rule id also ends here, and the method returns false instead of
                // throwing.
                PolicyManagerWindowsService.GetLog().Error(ex, "Faild to SaveRuleModifiedLicenseQuotaXml");
            }

            return returnVal;
        }

        /// <summary>
        /// Starts from the rule's stored FormLicenseQuota XML, or from an empty disabled
        /// configuration when there is none, and applies only the arguments that are non-blank. It
        /// returns the merged XML, which is the form SaveRuleModifiedLicenseQuotaXml stores. It
        /// returns an empty string when every argument is blank or when the rule is not a
        /// PowerShell-query rule.
        /// </summary>
        public string GetRuleModifiedLicenseQuotaXml(string ruleId, string newEnabled, string quotaData, string notificationContacts)
        {
            string returnValue = string.Empty;
            Guid fRuleId = Guid.Parse(ruleId);
            PSQueryPolicyRule fRule = _dbManager.GetRulesObj().Find(x => x.RuleId == fRuleId) as PSQueryPolicyRule;
            if (fRule != null)
            {
                bool foundChanges = false;
                ExtSetVal fVal = fRule.QueryVarVals.Find(z => z.Id == "FormLicenseQuota");
                ConfigFileLicenseQuotaRootNodeSer fLicQuotaSettings = new ConfigFileLicenseQuotaRootNodeSer { NotificationContacts = null, Enabled = false, LicenseManagers = null, Children = new List<ConfigFileLicenseQuotaNodeSer>() };
                if (fVal != null && !string.IsNullOrWhiteSpace(fVal.Val))
                {
                    fLicQuotaSettings = ConfigFileLicenseQuotaRootNodeSer.FromXml(fVal.Val);
                }

                if (fLicQuotaSettings.Children == null)
                {
                    fLicQuotaSettings.Children = new List<ConfigFileLicenseQuotaNodeSer>();
                }

                if (!string.IsNullOrWhiteSpace(newEnabled))
                {
                    // Enabled is true when "True" appears anywhere in the text, ignoring case.
                    // "true" and "isTrue" give true, while "False" and "yes" give false.
                    fLicQuotaSettings.Enabled = newEnabled.IndexOf("True", StringComparison.OrdinalIgnoreCase) != -1;
                    foundChanges = true;
                }

                if (!string.IsNullOrWhiteSpace(notificationContacts))
                {
                    fLicQuotaSettings.NotificationContacts = notificationContacts.Trim();
                    foundChanges = true;
                }

                if (!string.IsNullOrWhiteSpace(quotaData))
                {
                    foundChanges = true;
                    // quotaData is a JSON array of rows, each carrying a SKU id, quota limit,
                    // price, behaviour and message.
                    List<WebLicQuotData> fRows = JsonConvert.DeserializeObject<List<WebLicQuotData>>(quotaData);
                    foreach (WebLicQuotData row in fRows)
                    {
                        // Rows match existing plans by SKU id ignoring case, so "ABC" updates a
                        // stored "abc" plan instead of adding a duplicate.
                        ConfigFileLicenseQuotaNodeSer quotRow = fLicQuotaSettings.Children.Find(o => string.Compare(o.Id, row.SkuId, StringComparison.OrdinalIgnoreCase) == 0);
                        if (quotRow != null)
                        {
                            quotRow.Quota = row.QuotaLimit;
                            quotRow.Price = row.Price;
                            quotRow.EnforceMode = row.Behaviour;
                            quotRow.ErrorMessage = row.Message;
                        }
                        else
                        {
                            // A plan that is not yet present is appended with Enabled set to false
                            // and no tag.
                            fLicQuotaSettings.Children.Add(new ConfigFileLicenseQuotaNodeSer { Id = row.SkuId, Enabled = false, EnforceMode = row.Behaviour, Quota = row.QuotaLimit, ErrorMessage = row.Message, Price = row.Price, Tag = null });
                        }
                    }

                    _ = fRows.Count;
                }

                // Without any supplied change the method returns an empty string even when stored
                // XML exists, so an empty result means there is nothing to save.
                if (foundChanges)
                {
                    returnValue = fLicQuotaSettings.ToXml();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Looks for the id among rules first and then among groups. When neither matches, the id
        /// string itself is returned as a display fallback.
        /// </summary>
        public string GetRuleNameByRuleId(string ruleId)
        {
            Guid fRuleId = Guid.Parse(ruleId);
            PolicyRule fRule = _dbManager.GetRulesObj().Find(x => x.RuleId == fRuleId);
            if (fRule != null)
            {
                return fRule.Name;
            }

            fRule = _dbManager.GetGroupsObj().Find(x => x.RuleId == fRuleId);
            if (fRule != null)
            {
                return fRule.Name;
            }

            return ruleId;
        }

        /// <summary>
        /// Builds a response with two lists of {name, value} hashtables. The rule list goes under
        /// "RuleFilter" when isRH is set and under "Report" otherwise, and the scope list goes
        /// under "Scope". The lists are added to the response before being filled, so any early
        /// return still yields both keys with empty lists.
        /// </summary>
        private Hashtable _GetRulesAndScopes(ExecutionOperationContextInfo execContext, bool isRH)
        {
            Hashtable respObj = new Hashtable();
            ArrayList ruleFilters = new ArrayList();
            ArrayList scopes = new ArrayList();
            respObj.Add(isRH ? "RuleFilter" : "Report", ruleFilters);
            respObj.Add("Scope", scopes);

            // A context without an access list gets both lists empty.
            if (execContext.AccessList == null)
            {
                return respObj;
            }

            string initiatorId = execContext.InitiatorSidSer;
            // The initiator's object id is used when it is set. Otherwise the serialized SID
            // identifies the initiator.
            if (execContext.InitiatorObjectId != Guid.Empty)
            {
                initiatorId = execContext.InitiatorObjectId.ToString();
            }

            bool isGA = execContext.AccessList.RoleType.HasFlag(RoleTypeEnum.GlobalAdmin);

            List<Guid> allowedWebQueries = new List<Guid>();

            // Gathers the distinct web query ids allowed by every scope record of the access list.
            // These ids are passed to the query together with the initiator and the global-admin
            // flag.
            if (execContext.AccessList != null && execContext.AccessList.ScopeRecordsInfo != null)
            {
                foreach (AttrPolicyHelper.ScopeActionInfo sc in execContext.AccessList.ScopeRecordsInfo)
                {
                    if (sc.WebQueries != null && sc.WebQueries.Count > 0)
                    {
                        foreach (Guid wQid in sc.WebQueries)
                        {
                            if (!allowedWebQueries.Contains(wQid))
                            {
                                allowedWebQueries.Add(wQid);
                            }
                        }
                    }
                }
            }

            // Any failure in the query or in reading its result is swallowed, so the caller
            // receives whatever entries had been added up to that point.
            try
            {
                PVScopesAndRulesData fData = null;

                if (isRH)
                {
                    fData = _dbManager.GetRhPVScopesAndRules(new PVScopesAndRulesQuery() { InitiatorId = initiatorId, IsGA = isGA, AllowedWebQueries = allowedWebQueries });
                }
                else
                {
                    fData = _dbManager.GetPVScopesAndRules(new PVScopesAndRulesQuery() { InitiatorId = initiatorId, IsGA = isGA, AllowedWebQueries = allowedWebQueries });
                }

                // Each entry exposes the display text as "name" and the id as "value".
                if (fData.ScopesList != null && fData.ScopesList.Count > 0)
                {
                    foreach (ExtSetVal scp in fData.ScopesList)
                    {
                        Hashtable s = new Hashtable();
                        s.Add("name", scp.Val);
                        s.Add("value", scp.Id);
                        scopes.Add(s);
                    }
                }

                if (fData.RulesList != null && fData.RulesList.Count > 0)
                {
                    foreach (ExtSetVal scp in fData.RulesList)
                    {
                        Hashtable s = new Hashtable();
                        s.Add("name", scp.Val);
                        s.Add("value", scp.Id);
                        ruleFilters.Add(s);
                    }
                }
            }
            catch (Exception)
            {
            }

            return respObj;
        }

        /// <summary>
        /// Returns the report-filter variant, with rules under "Report".
        /// </summary>
        public Hashtable GetRulesAndScopes(ExecutionOperationContextInfo execContext)
        {
            return _GetRulesAndScopes(execContext, false);
        }

        /// <summary>
        /// Returns the variant with rules under "RuleFilter".
        /// </summary>
        public Hashtable GetRhRulesAndScopes(ExecutionOperationContextInfo execContext)
        {
            return _GetRulesAndScopes(execContext, true);
        }

        /// <summary>
        /// Prefixes the rule's first label as "Label/Name", like
        /// GetLicenseQuoteAdminUnitNameByRuleId. It searches rules only, not groups, and returns
        /// the rule id itself when nothing matches.
        /// </summary>
        public string GetRuleNameByRuleIdWithAU(string ruleId)
        {
            Guid fRuleId = Guid.Parse(ruleId);
            PolicyRule fRule = _dbManager.GetRulesObj().Find(x => x.RuleId == fRuleId);
            if (fRule != null)
            {
                string crlName = fRule.Name;
                if (fRule.Labels != null && fRule.Labels.Count > 0)
                {
                    crlName = fRule.Labels[0] + "/" + crlName;
                }

                return crlName;
            }

            return ruleId;
        }
    }
}
