/*
 * Holds lookup tables for licenses, service plans, service options, prices and display names, and
 * answers name, price, service-option and tier queries from them. Reload first reads an optional
 * legacy names XML file into two override maps. It then opens the password-protected package in
 * the given directory, deserializes it as XmlLicense and passes it to Build. Build creates options
 * first, then plans that refer to options, then licenses that refer to both, and swaps the new
 * tables in at the end. Until a Reload succeeds the tables are empty, so the resolve methods echo
 * the id back and the getters return null, zero or empty results.
 */
namespace Cyverex.PolicyManager.Licenses
{
    using Cyverex.PolicyManager.Common;
    using Cyverex.PolicyManager.Model;

    #region Namespaces

    using Cyverex.PolicyManager.Licenses;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    #endregion

    internal sealed class LicenseCache
    {
        /// <summary>
        /// Id to name pairs from the package's legacy list; the resolve methods use it as a
        /// fallback, and Build replaces it with a new instance.
        /// </summary>
        private Dictionary<string, string> legacyDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, LicensePriceGroup> prices = new Dictionary<string, LicensePriceGroup>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, ServiceOption> rawServiceOptions = new Dictionary<string, ServiceOption>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, ServicePlan> rawServicePlans = new Dictionary<string, ServicePlan>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Licenses keyed by license id with case-insensitive keys; each license keeps its own plan
        /// and option-tier maps.
        /// </summary>
        private Dictionary<string, License> licenses = new Dictionary<string, License>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// SKU GUID string to license or plan id. Build writes into this instance instead of
        /// replacing it, so entries from earlier loads stay unless a new load overwrites the same
        /// key.
        /// </summary>
        private Dictionary<string, string> skuIdToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private List<CannotBeAssignedTogetherPlans> cannotBeAssignedTogetherPlans = new List<CannotBeAssignedTogetherPlans>();

        /// <summary>
        /// Filled from the top-level nodes of LicenseNamesXmlFilePath and checked before anything
        /// else by ResolveLicenseDisplayName; it is never cleared, only overwritten per id.
        /// </summary>
        private Dictionary<string, string> legacyFilePlansDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled from the second-level nodes of the same file and checked first by
        /// ResolveServiceDisplayName.
        /// </summary>
        private Dictionary<string, string> legacyFileServiceDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Copied from the package by Build; null until a package loads.
        /// </summary>
        private string version;

        #region Properties

        public string Version
        {
            get { return this.version; }
        }

        #endregion

        /// <summary>
        /// Must be set before Reload for the legacy names file to be read; a blank value skips that
        /// step.
        /// </summary>
        public string LicenseNamesXmlFilePath { get; set; }

        #region Methods

        /// <summary>
        /// Lookup order is legacy file name, license by id, package legacy name, license by SKU,
        /// then the id itself. For example, if "E3" has an entry in the legacy file, that name wins
        /// even when a license "E3" exists.
        /// </summary>
        public string ResolveLicenseDisplayName(string id)
        {
            if (id == null) { throw new ArgumentNullException(nameof(id)); }

            if (this.legacyFilePlansDisplayNames != null && this.legacyFilePlansDisplayNames.ContainsKey(id))
            {
                return this.legacyFilePlansDisplayNames[id];
            }

            if (this.licenses.TryGetValue(id, out License license) && license != null)
            {
                return license.DisplayName;
            }

            if (this.legacyDisplayNames.TryGetValue(id, out string displayName))
            {
                return displayName;
            }

            // A linear scan over all licenses. Guid.ToString() yields lowercase hyphenated text
            // and == is ordinal and case-sensitive, so an uppercase GUID string does not match
            // here.
            license = this.licenses.Values.FirstOrDefault(lv => lv.SkuId.ToString() == id);

            if (null != license)
            {
                return license.DisplayName;
            }

            return id;
        }

        /// <summary>
        /// Follows the same chain as ResolveLicenseDisplayName, but over service plans and the
        /// legacy file's service names.
        /// </summary>
        public string ResolveServiceDisplayName(string id)
        {
            if (id == null) { throw new ArgumentNullException(nameof(id)); }

            if (this.legacyFileServiceDisplayNames != null && this.legacyFileServiceDisplayNames.ContainsKey(id))
            {
                return this.legacyFileServiceDisplayNames[id];
            }

            if (this.rawServicePlans.TryGetValue(id, out ServicePlan ps) && ps != null)
            {
                return ps.DisplayName;
            }

            if (this.legacyDisplayNames.TryGetValue(id, out string displayName))
            {
                return displayName;
            }

            ps = this.rawServicePlans.Values.FirstOrDefault((lv) => lv.SkuId.ToString() == id);

            if (null != ps)
            {
                return ps.DisplayName;
            }

            return id;
        }

        /// <summary>
        /// Select is lazy, so each id is resolved when the result is enumerated, against whatever
        /// tables exist at that moment; a null element throws at that point.
        /// </summary>
        public IEnumerable<string> ResolveLicenseCollectionDisplayName(IEnumerable<string> ids)
        {
            if (null == ids)
            {
                return new string[] { };
            }

            return ids.Select(this.ResolveLicenseDisplayName);
        }

        /// <summary>
        /// Returns the live dictionary. Build assigns a new one, so a reference taken before a
        /// Reload keeps the old contents.
        /// </summary>
        public Dictionary<string, string> LegacyDisplayNames
        {
            get { return this.legacyDisplayNames; }
        }

        public List<CannotBeAssignedTogetherPlans> CannotBeAssignedTogetherPlans
        {
            get { return this.cannotBeAssignedTogetherPlans; }
        }

        /// <summary>
        /// Does not check the legacy file or match by SKU. A license with no ShortName falls back
        /// to its DisplayName.
        /// </summary>
        public string ResolveLicenseShortName(string id)
        {
            if (id == null) { throw new ArgumentNullException(nameof(id)); }

            if (this.licenses.TryGetValue(id, out License license) && license != null)
            {
                return license.ShortName ?? license.DisplayName;
            }

            if (this.legacyDisplayNames.TryGetValue(id, out string displayName))
            {
                return displayName;
            }

            return id;
        }

        public IEnumerable<string> ResolveLicenseCollectionShortName(IEnumerable<string> ids)
        {
            if (null == ids)
            {
                return new string[] { };
            }

            return ids.Select(this.ResolveLicenseShortName);
        }

        /// <summary>
        /// Unlike ResolveServiceDisplayName, this checks only the plan table and the package legacy
        /// names, with no legacy-file override and no SKU match.
        /// </summary>
        public string ResolveServicePlanDisplayName(string id)
        {
            if (id == null) { throw new ArgumentNullException(nameof(id)); }

            if (this.rawServicePlans.TryGetValue(id, out ServicePlan sp) && sp != null)
            {
                return sp.DisplayName;
            }

            if (this.legacyDisplayNames.TryGetValue(id, out string displayName))
            {
                return displayName;
            }

            return id;
        }

        public IEnumerable<string> ResolveServicePlanCollectionDisplayName(IEnumerable<string> ids)
        {
            if (null == ids)
            {
                return new string[] { };
            }

            return ids.Select(this.ResolveServicePlanDisplayName);
        }

        #endregion

        /// <summary>
        /// dir must not be null. The legacy names file is read before the package, so its overrides
        /// are in place even when the package fails to load.
        /// </summary>
        public void Reload(string dir)
        {
            if (dir == null) { throw new ArgumentNullException(nameof(dir)); }

            #region Migration

            if (!string.IsNullOrWhiteSpace(this.LicenseNamesXmlFilePath))
            {
                // Any exception while reading or parsing the names file is swallowed, so a missing
                // or malformed file leaves the override maps as they were and the package is still
                // loaded.
                try
                {
                    string data = File.ReadAllText(this.LicenseNamesXmlFilePath);

                    if (!string.IsNullOrWhiteSpace(data))
                    {
                        // Leading and trailing CR, LF and spaces are trimmed before parsing.
                        data = data.Trim('\r', '\n', ' ');

                        ConfigFileRootNode root = ConfigFileRootNode.FromXml(data);

                        if (root != null && root.Children != null && root.Children.Count > 0)
                        {
                            foreach (ConfigFileNode r in root.Children)
                            {
                                // Nodes with a blank Id or Name are skipped, but their children
                                // are still read.
                                if (!string.IsNullOrWhiteSpace(r.Id) && !string.IsNullOrWhiteSpace(r.Name))
                                {
                                    this.legacyFilePlansDisplayNames[r.Id] = r.Name;
                                }

                                if (r.Children != null && r.Children.Count > 0)
                                {
                                    foreach (ConfigFileNode f in r.Children)
                                    {
                                        if (!string.IsNullOrWhiteSpace(f.Id) && !string.IsNullOrWhiteSpace(f.Name))
                                        {
                                            this.legacyFileServiceDisplayNames[f.Id] = f.Name;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            #endregion

            // Only the exact package name in the top directory is searched for; subdirectories are
            // ignored.
            var files = Directory
                .EnumerateFiles(dir, "PM.SA.Data.pkg", SearchOption.TopDirectoryOnly);

            // The loop breaks after the first file whether it loads or fails, so at most one
            // package is processed per Reload.
            foreach (string file in files)
            {
                try
                {
                    if (File.Exists(file))
                    {
                        var finfo = new FileInfo(file);
                        var modifyTime = finfo.LastWriteTime;
                    }

                    // GetZStringContent returns null for a package that does not match its
                    // expectations. StringReader rejects a null string, so that case ends in the
                    // catch below.
                    string licenseXmlData = GetZStringContent(file);
                    PolicyManagerWindowsService.GetLog().Trace("Read license data content: {0}", file);

                    XmlLicense xml = XmlLicense.FromXml(licenseXmlData);

                    // A null deserialization result is turned into an exception so that it takes
                    // the same logged path as the other failures.
                    if (null == xml)
                    {
                        throw new InvalidOperationException("licensXml");
                    }

                    // Build assigns the fields only after every table is built, so a failure
                    // inside it leaves the previous tables in use, apart from skuIdToId entries
                    // already written.
                    this.Build(xml);
                    break;
                }
                catch (Exception ex)
                {
                    // A failure is logged at trace level only; the cache keeps its previous
                    // contents and Reload returns normally.
                    PolicyManagerWindowsService.GetLog().Trace(ex, "Can't to load license data");
                    break;
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("{0} files found.", files.Count());
        }

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public ServiceOption GetServiceOptionById(string id)
        {
            if (id == null) { throw new ArgumentNullException(nameof(id)); }

            this.rawServiceOptions.TryGetValue(id, out ServiceOption result);

            return result;
        }

        /// <summary>
        /// Ids that are not known are skipped silently. Input order is kept, and duplicate ids
        /// produce duplicate entries.
        /// </summary>
        public IEnumerable<ServiceOption> GetServiceOptionsById(IEnumerable<string> ids)
        {
            if (ids == null) { throw new ArgumentNullException(nameof(ids)); }

            var serviceOptions = new List<ServiceOption>();

            foreach (var id in ids)
            {
                if (this.rawServiceOptions.TryGetValue(id, out ServiceOption serviceOption))
                {
                    serviceOptions.Add(serviceOption);
                }
            }

            return serviceOptions;
        }

        /// <summary>
        /// Yields the options referenced by the plan, skipping entries whose option is null; an
        /// unknown plan gives an empty sequence.
        /// </summary>
        public IEnumerable<ServiceOption> GetServicePlanServiceOptions(string servicePlan)
        {
            if (servicePlan == null) { throw new ArgumentNullException(nameof(servicePlan)); }

            if (this.rawServicePlans.TryGetValue(servicePlan, out ServicePlan sp))
            {
                if (sp?.ServiceOptions != null)
                {
                    return sp.ServiceOptions.Values.Where(a => null != a.ServiceOption).Select(a => a.ServiceOption);
                }
            }

            return new ServiceOption[] { };
        }

        /// <summary>
        /// Returns only the options attached directly to the license, not those reached through its
        /// service plans. GetServiceOptionTierByLicense covers both.
        /// </summary>
        public IEnumerable<ServiceOption> GetLicenseServiceOptions(string license)
        {
            if (license == null) { throw new ArgumentNullException(nameof(license)); }

            if (this.licenses.TryGetValue(license, out License to))
            {
                if (to?.ServiceOptions != null)
                {
                    return to.ServiceOptions.Values.Where(a => null != a.ServiceOption).Select(a => a.ServiceOption);
                }
            }

            return new ServiceOption[] { };
        }

        /// <summary>
        /// Scans the given plans first and then the given licenses, keeping the tier with the
        /// strictly highest Level. For example, plan level 1 and license level 3 gives the
        /// license's tier, while equal levels of 2 keep the plan's tier, which was seen first.
        /// Starting at -1 means levels of 0 or more can be chosen, and null comes back when nothing
        /// matches. A license's own plans are not expanded, so callers must pass them in
        /// servicePlans.
        /// </summary>
        public ServiceOptionTier FindHighestServiceOptionTier(IEnumerable<string> servicePlans, IEnumerable<string> licenses, string serviceOption)
        {
            if (null == serviceOption)
            {
                return null;
            }

            var maxLevel = -1;
            ServiceOptionTier result = null;

            if (null != servicePlans)
            {
                foreach (var servicePlan in servicePlans)
                {
                    if (this.rawServicePlans.TryGetValue(servicePlan, out var sp))
                    {
                        ServiceOptionTier tier = null;

                        // Comparing with true treats a null ServiceOptions map as no match.
                        if (sp.ServiceOptions?.TryGetValue(serviceOption, out tier) == true)
                        {
                            // A null Tier makes the lifted comparison false, so such an entry is
                            // never chosen.
                            if (tier.Tier?.Level > maxLevel)
                            {
                                maxLevel = tier.Tier.Level;
                                result = tier;
                            }
                        }
                    }
                }
            }

            if (null != licenses)
            {
                foreach (var license in licenses)
                {
                    if (this.licenses.TryGetValue(license, out var lic))
                    {
                        ServiceOptionTier tier = null;

                        if (lic.ServiceOptions?.TryGetValue(serviceOption, out tier) == true)
                        {
                            if (tier.Tier?.Level > maxLevel)
                            {
                                maxLevel = tier.Tier.Level;
                                result = tier;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a case-insensitive union of the plan ids of all known licenses; unknown licenses
        /// are ignored and the order of the result is unspecified.
        /// </summary>
        public IEnumerable<string> GetLicenseServicePlans(IEnumerable<string> licenses)
        {
            if (null == licenses)
            {
                return new string[] { };
            }

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var license in licenses)
            {
                if (this.licenses.TryGetValue(license, out License lc) && lc != null)
                {
                    if (lc.ServicePlans != null)
                    {
                        foreach (var sp in lc.ServicePlans.Keys)
                        {
                            if (!set.Contains(sp))
                            {
                                set.Add(sp);
                            }
                        }
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// Works like the string overload, but after adding each license's plans it removes that
        /// license's DisabledPlans from the whole set accumulated so far. If A enables X and then B
        /// disables X, X is gone; with B first and A second, A adds X back and it stays.
        /// </summary>
        internal IEnumerable<string> GetLicenseServicePlans(IEnumerable<AssignedLicense> licenses)
        {
            if (null == licenses)
            {
                return new string[] { };
            }

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var assignedLicense in licenses)
            {
                if (this.licenses.TryGetValue(assignedLicense.Id, out License lc) && lc != null)
                {
                    if (lc.ServicePlans != null)
                    {
                        foreach (var sp in lc.ServicePlans.Keys)
                        {
                            if (!set.Contains(sp))
                            {
                                set.Add(sp);
                            }
                        }

                        if (assignedLicense.DisabledPlans != null)
                        {
                            foreach (var sp in assignedLicense.DisabledPlans)
                            {
                                set.Remove(sp);
                            }
                        }
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// Looks up the country group, then the id within it. A missing country or id gives 0. The
        /// country key is case-insensitive and defaults to "us".
        /// </summary>
        public double GetPrice(string id, string country = "us")
        {
            var price = (double)0;

            if (this.prices.TryGetValue(country, out LicensePriceGroup pg) && pg != null)
            {
                pg.Items.TryGetValue(id, out price);
                return price;
            }

            return price;
        }

        /// <summary>
        /// Collects the tiers of every plan of the license, then the license's own tiers. An option
        /// reached through several plans appears once per plan, and an unknown license gives an
        /// empty list.
        /// </summary>
        public IEnumerable<ServiceOptionTier> GetServiceOptionTierByLicense(string licenseId)
        {
            if (licenseId == null) { throw new ArgumentNullException(nameof(licenseId)); }

            var res = new List<ServiceOptionTier>();

            if (this.licenses.TryGetValue(licenseId, out License lc))
            {
                if (lc.ServicePlans != null)
                {
                    foreach (var plan in lc.ServicePlans.Values)
                    {
                        if (plan.ServiceOptions != null)
                        {
                            res.AddRange(plan.ServiceOptions.Values);
                        }
                    }
                }

                if (lc.ServiceOptions != null)
                {
                    res.AddRange(lc.ServiceOptions.Values);
                }
            }

            return res;
        }

        /// <summary>
        /// Returns the live SKU map, which Build writes into in place.
        /// </summary>
        public Dictionary<string, string> SkusMap
        {
            get
            {
                return skuIdToId;
            }
        }

        #region Private

        /// <summary>
        /// The order matters: plans resolve option references through so, and licenses resolve
        /// plans through sp, so each table must exist before the next is built.
        /// </summary>
        private void Build(XmlLicense xml)
        {
            var db = BuildLegacyDisplayNames(xml.LegacyDisplayNames);
            var pr = BuildPrices(xml.PriceGroups);
            var so = BuildServiceOptions(xml.ServiceOptions);
            var sp = BuildServicePlans(xml.ServicePlans, so, this.skuIdToId);
            var li = BuildLicenses(xml.Licenses, sp, so, this.skuIdToId);

            // A new list is made, so later changes to the deserialized object do not reach the
            // cache.
            this.cannotBeAssignedTogetherPlans = new List<CannotBeAssignedTogetherPlans>(xml.CannotBeAssignedTogetherPlans);
            this.version = xml.Version;
            this.legacyDisplayNames = db;
            this.prices = pr;
            this.rawServiceOptions = so;
            this.rawServicePlans = sp;
            this.licenses = li;
        }

        /// <summary>
        /// When an id appears twice, the later entry wins.
        /// </summary>
        private static Dictionary<string, string> BuildLegacyDisplayNames(IEnumerable<LegacyDisplayNameEntry> xmlDisplayNames)
        {
            var dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (LegacyDisplayNameEntry entry in xmlDisplayNames)
            {
                dic[entry.Id] = entry.Value;
            }

            return dic;
        }

        /// <summary>
        /// Groups are keyed by Country; a later group with the same country replaces the earlier
        /// one, and within a group the last price for an id wins.
        /// </summary>
        private static Dictionary<string, LicensePriceGroup> BuildPrices(IEnumerable<XmlLicensePriceGroup> xmlPrices)
        {
            var dic = new Dictionary<string, LicensePriceGroup>(StringComparer.OrdinalIgnoreCase);

            if (xmlPrices != null)
            {
                foreach (XmlLicensePriceGroup xmlGr in xmlPrices)
                {
                    var items = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                    foreach (XmlLicensePrice price in xmlGr.Items)
                    {
                        items[price.Id] = price.Value;
                    }

                    var gr = new LicensePriceGroup
                    {
                        Country = xmlGr.Country,
                        Currency = xmlGr.Currency,
                        Items = items,
                    };

                    dic[gr.Country] = gr;
                }
            }

            return dic;
        }

        /// <summary>
        /// Options are keyed by Id; a later option with the same id replaces the earlier one.
        /// </summary>
        private static Dictionary<string, ServiceOption> BuildServiceOptions(IEnumerable<XmlServiceOption> xmlServiceOptions)
        {
            var dic = new Dictionary<string, ServiceOption>(StringComparer.OrdinalIgnoreCase);

            foreach (XmlServiceOption xml in xmlServiceOptions)
            {
                var so = new ServiceOption
                {
                    Id = xml.Id,
                    Name = xml.Name,
                    Syntax = xml.Syntax,
                    Service = xml.Svc,
                    ViolationNotes = xml.ViolationNotes,
                    NotCollectedNotes = xml.NotCollectedNotes,
                    NewlyAssignedNotes = xml.NewlyAssignedNotes,
                    Disabled = xml.Disabled,
                    Tiers = BuildTiers(xml.Tiers)
                };

                dic[so.Id] = so;
            }

            return dic;
        }

        /// <summary>
        /// Tiers are keyed and sorted by Level. Two tiers with the same level make Add throw, which
        /// fails the whole load in Reload.
        /// </summary>
        private static SortedList<int, Tier> BuildTiers(IEnumerable<XmlTier> xmlTiers)
        {
            var list = new SortedList<int, Tier>();

            if (xmlTiers != null)
            {
                foreach (XmlTier xml in xmlTiers)
                {
                    list.Add(xml.Level, new Tier
                    {
                        Level = xml.Level,
                        StringValue = xml.StringValue,
                        BoolValue = xml.BoolValue,
                        LongValue = xml.LongValue,
                        DateTimeValue = xml.DateTimeValue,
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Each plan records its SKU, resolves every option reference to a ServiceOptionTier, and
        /// registers itself on the option. A reference to an unknown option or tier is logged and
        /// skipped, not treated as an error.
        /// </summary>
        private static Dictionary<string, ServicePlan> BuildServicePlans(IEnumerable<XmlServicePlanDef> xmlServicePlans, Dictionary<string, ServiceOption> serviceOptions, Dictionary<string, string> skuMap)
        {
            var dic = new Dictionary<string, ServicePlan>(StringComparer.OrdinalIgnoreCase);

            if (xmlServicePlans != null)
            {
                foreach (XmlServicePlanDef xml in xmlServicePlans)
                {
                    skuMap[xml.SkuId.ToString()] = xml.Id;

                    var to = new Dictionary<string, ServiceOptionTier>(StringComparer.OrdinalIgnoreCase);

                    foreach (XmlServiceOptionRef xmlServiceOptionRef in xml.ServiceOptionRefs)
                    {
                        if (!serviceOptions.TryGetValue(xmlServiceOptionRef.Id, out ServiceOption so) || null == so)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Service option not found: {0}", xmlServiceOptionRef.Id);
                            continue;
                        }

                        Tier ort = null;
                        // When the option has no tier map, ort stays null and the reference is
                        // skipped below.
                        so.Tiers?.TryGetValue(xmlServiceOptionRef.Tier, out ort);

                        if (ort == null)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Service option tier not found: {0}-{1}", xmlServiceOptionRef.Id, xmlServiceOptionRef.Tier);
                            continue;
                        }

                        // The back-reference is added before the entry. An option referenced twice
                        // in one plan makes the Add below throw, which fails the whole load.
                        AddSvcPlanToServiceOption(so, xml.Id);

                        to.Add(so.Id, new ServiceOptionTier
                        {
                            ServiceOption = so,
                            Tier = ort
                        });
                    }

                    var sp = new ServicePlan
                    {
                        Id = xml.Id,
                        AppliesTo = xml.AppliesTo,
                        DisplayName = xml.DisplayName,
                        ShortName = xml.ShortName,
                        SkuId = xml.SkuId,
                        ServiceOptions = to,
                    };

                    dic[sp.Id] = sp;
                }
            }

            return dic;
        }

        /// <summary>
        /// Each license records its SKU, keeps only the plans that exist, and resolves its direct
        /// option references in the same way as BuildServicePlans. The same plan referenced twice
        /// in one license makes sps.Add throw.
        /// </summary>
        private static Dictionary<string, License> BuildLicenses(IEnumerable<XmlLicenseDef> xmlLicenses, Dictionary<string, ServicePlan> servicePlans, Dictionary<string, ServiceOption> serviceOptions, Dictionary<string, string> skuMap)
        {
            var dic = new Dictionary<string, License>(StringComparer.OrdinalIgnoreCase);

            if (xmlLicenses != null)
            {
                foreach (XmlLicenseDef xml in xmlLicenses)
                {
                    skuMap[xml.SkuId.ToString()] = xml.Id;

                    var sps = new Dictionary<string, ServicePlan>(StringComparer.OrdinalIgnoreCase);
                    var to = new Dictionary<string, ServiceOptionTier>(StringComparer.OrdinalIgnoreCase);

                    foreach (XmlServicePlanRef xmlServicePlanRef in xml.ServicePlanRefs)
                    {
                        if (!servicePlans.TryGetValue(xmlServicePlanRef.Id, out ServicePlan sp) || null == sp)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Service plan not found: {0}", xmlServicePlanRef.Id);
                            continue;
                        }

                        sps.Add(sp.Id, sp);
                    }

                    foreach (XmlServiceOptionRef xmlServiceOptionRef in xml.ServiceOptionRefs)
                    {
                        if (!serviceOptions.TryGetValue(xmlServiceOptionRef.Id, out ServiceOption so) || null == so)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Service option not found: {0}", xmlServiceOptionRef.Id);
                            continue;
                        }

                        Tier ort = null;
                        so.Tiers?.TryGetValue(xmlServiceOptionRef.Tier, out ort);

                        if (ort == null)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Service option tier not found: {0}-{1}", xmlServiceOptionRef.Id, xmlServiceOptionRef.Tier);
                            continue;
                        }

                        // Records the license id on the option, the counterpart of
                        // AddSvcPlanToServiceOption.
                        AddLicenseToServiceOption(so, xml.Id);

                        to.Add(so.Id, new ServiceOptionTier
                        {
                            ServiceOption = so,
                            Tier = ort
                        });
                    }

                    var rq = new License
                    {
                        Id = xml.Id,
                        AppliesTo = xml.AppliesTo,
                        DisplayName = xml.DisplayName,
                        ShortName = xml.ShortName,
                        SkuId = xml.SkuId,
                        ServicePlans = sps,
                        ServiceOptions = to,
                    };

                    dic[rq.Id] = rq;
                }
            }

            return dic;
        }

        /// <summary>
        /// Creates the set lazily with case-insensitive comparison. Build creates new ServiceOption
        /// objects on every load, so these sets start empty for each load.
        /// </summary>
        private static void AddSvcPlanToServiceOption(ServiceOption so, string sp)
        {
            if (null == so.ServicePlans)
            {
                so.ServicePlans = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            if (!so.ServicePlans.Contains(sp))
            {
                so.ServicePlans.Add(sp);
            }
        }

        private static void AddLicenseToServiceOption(ServiceOption so, string lic)
        {
            if (null == so.Licenses)
            {
                so.Licenses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            if (!so.Licenses.Contains(lic))
            {
                so.Licenses.Add(lic);
            }
        }

        /// <summary>
        /// Opens the package with DotNetZip and requires exactly one entry. It extracts that entry
        /// into memory using the password from ModulesLoader.GetP() and decodes it as UTF-16
        /// little-endian. It strips the ModulesLoader._byteOrderMarkUtf16 prefix when present.
        /// </summary>
        private static string GetZStringContent(string file)
        {
            using (var zipFile = Ionic.Zip.ZipFile.Read(file))
            {
                var fileName = string.Empty;

                if (zipFile.Count == 1)
                {
                    fileName = zipFile[0].FileName;
                    var entryX = zipFile[fileName];

                    using (var inp = new MemoryStream())
                    {
                        entryX.ExtractWithPassword(inp, ModulesLoader.GetP());
                        string s = Encoding.Unicode.GetString(inp.ToArray());

                        if (s.StartsWith(ModulesLoader._byteOrderMarkUtf16))
                        {
                            s = s.Remove(0, ModulesLoader._byteOrderMarkUtf16.Length);
                        }

                        // The text is returned only if it contains the OfficeLicenseData root
                        // element; any other content, or an entry count other than one, gives
                        // null.
                        if (s?.IndexOf("<OfficeLicenseData") >= 0)
                        {
                            return s;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the whole file as text, letting StreamReader detect the encoding.
        /// </summary>
        private static string GetStringContent(string file)
        {
            using (StreamReader sr = new StreamReader(file))
            {
                String line = sr.ReadToEnd();
                return line;
            }
        }

        #endregion
    }
}
