/*
 * Merges an incoming forest-and-domain description into the managed-domains settings already held
 * by the database manager and saves the result as XML under the "PM.Ext.AD" settings group.
 * UpdateManagedDomainsMappingTable can also import and then drop older AD settings, and it derives
 * admin-scope DNs from the default domain. AddNewManagedDomainsMappingTable repeats the same merge
 * without those extra steps. The remaining methods are thin wrappers over the shared _dbManager
 * for work items, rule reports and change history, plus helpers for audit JSON, rule notification
 * XML, the host error stream and license mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Interfaces;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Helpers;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : System.Management.Automation.Host.PSHost
    {
        /// <summary>
        /// Returns the merged node that was saved, or rootNode untouched when there is no database
        /// manager or no input. The order is: normalise Exchange options, merge into the stored
        /// settings, optionally import legacy settings, then save. When
        /// usePreviousCredentialSettings is true, the legacy import and the scope-DN settings are
        /// both skipped. tag is only written to the trace log.
        /// </summary>
        public ManagedDomainsRootNode UpdateManagedDomainsMappingTable(ManagedDomainsRootNode rootNode, bool usePreviousCredentialSettings, string tag)
        {
            PolicyManagerWindowsService.GetLog().Trace(string.Format("UpdateManagedDomainsMappingTable>>{0} | {1}", usePreviousCredentialSettings, tag));

            // With no database manager nothing can be read or saved, so the input is handed back
            // as is. A null rootNode is also returned as null.
            if (_dbManager == null || rootNode == null)
            {
                return rootNode;
            }

            var resultRootNode = rootNode;

            if (rootNode != null && rootNode.Forests != null && rootNode.Forests.Count > 0)
            {
                foreach (var fr in rootNode.Forests)
                {
                    // Normalises the incoming forests before the merge, so a forest added as new
                    // is stored with Disabled rather than NotSet. Forests that match a stored one
                    // keep the stored ExchangeMgmt, because the merge below never copies this
                    // field.
                    if (fr.ExchangeMgmt == ManagedForestsOptions.NotSet)
                    {
                        fr.ExchangeMgmt = ManagedForestsOptions.Disabled;
                    }
                }
            }

            //Update managed domains cache in database
            var currentManDom = GetCurrentManagedDomainSettings(_dbManager);

            PolicyManagerWindowsService.GetLog().Trace(string.Format("(currentManDom != null):{0}", currentManDom != null));

            // When nothing is stored yet, resultRootNode stays the incoming node and is saved
            // exactly as given. When settings are stored, the incoming data is merged into them
            // instead.
            if (currentManDom != null)
            {
                resultRootNode = currentManDom;

                if (rootNode.Forests != null && rootNode.Forests.Count > 0)
                {
                    if (resultRootNode.Forests == null)
                    {
                        resultRootNode.Forests = new List<ManagedForest>();
                    }

                    foreach (var forest in rootNode.Forests)
                    {
                        // Forests are matched by name, ignoring case. A forest with no match is
                        // added by reference. A later incoming forest with the same name then
                        // merges into that added object rather than being added twice.
                        if (forest != null && !string.IsNullOrWhiteSpace(forest.Forest))
                        {
                            var fndForest = resultRootNode.Forests.Find(delegate(ManagedForest f)
                            {
                                return string.Compare(f.Forest, forest.Forest, StringComparison.OrdinalIgnoreCase) == 0;
                            });

                            if (fndForest == null)
                            {
                                resultRootNode.Forests.Add(forest);
                                continue;
                            }
                            else
                            {
                                // A blank incoming RootDomain never clears the stored one. Only a
                                // non-blank value that differs replaces it.
                                if (!string.IsNullOrWhiteSpace(forest.RootDomain))
                                {
                                    if (forest.RootDomain != fndForest.RootDomain)
                                    {
                                        fndForest.RootDomain = forest.RootDomain;
                                    }
                                }

                                // Global catalogs are merged as a case-insensitive union. For
                                // example, stored [gc1] plus incoming [GC1, gc2] gives [gc1, gc2].
                                // Blank entries are dropped.
                                if (forest.GlobalCatalogs != null && forest.GlobalCatalogs.Count > 0)
                                {
                                    if (fndForest.GlobalCatalogs == null)
                                    {
                                        fndForest.GlobalCatalogs = new List<string>();
                                    }

                                    foreach (var gcsrv in forest.GlobalCatalogs)
                                    {
                                        if (!string.IsNullOrWhiteSpace(gcsrv) && !fndForest.GlobalCatalogs.Contains(gcsrv, StringComparer.OrdinalIgnoreCase))
                                        {
                                            fndForest.GlobalCatalogs.Add(gcsrv);
                                        }
                                    }
                                }

                                // Unlike the global catalogs, the UPN suffixes are not merged. The
                                // stored list is replaced by the incoming non-blank suffixes, with
                                // case-insensitive duplicates removed. An empty or null incoming
                                // list leaves the stored suffixes alone.
                                if (forest.UPNSuffixes != null && forest.UPNSuffixes.Count > 0)
                                {
                                    fndForest.UPNSuffixes = new List<string>();

                                    foreach (var sfx in forest.UPNSuffixes)
                                    {
                                        if (!string.IsNullOrWhiteSpace(sfx) && !fndForest.UPNSuffixes.Contains(sfx, StringComparer.OrdinalIgnoreCase))
                                        {
                                            fndForest.UPNSuffixes.Add(sfx);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (rootNode.Domains != null && rootNode.Domains.Count > 0)
                {
                    if (resultRootNode.Domains == null)
                    {
                        resultRootNode.Domains = new List<ManagedDomain>();
                    }

                    foreach (var domain in rootNode.Domains)
                    {
                        // Domains are matched by name, ignoring case, the same way forests are. A
                        // domain with no match is added whole. For a matched domain only
                        // ParentDomain is taken from the input, and only when it is not blank.
                        if (domain != null && !string.IsNullOrWhiteSpace(domain.Domain))
                        {
                            var fndDomain = resultRootNode.Domains.Find(delegate(ManagedDomain f) { return string.Compare(f.Domain, domain.Domain, StringComparison.OrdinalIgnoreCase) == 0; });

                            if (fndDomain == null)
                            {
                                resultRootNode.Domains.Add(domain);
                                continue;
                            }
                            else
                            {
                                if (!string.IsNullOrWhiteSpace(domain.ParentDomain))
                                {
                                    if (domain.ParentDomain != fndDomain.ParentDomain)
                                    {
                                        fndDomain.ParentDomain = domain.ParentDomain;
                                    }
                                }
                            }
                        }
                    }
                }

                // Ensures at most one default domain remains once the local forest is known. The
                // one kept is the first default domain whose Forest equals the local forest's
                // name, compared case-sensitively. If no such domain exists, the lookup gives null
                // and every domain loses IsDefault.
                if (resultRootNode.Forests != null && resultRootNode.Domains != null)
                {
                    var lclForest =
                        resultRootNode.Forests.Find(x => x.IsLocalForest);
                    if (lclForest != null)
                    {
                        var lclForestDefDomain = resultRootNode.Domains.Find(fd => fd.IsDefault && fd.Forest == lclForest.Forest);

                        foreach (var drow in resultRootNode.Domains)
                        {
                            if (drow != lclForestDefDomain)
                            {
                                if (drow.IsDefault)
                                {
                                    drow.IsDefault = false;
                                }
                            }
                        }
                    }
                }
            }

            //import legacy settings

            try
            {
                // The legacy import only runs when fresh credential settings are wanted. Any
                // exception inside it is caught below and only traced, so the save further down
                // still happens. In that case the node keeps whatever changes were applied before
                // the failure, and the legacy settings are not dropped.
                if (!usePreviousCredentialSettings)
                {
                    var settings = _dbManager.GetExtSettings("PM.Ext.AD");

                    if (settings != null)
                    {
                        var cfgFileName = settings.Find(s => s.Id == "AD_DomainToDC");
                        var cfgFileNameTrusted = settings.Find(s => s.Id == "AD_DomainToDCTrusted");

                        var sAD_DefaultDN = settings.Find(s => s.Id == "AD_DefaultDN");
                        var sAD_DefaultGCServer = settings.Find(s => s.Id == "AD_DefaultGCServer");
                        var sAD_DefaultDomain = settings.Find(s => s.Id == "AD_DefaultDomain");

                        // The presence of the AD_DomainToDC entry is what triggers the import.
                        // Without it, none of the other legacy values are applied, not even when
                        // the trusted table or the default values exist.
                        if (cfgFileName != null)
                        {
                            //change settings

                            if (sAD_DefaultGCServer != null && !string.IsNullOrWhiteSpace(sAD_DefaultGCServer.Val))
                            {
                                // The legacy default GC server and default suffix are applied only
                                // to the forest flagged IsLocalForest. They are ignored when no
                                // such forest exists.
                                if (resultRootNode.Forests != null && resultRootNode.Forests.Count > 0)
                                {
                                    var fndForest = resultRootNode.Forests.Find(z => z.IsLocalForest);

                                    if (fndForest != null)
                                    {
                                        fndForest.GCServer = sAD_DefaultGCServer.Val;
                                    }
                                }
                            }

                            if (sAD_DefaultDomain != null && !string.IsNullOrWhiteSpace(sAD_DefaultDomain.Val))
                            {
                                if (resultRootNode.Forests != null && resultRootNode.Forests.Count > 0)
                                {
                                    var fndForest = resultRootNode.Forests.Find(z => z.IsLocalForest);

                                    if (fndForest != null)
                                    {
                                        fndForest.DefaultSuffix = sAD_DefaultDomain.Val;
                                    }
                                }
                            }

                            // The legacy default DN becomes the single default domain, but only if
                            // it names a domain that is present. This runs after the local-forest
                            // reset above, so it can leave the default on a domain outside the
                            // local forest.
                            if (sAD_DefaultDN != null && !string.IsNullOrWhiteSpace(sAD_DefaultDN.Val))
                            {
                                if (resultRootNode.Domains != null && resultRootNode.Domains.Count > 0)
                                {
                                    if (resultRootNode.Domains.Any(z => string.Compare(z.Domain, sAD_DefaultDN.Val, StringComparison.OrdinalIgnoreCase) == 0))
                                    {
                                        //clear 
                                        resultRootNode.Domains.ForEach(p => p.IsDefault = false);
                                        //sel
                                        resultRootNode.Domains.Find(z => string.Compare(z.Domain, sAD_DefaultDN.Val, StringComparison.OrdinalIgnoreCase) == 0).IsDefault = true;
                                    }

                                }
                            }

                            if (cfgFileName != null || cfgFileNameTrusted != null)
                            {
                                if (cfgFileName != null && !string.IsNullOrWhiteSpace(cfgFileName.Val))
                                {
                                    var legacyRoot = DomainToDCControlRootNode.FromXml(cfgFileName.Val);
                                    if (legacyRoot.Children != null && legacyRoot.Children.Count > 0)
                                    {
                                        foreach (var row in legacyRoot.Children)
                                        {
                                            // Each legacy row is matched to a managed domain
                                            // through its lowered Path, and the comparison itself
                                            // ignores case. Exclude and Credential are always
                                            // copied, even when the row's Credential is null. Dc
                                            // is copied only when it is not blank. Rows with no
                                            // matching domain are skipped.
                                            var domainDN = row.Path.ToLower();
                                            if (!string.IsNullOrWhiteSpace(domainDN))
                                            {
                                                var fndDomain =
                                                    resultRootNode.Domains.Find(
                                                        z => string.Compare(z.Domain, domainDN, StringComparison.OrdinalIgnoreCase) == 0);

                                                if (fndDomain != null)
                                                {
                                                    fndDomain.Exclude = row.Exclude;                                                 
                                                    if (!string.IsNullOrWhiteSpace(row.Dc)) { fndDomain.Dc = row.Dc; }
                                                    fndDomain.Credential = row.Credential;
                                                }
                                            }                                            
                                        }
                                    }
                                }

                                // The trusted table is applied after the main table. For a domain
                                // listed in both, the trusted row's Exclude, Credential and
                                // non-blank Dc win.
                                if (cfgFileNameTrusted != null && !string.IsNullOrWhiteSpace(cfgFileNameTrusted.Val))
                                {
                                    var legacyRoot = DomainToDCControlRootNode.FromXml(cfgFileNameTrusted.Val);
                                    if (legacyRoot.Children != null && legacyRoot.Children.Count > 0)
                                    {
                                        foreach (var row in legacyRoot.Children)
                                        {
                                            var domainDN = row.Path.ToLower();
                                            if (!string.IsNullOrWhiteSpace(domainDN))
                                            {
                                                var fndDomain =
                                                    resultRootNode.Domains.Find(
                                                        z => string.Compare(z.Domain, domainDN, StringComparison.OrdinalIgnoreCase) == 0);

                                                if (fndDomain != null)
                                                {
                                                    fndDomain.Exclude = row.Exclude;
                                                    if (!string.IsNullOrWhiteSpace(row.Dc)) { fndDomain.Dc = row.Dc; }
                                                    fndDomain.Credential = row.Credential;
                                                }
                                            }
                                        }
                                    }
                                }

                            }

                            //finally drop legacy settings
                            
                            _dbManager.DropLegacyADSettings();

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateManagedDomainsMappingTable");
            }
            
            //end importing legacy settings

            //apply settings 

            List<ExtSetVal> lev = new List<ExtSetVal>() {
                new ExtSetVal(){Id="AD_ManagedDomains",Val=resultRootNode.ToXml()}
            };

            // The three scope settings are written only together with a fresh import, and only
            // when some domain is marked default. If several domains are marked default, the first
            // in list order is used. For example, Domain "DC=example,DC=com" gives the computers
            // scope "CN=Computers,DC=example,DC=com"; the two other scopes are the domain DN
            // itself.
            if (!usePreviousCredentialSettings && resultRootNode.Domains != null && resultRootNode.Domains.Count > 0)
            {
                //find default domain
                var des = resultRootNode.Domains.Find(d => d.IsDefault);

                if (des != null && !string.IsNullOrWhiteSpace(des.Domain))
                {
                    lev.Add(new ExtSetVal() { Id = "AD_WebAdminScopeDN", Val = des.Domain });
                    lev.Add(new ExtSetVal() { Id = "AD_WebAdminComputersScopeDN", Val = "CN=Computers," + des.Domain });
                    lev.Add(new ExtSetVal() { Id = "AD_WebAdminGroupsScopeDN", Val = des.Domain });
                }
            }

            // A single call saves the managed-domains XML together with any scope settings. The
            // merged node is saved even when the legacy import failed.
            _dbManager.SaveExtSettings("PM.Ext.AD", lev);

            PolicyManagerWindowsService.GetLog().Trace("UpdateManagedDomainsMappingTable<<");

            return resultRootNode;
        }

        /// <summary>
        /// Does the same merge into stored settings as UpdateManagedDomainsMappingTable and saves
        /// only the AD_ManagedDomains XML. There is no Exchange-option normalisation, no legacy
        /// import and no scope-DN update. Forests added here keep whatever ExchangeMgmt they arrive
        /// with. As in the other method, a missing database manager or null input returns rootNode
        /// unchanged.
        /// </summary>
        public ManagedDomainsRootNode AddNewManagedDomainsMappingTable (ManagedDomainsRootNode rootNode, string tag)
        {
            PolicyManagerWindowsService.GetLog().Trace("AddNewManagedDomainsMappingTable>> " + tag);

            if (_dbManager == null || rootNode == null)
            {
                return rootNode;
            }

            var resultRootNode = rootNode;

            //Update managed domains cache in database
            var currentManDom = GetCurrentManagedDomainSettings(_dbManager);

            PolicyManagerWindowsService.GetLog().Trace(string.Format("(currentManDom != null):{0}", currentManDom != null));

            if (currentManDom != null)
            {
                resultRootNode = currentManDom;

                if (rootNode.Forests != null && rootNode.Forests.Count > 0)
                {
                    if (resultRootNode.Forests == null)
                    {
                        resultRootNode.Forests = new List<ManagedForest>();
                    }

                    foreach (var forest in rootNode.Forests)
                    {
                        if (forest != null && !string.IsNullOrWhiteSpace(forest.Forest))
                        {
                            var fndForest = resultRootNode.Forests.Find(delegate (ManagedForest f)
                            {
                                return string.Compare(f.Forest, forest.Forest, StringComparison.OrdinalIgnoreCase) == 0;
                            });

                            if (fndForest == null)
                            {
                                resultRootNode.Forests.Add(forest);
                                continue;
                            }
                            else
                            {
                                if (!string.IsNullOrWhiteSpace(forest.RootDomain))
                                {
                                    if (forest.RootDomain != fndForest.RootDomain)
                                    {
                                        fndForest.RootDomain = forest.RootDomain;
                                    }
                                }

                                if (forest.GlobalCatalogs != null && forest.GlobalCatalogs.Count > 0)
                                {
                                    if (fndForest.GlobalCatalogs == null)
                                    {
                                        fndForest.GlobalCatalogs = new List<string>();
                                    }

                                    foreach (var gcsrv in forest.GlobalCatalogs)
                                    {
                                        if (!string.IsNullOrWhiteSpace(gcsrv) && !fndForest.GlobalCatalogs.Contains(gcsrv, StringComparer.OrdinalIgnoreCase))
                                        {
                                            fndForest.GlobalCatalogs.Add(gcsrv);
                                        }
                                    }
                                }

                                // As in the update method, a non-empty incoming suffix list
                                // replaces the stored one instead of being merged with it.
                                if (forest.UPNSuffixes != null && forest.UPNSuffixes.Count > 0)
                                {
                                    fndForest.UPNSuffixes = new List<string>();

                                    foreach (var sfx in forest.UPNSuffixes)
                                    {
                                        if (!string.IsNullOrWhiteSpace(sfx) && !fndForest.UPNSuffixes.Contains(sfx, StringComparer.OrdinalIgnoreCase))
                                        {
                                            fndForest.UPNSuffixes.Add(sfx);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (rootNode.Domains != null && rootNode.Domains.Count > 0)
                {
                    if (resultRootNode.Domains == null)
                    {
                        resultRootNode.Domains = new List<ManagedDomain>();
                    }

                    foreach (var domain in rootNode.Domains)
                    {
                        if (domain != null && !string.IsNullOrWhiteSpace(domain.Domain))
                        {
                            var fndDomain = resultRootNode.Domains.Find(delegate (ManagedDomain f) { return string.Compare(f.Domain, domain.Domain, StringComparison.OrdinalIgnoreCase) == 0; });

                            if (fndDomain == null)
                            {
                                resultRootNode.Domains.Add(domain);
                                continue;
                            }
                            else
                            {
                                if (!string.IsNullOrWhiteSpace(domain.ParentDomain))
                                {
                                    if (domain.ParentDomain != fndDomain.ParentDomain)
                                    {
                                        fndDomain.ParentDomain = domain.ParentDomain;
                                    }
                                }
                            }
                        }
                    }
                }

                // Only the local forest's first default domain keeps IsDefault. When it has none,
                // all defaults are cleared.
                if (resultRootNode.Forests != null && resultRootNode.Domains != null)
                {
                    var lclForest =
                        resultRootNode.Forests.Find(x => x.IsLocalForest);
                    if (lclForest != null)
                    {
                        var lclForestDefDomain = resultRootNode.Domains.Find(fd => fd.IsDefault && fd.Forest == lclForest.Forest);

                        foreach (var drow in resultRootNode.Domains)
                        {
                            if (drow != lclForestDefDomain)
                            {
                                if (drow.IsDefault)
                                {
                                    drow.IsDefault = false;
                                }
                            }
                        }
                    }
                }
            }

            List<ExtSetVal> lev = new List<ExtSetVal>() {
                new ExtSetVal(){Id="AD_ManagedDomains",Val=resultRootNode.ToXml()}
            };

            _dbManager.SaveExtSettings("PM.Ext.AD", lev);

            PolicyManagerWindowsService.GetLog().Trace("AddNewManagedDomainsMappingTable<<");

            return resultRootNode;
        }

        /// <summary>
        /// Passes straight through to the database manager.
        /// </summary>
        public List<ExtSetValTag> GetWorkItemState()
        {
            return _dbManager.GetWorkItemState();
        }

        public bool UpdateWorkItem(long workItemId, long newState, string lastUpdatedByPerson, string lastUpdatedByRule, string lastUpdateComment)
        {
            return _dbManager.UpdateWorkItem(workItemId, newState, lastUpdatedByPerson, lastUpdatedByRule, lastUpdateComment);
        }

        public void UpdateWorkItemPayload(long workItemId, string payload)
        {
            _dbManager.UpdateWorkItemPayload(workItemId, payload);
        }

        public List<ExtSetVal> GetWorkItemType()
        {
            return _dbManager.GetWorkItemType();
        }

        /// <summary>
        /// Returns null when the rule is not found, when it has no action values, when
        /// FormNotification is blank, or when its XML fails to parse. The parse failure is only
        /// traced. The rule is looked up by GUID among all rules returned by the database manager.
        /// </summary>
        public WorkItemNotificationConfig GetRuleNotificationConfiguration(string ruleId)
        {
            WorkItemNotificationConfig result = null;

            PolicyManagerWindowsService.GetLog().Trace("GetRuleNotificationConfiguration>>");

            // Guid.Parse sits outside the try block, so a ruleId that is not a valid GUID throws
            // to the caller instead of returning null.
            var id = System.Guid.Parse(ruleId);

            var fndRule = _dbManager.GetRulesObj().Find(x => x.RuleId == id);

            if (fndRule == null)
            {
                PolicyManagerWindowsService.GetLog().Error("GetRuleNotificationConfiguration - fndRule == null");

                return null;
            }

            // The found rule is cast to PSQueryPolicyRule. A rule of any other type makes this
            // cast throw an InvalidCastException.
            if (((PSQueryPolicyRule)fndRule).ActionVarVals == null || ((PSQueryPolicyRule)fndRule).ActionVarVals.Count == 0)
            {
                PolicyManagerWindowsService.GetLog().Error("ActionVarVals - Empty");

                return null;
            }

            var notificationRecord = ((PSQueryPolicyRule)fndRule).ActionVarVals.Find(z => z.Id == "FormNotification");

            if (string.IsNullOrWhiteSpace(notificationRecord?.Val))
            {
                PolicyManagerWindowsService.GetLog().Error("FormNotification - Empty");

                return null;
            }

            try
            {
                result = WorkItemNotificationConfig.FromXml(notificationRecord.Val);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetRuleNotificationConfiguration<<");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRuleNotificationConfiguration<<");
            return result;
        }

        /// <summary>
        /// Returns the value from AddWorkItem, or -1 after logging an error when no database
        /// manager is set. Callers can test for -1.
        /// </summary>
        public long CreateWorkItem(WorkItem workItem)
        {
            if (_dbManager != null)
            {
                return _dbManager.AddWorkItem(workItem);
            }

            PolicyManagerWindowsService.GetLog().Error("CreateWorkItem>> _dbManager == null");

            return -1;
        }

        /// <summary>
        /// Uses the same -1 convention as CreateWorkItem when no database manager is set.
        /// </summary>
        public long CreateRuleReportItem(RuleReportItem ruleReportItem)
        {
            if (_dbManager != null)
            {
                return _dbManager.AddRuleReportItem(ruleReportItem);
            }

            PolicyManagerWindowsService.GetLog().Error("CreateRuleReportItem>> _dbManager == null");

            return -1;
        }

        /// <summary>
        /// Each object in the chain is checked first, so calling this before the host streams exist
        /// does nothing.
        /// </summary>
        public void ClearErrorStream()
        {
            if (_psHost != null && _psHost.Streams != null && _psHost.Streams.Error != null)
            {
                PolicyManagerWindowsService.GetLog().Trace("ClearErrorStream>>");
                _psHost.Streams.Error.Clear();
            }
        }

        /// <summary>
        /// Does nothing when no database manager is set.
        /// </summary>
        public void DeleteWorkItemById(long workItemId)
        {
            if (_dbManager != null)
            {
                _dbManager.DeleteWorkItemById(workItemId);
            }
        }

        public void DeleteChangeHistoryRecordsByObjectIds(List<string> ids)
        {
            if (_dbManager != null)
            {
                _dbManager.DeleteChangeHistoryRecordsByObjectIds(ids);
            }
        }

        /// <summary>
        /// Rebuilds the ExecutionAudit list of a change-history record from a JSON array and saves
        /// it. Nothing is saved when changeHistoryId is null, the record is missing, the JSON holds
        /// no rows, or parsing throws. The list is reset in memory before parsing, but that reset
        /// reaches the database only through the UpdateChangeHistory call at the end.
        /// </summary>
        public void WriteAuditLog(long? changeHistoryId, string jsonAuditData)
        {
            PolicyManagerWindowsService.GetLog().Trace("WriteAuditLog>>:{0}", changeHistoryId);

            if (changeHistoryId.HasValue && _dbManager != null)
            {
                var fndRecord = _dbManager.GetChangeHistoryById(changeHistoryId.Value);

                if (fndRecord != null)
                {
                    fndRecord.ExecutionAudit = new List<OpExecutionHistory>();

                    try
                    {
                        var lst = JsonConvert.DeserializeObject<List<AuditInfoDataV1>>(jsonAuditData);

                        if (lst != null && lst.Count > 0)
                        {
                            foreach (var row in lst)
                            {
                                DateTime sDate = DateTime.Now;
                                DateTime edate = sDate;
                                var status = 0;

                                // Rows missing any of StartDate, EndDate, Status or Operation are
                                // still added. For them both times are the current local time and
                                // the status is 0. Only complete rows have their dates parsed and
                                // their status checked.
                                if (!string.IsNullOrWhiteSpace(row.StartDate) && !string.IsNullOrWhiteSpace(row.EndDate) && !string.IsNullOrWhiteSpace(row.Status) && !string.IsNullOrWhiteSpace(row.Operation))
                                {
                                    // ParseExact requires a literal T separator, exactly three
                                    // fractional digits and a trailing Z. A date in any other
                                    // shape throws, and the catch then abandons the whole batch
                                    // without saving.
                                    sDate = DateTime.ParseExact(row.StartDate, "yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                                    edate = DateTime.ParseExact(row.EndDate, "yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture); ;

                                    // The status check is case-sensitive. "Success" anywhere in
                                    // the text gives 1, and anything else stays 0. A complete row
                                    // whose status contains "Ignored" is left out entirely, even
                                    // when it also contains "Success".
                                    if (row.Status.IndexOf("Success", StringComparison.Ordinal) != -1)
                                    {
                                        status = 1;
                                    }
                                    if (row.Status.IndexOf("Ignored", StringComparison.Ordinal) != -1)
                                    {
                                        continue;
                                    }
                                }

                                fndRecord.ExecutionAudit.Add(new OpExecutionHistory() { Status = status, StartedAt = sDate, EndAt = edate, Error = row.Error, Name = row.Name, Operation = row.Operation, RuleName = row.RuleName });
                            }

                            _dbManager.UpdateChangeHistory(fndRecord);
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "WriteAuditLog>>");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when every license entry whose key does not contain "DG" is in
        /// freeware mode. The key check is case-sensitive. Because All is true on an empty
        /// sequence, a dictionary that is empty or holds only "DG" keys also returns true. A null
        /// dictionary returns false.
        /// </summary>
        public bool IsFreeLicenseMode (Dictionary<string, LicenseStatus> ls)
        {
            if (ls != null)
            {
                return ls.Where(z => !z.Key.Contains("DG")).All(x => x.Value.FreeWareMode);
            }

            return false;
        }
    }
}
