/*
 * Service-adoption and analytics entry points for the host: they take loosely typed Hashtables and
 * arrays and turn them into typed records for the database manager or an AnalyticsContext.
 * Contexts come from SaGetAnalyticsContext, are filled through the SaSet, SaAddCollectedData and
 * SaCollect methods, and can be stored again with SaSaveAnalyticsContext.
 * GetServiceAdoptionUsersTable unpacks a filter Hashtable into an SAQueryInfo for the database
 * user-table query, and GetSAPVFiltersList reads stored filter variables back out of matching
 * query rules. The other methods write cache rows, resolve license names and prices through
 * LicenseCache, save a domain list setting, and report installation data built from the stored
 * licenses.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Security.Cryptography;
using Cyverex.Api.Core.Contracts.Base;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Helpers;
using Cyverex.PolicyManager.Licenses;
using Cyverex.PolicyManager.Model;
using Cyverex.PolicyManager.Policy;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager
{
    partial class CPSHost : PSHost
    {
        /// <summary>
        /// Builds installation metadata from the stored licenses, settings and server id, or from
        /// an explicit key in lKey, and sends it through SendInstallationData.Update. Everything
        /// after the telemetry flush runs inside one try, so any failure is logged and never thrown
        /// to the caller.
        /// </summary>
        public static void UpdateSFLeadS(DbManager dbManager, RuleManager ruleManager, string meta, string lKey = null)
        {
            // The telemetry flush runs first and sits outside the try, so an exception from it
            // reaches the caller instead of the log.
            ruleManager?.TelemetryManager?.ForceSendTelemetry();
            
            try
            {
                // Every collected value starts empty, so a missing database, settings row or
                // license still produces a complete report, with empty strings in those fields.
                var wasLicensed = false;
                var systemEnvironment = new SystemEnvironment();
                var licKey = string.Empty;
                var email = string.Empty;
                var customerId = string.Empty;
                var companyName = string.Empty;
                if (dbManager != null)
                {
                    var liData = dbManager.GetLicensesData();
                    var pmSettings = dbManager.GetSettings(false);
                    // The notification address from settings is only a fallback; a ContactEmail
                    // parameter on a full license overwrites it below.
                    if (pmSettings != null && !string.IsNullOrWhiteSpace(pmSettings.SmtpNotify))
                    {
                        email = pmSettings.SmtpNotify;
                    }

                    // Only the first license whose type is FullKeyTimeLimited or FullKeyUnlimited
                    // is used, because every path inside this branch ends in break; trial and
                    // other license types are passed over.
                    foreach (var lic in liData)
                    {
                        if (lic.Value != null && (lic.Value.LicType == LicenseType.FullKeyTimeLimited ||
                                                  lic.Value.LicType == LicenseType.FullKeyUnlimited))
                        {
                            wasLicensed = true;
                            // The key is cut out of the license XML by its Key tag rather than
                            // read from a property.
                            licKey = SendInstallationData.ExtractTag(lic.Value.ToXML(), "<Key>");
                            var licData = lic.Value;
                            // A full license with no parameters still counts as licensed and
                            // supplies its key, but contact email, company and customer id keep
                            // their earlier values.
                            if (licData?.Params == null || licData.Params.Length == 0) break;
                            var contactEmail = licData.Params.ToList().Find(z => z.Key == "ContactEmail");
                            if (contactEmail != null && !string.IsNullOrWhiteSpace(contactEmail.Value))
                            {
                                email = contactEmail.Value;
                            }

                            var company = licData.Params.ToList().Find(z => z.Key == "Company");
                            if (company != null && !string.IsNullOrWhiteSpace(company.Value))
                            {
                                companyName = company.Value;
                            }

                            var liCustomerId = licData.Params.ToList().Find(z => z.Key == "CustomerID");
                            // A missing or blank CustomerID leaves customerId empty but keeps the
                            // email and company already taken from this license.
                            if (liCustomerId == null || string.IsNullOrWhiteSpace(liCustomerId.Value)) break;
                            customerId = liCustomerId.Value;
                            break;
                        }
                    }

                    // The stored server id, when present, replaces the SystemEnvironment default
                    // so the report names this server.
                    var serverId = dbManager.GetServerId();
                    if (serverId != null)
                    {
                        systemEnvironment.SystemId = serverId;
                    }
                }

                // An explicit key overrides any stored key and marks the report as licensed, even
                // when dbManager is null and nothing was read.
                if (!string.IsNullOrWhiteSpace(lKey))
                {
                    wasLicensed = true;
                    licKey = lKey;
                }

                // The flag selects both labels: licensed gives "InstallKey" with "LICENSE-KEY",
                // otherwise "Install" with "TRIAL-ADMIN". Short is meta cut to at most 255
                // characters, so a 300-character meta keeps its first 255 and a 40-character one
                // is sent whole.
                SendInstallationData.Update(systemEnvironment, wasLicensed ? "InstallKey" : "Install",
                    wasLicensed ? "LICENSE-KEY" : "TRIAL-ADMIN",
                    new LicenseContacts() {Company = companyName, Email = email},
                    new MetaDataHolder()
                    {
                        Key = licKey, 
                        Short = meta.Substring(0, Math.Min(meta.Length, 255)),
                        Full = GetMData(systemEnvironment, customerId),
                    });
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error(ex, "UpdateSFLeadS");
            }
        }

        /// <summary>
        /// Stores one string as Data1 of a cache record for the given rule and series, stamped with
        /// local time from DateTime.Now.
        /// </summary>
        public void UpdateSACacheTable(Guid ruleId, int seriesId, string strData)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpdateSACacheTable>>");
            _dbManager.UpdateSACacheTable(seriesId: seriesId,
                ruleId: ruleId,
                cacheData: new CaheDataRecord() {Data1 = strData},
                DateTime.Now);
            PolicyManagerWindowsService.GetLog().Trace("UpdateSACacheTable<<");
        }

        /// <summary>
        /// Serializes the Hashtable to JSON and keeps it as series 1 of the license-optimization
        /// rule's cache; a null table returns without writing anything.
        /// </summary>
        public void SetLicenseOptimizationDashboardData(Hashtable cacheData)
        {
            PolicyManagerWindowsService.GetLog().Trace("SetLicenseOptimization>>");
            if (cacheData == null)
            {
                return; // Not assigned
            }

            _dbManager.UpdateSACacheTable(seriesId: 1, SharedGuids.LicenseOptimizationRuleId,
                new CaheDataRecord() {Data1 = JsonConvert.SerializeObject(cacheData) }, DateTime.Now);
            PolicyManagerWindowsService.GetLog().Trace("SetLicenseOptimization<<");
        }

        public Hashtable GetSAPVFiltersList()
        {
            PolicyManagerWindowsService.GetLog().Trace("CalculateSAPV>>");
            var searchGuid = SharedGuids.ServiceAdoptionRuleId;
            // Matches the service-adoption rule itself and every rule whose SourceTemplateRuleId
            // points at it. No match returns null rather than an empty Hashtable, so callers must
            // handle null.
            var queryRuleList = _dbManager.GetRulesObj().Where(r => r.RuleId == searchGuid || r.SourceTemplateRuleId == searchGuid).ToList();
            if (queryRuleList.Count == 0) return null;
            var result = new Hashtable();
            // The foreach casts each matched rule to PSQueryPolicyRule, so a matching rule of
            // another type throws InvalidCastException here.
            foreach (PSQueryPolicyRule policyRule in queryRuleList)
            {
                var queryFilter = string.Empty;
                var queryInitialize = string.Empty;
                var accountAge = string.Empty;
                // A rule without variables still gets an entry, with all three values as empty
                // strings.
                if (policyRule.QueryVarVals != null && policyRule.QueryVarVals.Count > 0)
                {
                    var qVariableSqlVal = policyRule.QueryVarVals.Find(x => x.Id == "FormSASQLFilter");
                    if (qVariableSqlVal != null)
                    {
                        queryFilter = qVariableSqlVal.Val;
                    }

                    var qVariableInitVal = policyRule.QueryVarVals.Find(x => x.Id == "FormInitializationScript");
                    if (qVariableInitVal != null)
                    {
                        queryInitialize = qVariableInitVal.Val;
                    }

                    var qVariableAccountAge = policyRule.QueryVarVals.Find(x => x.Id == "FormMinAccountAge");
                    if (qVariableAccountAge != null)
                    {
                        accountAge = qVariableAccountAge.Val;
                    }
                }

                var hash = new Hashtable();
                hash.Add("FormSASQLFilter", (queryFilter??string.Empty));
                hash.Add("FormMinAccountAge", (accountAge ?? string.Empty));
                // Trim strips braces and spaces only at both ends, so "{ Import-Module X }"
                // becomes "Import-Module X" while inner braces stay.
                hash.Add("FormInitializationScript", (queryInitialize ?? string.Empty).Trim(new char[]{'{', '}', ' '}));
                // Hashtable.Add throws on a duplicate key, so this depends on each matched rule
                // having a distinct RuleId.
                result.Add(policyRule.RuleId, hash);
            }

            PolicyManagerWindowsService.GetLog().Trace("CalculateSAPV<<");
            return result;
        }

        /// <summary>
        /// These lookups return null, or 0 for the price, on a null argument without touching
        /// LicenseCache; the price is always asked for the "us" region.
        /// </summary>
        public string GetLicensePlanDisplay(string s)
        {
            return s == null ? null : LicenseCache.ResolveLicenseDisplayName(s);
        }
        public string GetServicePlanDisplay(string s)
        {
            return s == null ? null : LicenseCache.ResolveServiceDisplayName(s);
        }
        
        public double GetLicensePrice(string id)
        {
            return id == null ? 0 : LicenseCache.GetPrice(id, "us");
        }
        public string GetLicensePlanShortName(string s)
        {
            return s == null ? null : LicenseCache.ResolveLicenseShortName(s);
        }
        /// <summary>
        /// AdminUnits on the loaded context is overwritten on every call with the current license
        /// quota rule definitions, so what was stored for that member is replaced.
        /// </summary>
        public AnalyticsContext SaGetAnalyticsContext()
        {
            var ctx = _dbManager.SaGetAnalyticsContext();
            ctx.AdminUnits = GetAllLicenseQuotaRulesDefinitions();
            return ctx;
        }
        public void SaSaveAnalyticsContext(AnalyticsContext context)
        {
            _dbManager.SaSaveAnalyticsContext(context);
        }
        /// <summary>
        /// Builds the license map from the cached SkusMap plus the caller's entries and hands the
        /// result to the context; when LicenseCache is null only the caller's entries are used.
        /// </summary>
        public void SaSetLicenseMap(AnalyticsContext context, Hashtable licenseMap)
        {
            if (context == null) { throw new ArgumentNullException(nameof(context)); }
            if (licenseMap == null) { throw new ArgumentNullException(nameof(licenseMap)); }

            // Combine the old values with the new values (to support the case where a license is removed.)
            var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lc = LicenseCache;
            if (lc != null)
            {
                foreach (var kvp in lc.SkusMap)
                {
                    merged[kvp.Key] = kvp.Value;
                }
            }

            foreach (var item in licenseMap.Cast<DictionaryEntry>())
            {
                // Replaces or merges with members of lc.SkusMap loaded.
                merged[item.Key.ToString()] = item.Value.ToString();
            }
            context.SetLicenseMap(merged);
        }

        /// <summary>
        /// Rebuilds licensing groups from nested Hashtables: only the values of groups are read,
        /// each needing an "id" Guid plus optional "displayName", "members" and "assignedLicenses".
        /// Entries that are not Hashtables or lack a parseable id are logged at trace level and
        /// skipped.
        /// </summary>
        public void SaSetLicensingGroups(AnalyticsContext context, Hashtable groups)
        {
            if (context == null) { throw new ArgumentNullException(nameof(context)); }
            if (groups == null) { throw new ArgumentNullException(nameof(groups)); }

            var merged = new Dictionary<Guid, SaLicensingGroup>();

            foreach (var item in groups.Cast<DictionaryEntry>())
            {
                var g = item.Value as Hashtable;
                if (g == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace($"SaSetLicensingGroupsPassed data is not Hashtable");
                    continue;
                }

                // The id variable is reused for member and sku ids further down; the group's Guid
                // is already held in uuid, so later reassignments do not change it.
                var id = g["id"]?.ToString();
                if (id == null || !Guid.TryParse(id, out Guid uuid))
                {
                    PolicyManagerWindowsService.GetLog().Trace($"SaSetLicensingGroupsUnable to parse group id: '{id}'");
                    continue;
                }

                var displayName = g["displayName"]?.ToString();

                // Walk 'Members'
                var members = new Dictionary<Guid, SaLicensingGroupMember>();
                // The lists must be sequences of objects, as an object array is; anything else,
                // including a single Hashtable, is logged and leaves the group with an empty
                // member set.
                if (!(g["members"] is IEnumerable<object> membersList))
                {
                    PolicyManagerWindowsService.GetLog().Trace($"SaSetLicensingGroupsPassed 'members' data is not Hashtable");
                }
                else
                {
                    // Only Hashtable elements with a parseable "id" become members, and a repeated
                    // id keeps the last entry.
                    foreach (var mh in membersList.OfType<Hashtable>())
                    {
                        id = mh["id"]?.ToString();
                        if (id != null && Guid.TryParse(id, out Guid muuid))
                        {
                            members[muuid] = new SaLicensingGroupMember()
                            {
                                Id = muuid,
                                UserPrincipalName = mh["UserPrincipalName"]?.ToString(),
                            };
                        }
                    }
                }

                // Walk 'AssignedLicenses'
                var assignedLicenses = new Dictionary<Guid, SaAssignedLicense>();
                if (!(g["assignedLicenses"] is IEnumerable<object> assignedLicensesList))
                {
                    PolicyManagerWindowsService.GetLog().Trace($"SaSetLicensingGroupsPassed 'assignedLicenses' data is not Hashtable");
                }
                else
                {
                    foreach (var ahash in assignedLicensesList.OfType<Hashtable>())
                    {
                        id = ahash["skuId"]?.ToString();
                        if (id != null && Guid.TryParse(id, out Guid auuid))
                        {
                            var disabledPlansList = ahash["disabledPlans"] as IEnumerable<object>;
                            // Entries that are null or not Guids are dropped, so ["<guid>", null,
                            // "x"] yields one plan; a missing or non-list "disabledPlans" gives
                            // null here, which the next line turns into an empty array.
                            Guid[] disabledPlans = disabledPlansList
                                ?.Where(plan => plan != null)
                                .Select(plan => plan == null ? null : Guid.TryParse(plan.ToString(), out Guid g2) ? (Guid?)g2 : null)
                                .Where(plan => plan.HasValue)
                                .Select(plan => plan.Value)
                                .ToArray();
                            disabledPlans = disabledPlans ?? new Guid[] { };

                            assignedLicenses[auuid] = new SaAssignedLicense()
                            {
                                SkuId = auuid,
                                DisabledPlans = disabledPlans,
                            };
                        }
                    }
                }


                var grp = new SaLicensingGroup()
                {
                    Id = uuid,
                    DisplayName = displayName,
                    Members = members,
                    AssignedLicenses = assignedLicenses,
                };
                // Keyed by Guid, so a later group with the same id replaces the earlier one before
                // the whole set goes to the context.
                merged[grp.Id] = grp;
            }
            context.SetLicensingGroup(merged);
        }

        public void SaSetOfficeUsers(AnalyticsContext context, Graph.PowerShell.Model.Resource[] users)
        {
            if (context==null) { throw new ArgumentNullException(nameof(context)); }
            context.SetOfficeUsers(users);
        }

        /// <summary>
        /// Replaces the data stored under name: the existing set is cleared first, so a null data
        /// table just empties it. Each outer entry becomes a blob whose fields come from its inner
        /// Hashtable; a value that is not a Hashtable gives an empty blob.
        /// </summary>
        public int SaAddCollectedData(AnalyticsContext context, string name, Hashtable data)
        {
            if (context == null) { throw new ArgumentNullException(nameof(context)); }
            if (name == null) { throw new ArgumentNullException(nameof(name)); }

            context.ClearAnalyticsData(name);

            // Keys ignore case, so outer keys "A" and "a" collapse into one item and the later one
            // wins.
            var items = new Dictionary<string, JsonBlobStore>(StringComparer.OrdinalIgnoreCase);
            if (data != null)
            {
                foreach (var item in data.Cast<DictionaryEntry>())
                {
                    var store = new JsonBlobStore() { Id = name };
                    if (item.Value is Hashtable fields)
                    {
                        foreach (var field in fields.Cast<DictionaryEntry>())
                        {
                            // Make sure times are passed as UTC
                            if (field.Value is DateTime dt) { store.Data[field.Key.ToString()] = dt.ToUniversalTime(); }
                            else if (field.Value is DateTimeOffset dto) { store.Data[field.Key.ToString()] = dto.UtcDateTime; }
                            else { store.Data[field.Key.ToString()] = field.Value; }
                        }
                    }
                    items[item.Key.ToString()] = store;
                }
            }

            // The count returned is whatever AddAnalyticsData reports for the merged items.
            return context.AddAnalyticsData(items);
        }

        /// <summary>
        /// Collects office users into the context under tag "1", while AD collection merges with a
        /// null tag. Errors are logged at trace level and not rethrown, so callers get no sign of
        /// failure.
        /// </summary>
        public void SaCollectOfficeUsers(AnalyticsContext context)
        {
            if (context == null) { throw new ArgumentNullException(nameof(context)); }
            try
            {
                var auc = new AdCollectUserInfo();
                var collectedObjects = auc.CollectOfficeUsersEx(context);
                context.MergeCollectedObjects(collectedObjects.Values, tag: "1");
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaCollectOfficeUsers");
            }
        }

        public void SaCollectAdUsers(AnalyticsContext context, string name, SecureString pwd, Dictionary<string, AttributeSetPerDomainContext> mapAttrsPresent=null)
        {
            if (context == null) { throw new ArgumentNullException(nameof(context)); }

            // Maps each domain controller to its domain, skipping excluded entries; when a
            // controller appears more than once the first mapping wins, and the lookup is
            // case-sensitive.
            var domains = new Dictionary<string, string>();
            var m = GetManagedDomainsMappingTable();
            if (m != null && m.Domains != null && m.Domains.Count > 0)
            {
                foreach (var md in m.Domains)
                {
                    if (!md.Exclude && !domains.ContainsKey(md.Dc))
                    {
                        domains.Add(md.Dc, md.Domain);
                    }
                }
            }

            try
            {
                var auc = new AdCollectUserInfo();
                // Both the filtered map and the full mapping table m, which may be null, are
                // passed to the collector along with the credentials; any failure is logged at
                // trace level and swallowed.
                var collectedObjects = auc.CollectAdUsersEx(context, domains,m , name, pwd, mapAttrsPresent);
                context.MergeCollectedObjects(collectedObjects.Values, tag: null);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaCollectAdUsers");
            }
        }

        /// <summary>
        /// Turns the filter Hashtable into an SAQueryInfo and runs the user-table query. Numeric
        /// keys accept either a string, parsed with int.Parse, or a boxed int; a missing or null
        /// key keeps the default. Any other value type fails the cast, and a non-numeric string
        /// makes int.Parse throw, neither caught here.
        /// </summary>
        public List<Model.SaUsageObjectInfo> GetServiceAdoptionUsersTable(Hashtable hash)
        {
            // The license check runs only when a check command is set and the service-adoption
            // rule exists as a PSQueryPolicyRule; it is given the disabled-extension status,
            // loaded modules, the rule and the two extension names.
            if (CheckLicenseIntCommand != null)
            {
            var exts = GetModules();
            var searchGuid = SharedGuids.ServiceAdoptionRuleId;
            if (_dbManager.GetRulesObj().Find(r => r.RuleId == searchGuid) is PSQueryPolicyRule queryRule)
            {
                var status = false;
                var extSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "PM.Ext.AD", "Office365Ext" };
                var allowed = _dbManager.GetExtDisabledStatus();
                CheckLicenseIntCommand.Invoke(allowed, exts, queryRule, extSet, out status, true);
            }
            }

            var compExtMap = new Dictionary<string, string>();
            // Reads extensionAttribute1 through extensionAttribute15; blank or whitespace values
            // are skipped, so only filled attributes reach the query.
            for (var i = 1; i <= 15; ++i)
            {
                var keyCode = string.Format("extensionAttribute{0}", i);
                if (hash.ContainsKey(keyCode))
                {
                    var ev = (string)hash[keyCode] ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(ev))
                    {
                        compExtMap.Add(keyCode, ev);
                    }
                }
            }

            var search = (string) hash["CyverexQuickSearch"] ?? string.Empty;
            var maxResults = 0;
            if (hash["CyverexWebMaxResults"] is string)
            {
                maxResults = int.Parse((string)hash["CyverexWebMaxResults"] ?? string.Empty);
            }
            else if (hash["CyverexWebMaxResults"] != null)
            {
                maxResults = (int)hash["CyverexWebMaxResults"];
            }

            var period = 0;
            if (hash["MinAccAge"] is string)
            {
                period = int.Parse((string)hash["MinAccAge"] ?? string.Empty);
            }
            else if (hash["MinAccAge"] != null)
            {
                period = (int)hash["MinAccAge"];
            }

            // ShowLicensed defaults to 3, while every other numeric filter defaults to 0.
            var showLicensed = 3;
            if (hash.ContainsKey("ShowLicensed"))
            {
                if (hash["ShowLicensed"] is string)
                {
                    showLicensed = int.Parse((string)hash["ShowLicensed"] ?? string.Empty);
                }
                else if (hash["ShowLicensed"] != null)
                {
                    showLicensed = (int)hash["ShowLicensed"];
                }
            }

            var managedByUpn = (string) hash["ManagerUpn"] ?? string.Empty;
            var additionalSqlFilter = (string) hash["AdditionalSQLFilter"] ?? string.Empty;
            var sourceLicenses = (string) hash["SourceLicenses"] ?? string.Empty;
            var parentOU = (string) hash["ParentOU"] ?? string.Empty;
            var adminUnit = (string) hash["AdminUnit"] ?? string.Empty;
            var optimizationModel = (string) hash["OptimizationModel"] ?? string.Empty;
            int? difficulty = -1;
            if (hash["Difficulty"] is string)
            {
                difficulty = int.Parse((string)hash["Difficulty"] ?? string.Empty);
            }
            else if (hash["Difficulty"] != null)
            {
                difficulty = (int) hash["Difficulty"];
            }

            // -1 is the "no difficulty" marker: both an absent key and an explicit -1 end up as
            // null, while "2" becomes 2.
            if (difficulty == -1)
            {
                difficulty = null;
            }

            var guidFilters = new List<Guid>();
            if (hash.ContainsKey("FilterByGuid"))
            {
                var fg = hash["FilterByGuid"];
                // Accepts a single Guid or a sequence of Guids and Guid strings, and drops
                // unparseable strings. A lone string is itself enumerable as characters, none of
                // which match, so it adds nothing; strings must come inside an array.
                if (fg is Guid)
                {
                    guidFilters.Add((Guid)fg);
                }
                else if (fg is IEnumerable)
                {
                    foreach (var g in fg as IEnumerable)
                    {
                        if (g is Guid)
                        {
                            guidFilters.Add((Guid) g);
                        }
                        else if (g is string && Guid.TryParse(g.ToString(), out Guid guid))
                        {
                            guidFilters.Add(guid);
                        }
                    }
                }
            }

            var officeGuidFilters = new List<Guid>();
            if (hash.ContainsKey("FilterByOfficeGuid"))
            {
                var fg = hash["FilterByOfficeGuid"];
                if (fg is Guid)
                {
                    officeGuidFilters.Add((Guid)fg);
                }
                else if (fg is IEnumerable)
                {
                    foreach (var g in fg as IEnumerable)
                    {
                        if (g is Guid)
                        {
                            officeGuidFilters.Add((Guid)g);
                        }
                        else if (g is string && Guid.TryParse(g.ToString(), out Guid guid))
                        {
                            officeGuidFilters.Add(guid);
                        }
                    }
                }
            }

            var department = (string) hash["Department"] ?? string.Empty;
            var office = (string) hash["Office"] ?? string.Empty;

            var userState = 0;
            if (hash["UserState"] is string)
            {
                userState = int.Parse((string) hash["UserState"] ?? string.Empty);
            }
            else if (hash["UserState"] != null)
            {
                userState = (int) hash["UserState"];
            }

            var userStatus = 0;
            if (hash["UserStatus"] is string)
            {
                userStatus = int.Parse((string)hash["UserStatus"] ?? string.Empty);
            }
            else if (hash["UserStatus"] != null)
            {
                userStatus = (int)hash["UserStatus"];
            }

            var notUsedDays = 0;
            if (hash.ContainsKey("DaysNotUsed"))
            {
                if (hash["DaysNotUsed"] is string)
                {
                    notUsedDays = int.Parse((string) hash["DaysNotUsed"] ?? string.Empty);
                }
                else if (hash["DaysNotUsed"] != null)
                {
                    notUsedDays = (int) hash["DaysNotUsed"];
                }
            }

            var inactiveService = 0;
            if (hash.ContainsKey("InactiveServices"))
            {
                if (hash["InactiveServices"] is string)
                {
                    inactiveService = int.Parse((string)hash["InactiveServices"] ?? string.Empty);
                }
                else if (hash["InactiveServices"] != null)
                {
                    inactiveService = (int)hash["InactiveServices"];
                }
            }

            var useFilter = 0;
            if (hash.ContainsKey("UseServiceFilter"))
            {
                if (hash["UseServiceFilter"] is string)
                {
                    useFilter = int.Parse((string)hash["UseServiceFilter"] ?? string.Empty);
                }
                else if (hash["UseServiceFilter"] != null)
                {
                    useFilter = (int)hash["UseServiceFilter"];
                }
            }

            var serviceExchange = 0;
            if (hash.ContainsKey("ServiceFilterExchange"))
            {
                if (hash["ServiceFilterExchange"] is string)
                {
                    serviceExchange = int.Parse((string)hash["ServiceFilterExchange"] ?? string.Empty);
                }
                else if (hash["ServiceFilterExchange"] != null)
                {
                    serviceExchange = (int)hash["ServiceFilterExchange"];
                }
            }

            var serviceSkype = 0;
            if (hash.ContainsKey("ServiceFilterSkype"))
            {
                if (hash["ServiceFilterSkype"] is string)
                {
                    serviceSkype = int.Parse((string)hash["ServiceFilterSkype"] ?? string.Empty);
                }
                else if (hash["ServiceFilterSkype"] != null)
                {
                    serviceSkype = (int)hash["ServiceFilterSkype"];
                }
            }

            var serviceSharepoint = 0;
            if (hash.ContainsKey("ServiceFilterSharepoint"))
            {
                if (hash["ServiceFilterSharepoint"] is string)
                {
                    serviceSharepoint = int.Parse((string)hash["ServiceFilterSharepoint"] ?? string.Empty);
                }
                else if (hash["ServiceFilterSharepoint"] != null)
                {
                    serviceSharepoint = (int)hash["ServiceFilterSharepoint"];
                }
            }

            var serviceOneDrive = 0;
            if (hash.ContainsKey("ServiceFilterOneDrive"))
            {
                if (hash["ServiceFilterOneDrive"] is string)
                {
                    serviceOneDrive = int.Parse((string)hash["ServiceFilterOneDrive"] ?? string.Empty);
                }
                else if (hash["ServiceFilterOneDrive"] != null)
                {
                    serviceOneDrive = (int)hash["ServiceFilterOneDrive"];
                }
            }

            var serviceYammer = 0;
            if (hash.ContainsKey("ServiceFilterYammer"))
            {
                if (hash["ServiceFilterYammer"] is string)
                {
                    serviceYammer = int.Parse((string)hash["ServiceFilterYammer"] ?? string.Empty);
                }
                else if (hash["ServiceFilterYammer"] != null)
                {
                    serviceYammer = (int)hash["ServiceFilterYammer"];
                }
            }

            var serviceTeams = 0;
            if (hash.ContainsKey("ServiceFilterTeams"))
            {
                if (hash["ServiceFilterTeams"] is string)
                {
                    serviceTeams = int.Parse((string)hash["ServiceFilterTeams"] ?? string.Empty);
                }
                else if (hash["ServiceFilterTeams"] != null)
                {
                    serviceTeams = (int)hash["ServiceFilterTeams"];
                }
            }

            var serviceActivation = 0;
            if (hash.ContainsKey("ServiceFilterActivation"))
            {
                if (hash["ServiceFilterActivation"] is string)
                {
                    serviceActivation = int.Parse((string)hash["ServiceFilterActivation"] ?? string.Empty);
                }
                else if (hash["ServiceFilterActivation"] != null)
                {
                    serviceActivation = (int)hash["ServiceFilterActivation"];
                }
            }

            // Unlike the numeric filters, the license filter is taken as a string, with null
            // mapped to empty.
            var serviceLicense = string.Empty;
            if (hash.ContainsKey("ServiceFilterLicense"))
            {
                serviceLicense = (string)hash["ServiceFilterLicense"] ?? string.Empty;
            }

            var showActive = 0;
            if (hash.ContainsKey("ShowActive"))
            {
                if (hash["ShowActive"] is string)
                {
                    showActive = int.Parse((string)hash["ShowActive"] ?? string.Empty);
                }
                else if (hash["ShowActive"] != null)
                {
                    showActive = (int)hash["ShowActive"];
                }
            }
            

            // Empty Guid lists are passed as null rather than as empty arrays.
            var qInfo = new SAQueryInfo()
            {
                Search = search,
                MaxResults = maxResults,
                Period = period,
                ManagerUpn = managedByUpn,
                UserState = userState,
                UserStatus = userStatus,
                DaysNotUsed = notUsedDays,
                InactiveServices = inactiveService,
                ShowActive = showActive,
                Department = department,
                Office = office,
                UseServiceFilter = useFilter,
                ServiceFilterLicense =  serviceLicense,
                ServiceFilterExchange = serviceExchange,
                ServiceFilterSkype = serviceSkype,
                ServiceFilterSharepoint = serviceSharepoint,
                ServiceFilterOneDrive = serviceOneDrive,
                ServiceFilterActivation = serviceActivation,
                ServiceFilterYammer = serviceYammer,
                ServiceFilterTeams = serviceTeams,
                ShowLicensed = showLicensed,
                ExtensionAttributesMap = compExtMap,
                FilterByGuids = guidFilters.Count > 0 ? guidFilters.ToArray() : null,
                FilterByOfficeGuids = officeGuidFilters.Count > 0 ? officeGuidFilters.ToArray() : null,
                Difficulty = difficulty,
                ParentOU = parentOU,
                SourceLicenses = sourceLicenses,
                AdminUnit = adminUnit,
                OptimizationModel = optimizationModel,
                AdditionalSQLFilter = additionalSqlFilter
            };

            // Admin units are included when the key "IncludeAdminUnits" is present at all,
            // whatever its value, so even a false value turns them on.
            return _dbManager.GetServiceAdoptionUsersTable(qInfo, hash.Contains("IncludeAdminUnits"));
        }

        /// <summary>
        /// Stores the given string as one value in the internal extension settings group; nothing
        /// happens when the database manager is null.
        /// </summary>
        public void SetExchnagemanageDomains(string domainsList)
        {
            _dbManager?.SaveExtSettings(
                "CyverexInternal", 
                new List<ExtSetVal>() {new ExtSetVal() {Id = "CyverexInternal_ExchangeAPIForest", Val = domainsList}});
        }
    }
}
