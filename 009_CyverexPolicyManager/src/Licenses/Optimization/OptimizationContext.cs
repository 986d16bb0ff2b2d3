/*
 * Holds the per-run lookup data that the license optimizer reads while scoring one user's bundles:
 * configured service options with their severity multipliers, license prices from several sources,
 * admin-unit price lists and collection timestamps. The constructor checks its arguments, derives
 * the assignment cut-off date and copies the collection info. BuildContext then fills every
 * dictionary once, and no later method changes them. Per-user calls pick the service options that
 * apply to a user and price candidate bundles, where each license price is resolved in a fixed
 * order of model, admin unit, extension and license cache. License and service-option ids are
 * matched case-insensitively throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Model;

namespace Cyverex.PolicyManager.Licenses.Optimization
{
    internal sealed class OptimizationContext
    {
        private readonly LicenseCache licenseCache;
        private readonly OptimizationParameters optParams;
        /// <summary>
        /// Service option id mapped to the option, its severity name and that severity's score
        /// multiplier. Only options the license cache knows and that are not disabled are stored,
        /// so this is also the full set GetServiceOptionsToCalculate walks through.
        /// </summary>
        private readonly Dictionary<string, ServiceOptionWithSeverity> serviceOptionsSeverity = new Dictionary<string, ServiceOptionWithSeverity>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// License prices from the optimization parameters; the first source GetLicensePrice
        /// checks.
        /// </summary>
        private readonly Dictionary<string, double> modelPrices = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Extension prices already converted to double by BuildContext; the third source
        /// GetLicensePrice checks.
        /// </summary>
        private readonly Dictionary<string, double> extPrices = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Enabled admin units keyed by id, each with its own license price list; TryGetAdminUnit
        /// uses their names to choose one when a user belongs to several.
        /// </summary>
        private readonly Dictionary<Guid, AdminUnit> auPrices = new Dictionary<Guid, AdminUnit>();
        /// <summary>
        /// Filled from the context's collection info in the constructor and keyed
        /// case-insensitively by collection name.
        /// </summary>
        private readonly Dictionary<string, CollectionInfo> collectionInfo = new Dictionary<string, CollectionInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Throws if the parameters, cache or context are null; extLicensPrices may be null, and
        /// then there are no extension prices.
        /// </summary>
        internal OptimizationContext(OptimizationParameters optParams, LicenseCache licenseCache, DateTime calcDate, Hashtable extLicensPrices, PsLoContext context, bool adExtEnabled)
        {
            if (optParams == null)
                throw new ArgumentNullException(nameof(optParams));
            if (licenseCache == null)
                throw new ArgumentNullException(nameof(licenseCache));
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            this.optParams = optParams;
            this.licenseCache = licenseCache;
            CalculationDate = calcDate;
            // Plans assigned after this cut-off count as newly assigned. E.g. with a threshold of
            // 30 the cut-off is 30 days before calcDate, so a plan assigned 10 days before
            // calcDate is newly assigned.
            ServiceAssignedMinDate = calcDate.AddDays(-optParams.SvcPlanAssignmentThreshold);
            AdExtEnabled = adExtEnabled;
            // The indexer is used rather than Add, so keys that collide case-insensitively keep
            // the last value instead of throwing.
            foreach (var item in context.CollectionInfo)
                collectionInfo[item.Key] = item.Value;
            // Must run after optParams is stored, because BuildContext reads the service options,
            // multipliers and prices from it.
            BuildContext(extLicensPrices, context.AdminUnits);
        }

        internal DateTime CalculationDate { get; private set; }
        /// <summary>
        /// The threshold properties read the parameters on each access, while CalculationDate and
        /// ServiceAssignedMinDate are fixed at construction.
        /// </summary>
        internal List<string> SourceLicenses { get { return optParams.SourceLicenses; } }
        internal int AdLogonThreshold { get { return optParams.LastAdLogon; } }
        internal int M365LogonThreshold { get { return optParams.LastM365Logon; } }
        internal int ServiceLogonThreshold { get { return optParams.LastServiceAccess; } }
        internal int ServiceAssignThreshold { get { return optParams.SvcPlanAssignmentThreshold; } }
        internal DateTime ServiceAssignedMinDate { get; private set; }
        /// <summary>
        /// Standard .NET currency format with two decimal places.
        /// </summary>
        internal string CurrencyFormat => "C2";
        internal double OkAllowedScore => optParams.OkRecommendationThreshold;
        internal double MinAllowedScore => optParams.WarnRecommendationThreshold;
        internal bool AdExtEnabled { get; private set; }

        /// <summary>
        /// Returns null for a collection name that is not known, and throws for a null name.
        /// </summary>
        internal DateTime? GetLastCollectionDate(string name)
        {
            CollectionInfo item = null;
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (!collectionInfo.TryGetValue(name, out item))
                return null;
            return item.SuccessCollectedAt;
        }

        /// <summary>
        /// Keeps only those assigned plans of the user that belong to some license the user holds,
        /// using the license cache's plan lists. If the user has no assigned licenses or no
        /// assigned plans, the result is an empty list, never null.
        /// </summary>
        internal IEnumerable<AssignedPlan> GetSourceLicensesServicePlans(LicensedObject user)
        {
            List<AssignedPlan> result = new List<AssignedPlan>();
            AssignedLicense[] assignedLicenses = user.AssignedLicenses;
            AssignedPlan[] assignedPlans = user.AssignedPlans;
            if (assignedLicenses != null && assignedPlans != null)
            {
                // Case-insensitive set of every plan id covered by any of the user's licenses.
                HashSet<string> allowdPlans = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string item in licenseCache.GetLicenseServicePlans(assignedLicenses))
                {
                    if (!allowdPlans.Contains(item))
                        allowdPlans.Add(item);
                }
                foreach (AssignedPlan plan in assignedPlans)
                {
                    if (allowdPlans.Contains(plan.Id))
                        result.Add(plan);
                }
            }
            return result;
        }

        /// <summary>
        /// Selects the configured service options that apply to the user. An option applies if any
        /// of its service plans is among the user's held-license plans, or if any of its licenses
        /// is assigned to the user. Plans are checked first, so NewlyAssigned comes from the first
        /// matching plan and is false for a match by license alone.
        /// </summary>
        internal IEnumerable<ServiceOptionToCalculate> GetServiceOptionsToCalculate(LicensedObject user)
        {
            List<ServiceOptionToCalculate> result = new List<ServiceOptionToCalculate>();
            HashSet<string> assignedLicenseIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AssignedLicense[] assignedLicenses = user.AssignedLicenses;
            Dictionary<string, bool> servicePlansAssignedNewly;
            if (assignedLicenses != null)
            {
                foreach (AssignedLicense license in assignedLicenses)
                {
                    if (!assignedLicenseIds.Contains(license.Id))
                        assignedLicenseIds.Add(license.Id);
                }
            }
            // Plan id mapped to a newly-assigned flag; when a plan id appears twice, the first
            // flag is kept. Both dates are converted to UTC before comparing, and a plan with no
            // assigned date is never newly assigned.
            servicePlansAssignedNewly = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (AssignedPlan plan in GetSourceLicensesServicePlans(user))
            {
                if (!servicePlansAssignedNewly.ContainsKey(plan.Id))
                    servicePlansAssignedNewly.Add(plan.Id, plan.AssignedDate != null && plan.AssignedDate.Value.ToUniversalTime() > ServiceAssignedMinDate.ToUniversalTime());
            }
            foreach (ServiceOptionWithSeverity item in serviceOptionsSeverity.Values)
            {
                bool newlyAssigned;
                if (IsIncludeServieOption(item.ServiceOption, servicePlansAssignedNewly, assignedLicenseIds, out newlyAssigned))
                {
                    result.Add(new ServiceOptionToCalculate()
                    {
                        ServiceOption = item.ServiceOption,
                        Multiplier = item.Multiplier,
                        Severity = item.Severity,
                        NewlyAssigned = newlyAssigned
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Adds up the resolved price of each license id; null ids give 0. getAdminUnits is called
        /// again for each id that has no nonzero model price.
        /// </summary>
        internal double GetLicensePrice(IEnumerable<string> ids, Func<IEnumerable<Guid>> getAdminUnits)
        {
            if (ids == null)
                return 0d;
            double result = 0;
            foreach (string id in ids)
                result += GetLicensePrice(id, getAdminUnits);
            return result;
        }

        /// <summary>
        /// Returns the first nonzero price found in this order: the parameters' model prices, the
        /// user's chosen admin unit, the extension prices, then the license cache price for "us".
        /// The cache price is returned even when it is 0, and a 0 at an earlier level counts as
        /// unset. E.g. model 0, admin unit 12 and extension 9 resolve to 12.
        /// </summary>
        private double GetLicensePrice(string id, Func<IEnumerable<Guid>> getAdminUnits)
        {
            double price;
            if (modelPrices.TryGetValue(id, out price) && price != 0)
            {
                PolicyManagerWindowsService.GetLog().Trace("Licence id: '{0}', Price: '{1}', Source: Model", id, price);
                return price;
            }
            AdminUnit adminUnit = null;
            // Only the single unit chosen by TryGetAdminUnit is checked. If that unit has no price
            // for this license, the user's other units are not tried and the search moves on to
            // the extension prices.
            if (TryGetAdminUnit(getAdminUnits, ref adminUnit))
            {
                if (adminUnit.Prices != null && adminUnit.Prices.TryGetValue(id, out price) && price != 0)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Licence id: '{0}', Price: '{1}', AdminUnit id: '{2}' ({3}) Source: AdminUnit", id, price, adminUnit.Id, adminUnit.Name);
                    return price;
                }
            }
            if (extPrices.TryGetValue(id, out price) && price != 0)
            {
                PolicyManagerWindowsService.GetLog().Trace("Licence id: '{0}', Price: '{1}', Source: Extension", id, price);
                return price;
            }
            price = licenseCache.GetPrice(id, "us");
            PolicyManagerWindowsService.GetLog().Trace("Licence id: '{0}', Price: '{1}', Source: LisenseData.xml", id, price);
            return price;
        }

        /// <summary>
        /// Bundles with no licenses stand for revoking everything, so they cost 0 and carry an
        /// empty license array.
        /// </summary>
        internal IEnumerable<LoBundle> GetRevokeBundles()
        {
            return optParams.Bundles.Where(a => a.Licenses.Count == 0).Select(a => new LoBundle()
            {
                Id = a.Id,
                Licenses = new string[0],
                Cost = 0d
            });
        }

        /// <summary>
        /// A bundle with licenses costs otherCost plus the sum of its license prices, and an empty
        /// bundle costs 0; e.g. otherCost 5 with licenses priced 10 and 20 gives 35. The sequence
        /// is lazy, so each enumeration prices the bundles again and builds new LoBundle objects,
        /// and Score or Items set on earlier objects are lost.
        /// </summary>
        internal IEnumerable<LoBundle> GetBundlesToCalculate(double otherCost, Func<IEnumerable<Guid>> getAdminUnits)
        {
            return optParams.Bundles.Select(a => new LoBundle()
            {
                Id = a.Id,
                Licenses = a.Licenses.ToArray(),
                Cost = (a.Licenses?.Count > 0 ? otherCost : 0d) + GetLicensePrice(a.Licenses, getAdminUnits)
            });
        }

        /// <summary>
        /// Merges the tiers of all given licenses into one map keyed by service option id. When two
        /// licenses cover the same option, the later license's tier replaces the earlier one
        /// whatever its level. Null ids give an empty map.
        /// </summary>
        internal Dictionary<string, ServiceOptionTier> GetServiceOptionTierByLicense(IEnumerable<string> ids)
        {
            Dictionary<string, ServiceOptionTier> soTier = new Dictionary<string, ServiceOptionTier>(StringComparer.OrdinalIgnoreCase);
            if (ids == null)
                return soTier;
            foreach (string id in ids)
            {
                foreach (ServiceOptionTier item in licenseCache.GetServiceOptionTierByLicense(id))
                    soTier[item.ServiceOption.Id] = item;
            }
            return soTier;
        }

        /// <summary>
        /// A null or unconfigured id gives 0, so such options never lower a bundle's score.
        /// </summary>
        internal double GetServiceOptionMultiplier(string id)
        {
            ServiceOptionWithSeverity item;
            if (id != null && serviceOptionsSeverity.TryGetValue(id, out item))
                return item.Multiplier;
            return 0d;
        }

        internal IEnumerable<string> ResolveLicenseCollectionShortName(IEnumerable<string> ids)
        {
            return licenseCache.ResolveLicenseCollectionShortName(ids);
        }

        /// <summary>
        /// Fills the lookup dictionaries from the parameters, the extension price table and the
        /// admin-unit table. Entries that don't have the expected shape are skipped, and unreadable
        /// prices are also logged.
        /// </summary>
        private void BuildContext(Hashtable extLicensPrices, Hashtable adminUnits)
        {
            foreach (SvcOptSeverety so in optParams.ServiceOptions)
            {
                ServiceOption item = licenseCache.GetServiceOptionsById(new string[] { so.ServiceOption }).FirstOrDefault();
                if ((item != null) && (!item.Disabled))
                {
                    // Severity names match case-insensitively. A severity with no multiplier entry
                    // gives 0, so the option is still kept but never lowers a score.
                    double score = optParams.Multipliers.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Severity, so.Severity))?.ScoreMultiplier ?? 0d;
                    serviceOptionsSeverity[item.Id] = new ServiceOptionWithSeverity()
                    {
                        ServiceOption = item,
                        Severity = so.Severity,
                        Multiplier = score
                    };
                }
            }
            // A later entry for the same license replaces an earlier one.
            foreach (Common.LicensePrice item in optParams.Prices)
                modelPrices[item.License] = item.Price;
            if (extLicensPrices != null)
            {
                foreach (DictionaryEntry item in extLicensPrices)
                {
                    double price = 0d;
                    // Double, Int64 and Int32 values are taken directly. Anything else is
                    // converted to text and parsed with the invariant culture, so "12.5" gives
                    // 12.5, while a null or unparsable value is logged and the entry is skipped.
                    if (item.Value is Double)
                        price = (double)item.Value;
                    else if (item.Value is Int64)
                        price = (Int64)item.Value;
                    else if (item.Value is Int32)
                        price = (Int32)item.Value;
                    else
                    {
                        string priceStr = item.Value?.ToString();
                        if (priceStr == null || !double.TryParse(priceStr, NumberStyles.Float, CultureInfo.InvariantCulture, out price))
                        {
                            PolicyManagerWindowsService.GetLog().Trace("BuildContext Extension price has invalid format: '{0}'", priceStr);
                            continue;
                        }
                    }
                    // The key is converted with ToString, so a key that is not a string is stored
                    // under its text form.
                    extPrices[item.Key.ToString()] = price;
                }
            }
            if (adminUnits != null)
            {
                foreach (DictionaryEntry item in adminUnits)
                {
                    Hashtable value = item.Value as Hashtable;
                    if (value == null)
                        continue;
                    // Enabled excludes a unit only when it is a boolean false; a missing or
                    // non-boolean value leaves the unit in.
                    if (value.ContainsKey("Enabled") && value["Enabled"] is Boolean && !(Boolean)value["Enabled"])
                        continue;
                    if (!(item.Key is Guid))
                        continue;
                    Guid id = (Guid)item.Key;
                    string name = value["Name"] as string;
                    Hashtable quotaInfo = value["QuotaInfo"] as Hashtable;
                    // Units without a string name or with no quota rules are left out completely.
                    if (name == null || quotaInfo == null || quotaInfo.Count == 0)
                        continue;
                    Dictionary<string, double> prices = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    AdminUnit au = new AdminUnit()
                    {
                        Id = id,
                        Name = name,
                        Prices = prices
                    };
                    foreach (DictionaryEntry info in quotaInfo)
                    {
                        string ruleId = info.Key as string;
                        if (ruleId == null)
                            continue;
                        Hashtable ruleInfo = info.Value as Hashtable;
                        if (ruleInfo == null)
                            continue;
                        // Decimal and Double prices are read directly, and other values are parsed
                        // as invariant-culture text. A bad price is logged and only that rule is
                        // skipped, so the unit is still stored even if none of its prices can be
                        // read.
                        object priceVal = ruleInfo["Price"];
                        if (priceVal is Decimal)
                            prices[ruleId] = (double)(Decimal)priceVal;
                        else if (priceVal is Double)
                            prices[ruleId] = (Double)priceVal;
                        else
                        {
                            double price;
                            string priceStr = priceVal?.ToString();
                            if (priceStr != null && double.TryParse(priceStr, NumberStyles.Float, CultureInfo.InvariantCulture, out price))
                                prices[ruleId] = price;
                            else
                                PolicyManagerWindowsService.GetLog().Trace("BuildContext AdminUnit price has invalid format: '{0}'", priceVal);
                        }
                    }
                    auPrices[au.Id] = au;
                }
            }
        }

        /// <summary>
        /// Looks up each id from getAdminUnits, logs unknown ids, and returns the known unit whose
        /// name sorts first ignoring case; e.g. units "Sales" and "Finance" give "Finance". Returns
        /// false when the delegate is null, returns null, or yields no known id. A non-null
        /// adminUnit passed in is kept without calling the delegate.
        /// </summary>
        private bool TryGetAdminUnit(Func<IEnumerable<Guid>> getAdminUnits, ref AdminUnit adminUnit)
        {
            if (adminUnit != null)
                return true;
            IEnumerable<Guid> ids;
            if (getAdminUnits == null || (ids = getAdminUnits()) == null)
                return false;
            List<AdminUnit> units = new List<AdminUnit>();
            foreach (Guid item in ids)
            {
                // TryGetValue overwrites adminUnit on every pass, setting it to null on a miss;
                // the final value comes from units only after the loop ends.
                if (!auPrices.TryGetValue(item, out adminUnit))
                    PolicyManagerWindowsService.GetLog().Trace("TryGetAdminUnit AdminUnit not found: {0}", item);
                else
                    units.Add(adminUnit);
            }
            units.Sort(CompareAdminUnit);
            if (units.Count > 0)
            {
                adminUnit = units[0];
                return true;
            }
            return false;
        }

        private static int CompareAdminUnit(AdminUnit x, AdminUnit y)
        {
            return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
        }

        /// <summary>
        /// A null option is never included. On a plan match newlyAssigned holds that plan's flag;
        /// otherwise it ends false, because each failed TryGetValue resets it.
        /// </summary>
        private static bool IsIncludeServieOption(ServiceOption so, Dictionary<string, bool> servicePlans, HashSet<string> licenses, out bool newlyAssigned)
        {
            newlyAssigned = false;
            if (so?.ServicePlans != null)
            {
                foreach (string item in so.ServicePlans)
                {
                    if (servicePlans.TryGetValue(item, out newlyAssigned))
                        return true;
                }
            }
            if (so?.Licenses != null)
            {
                foreach (string item in so.Licenses)
                {
                    if (licenses.Contains(item))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An admin unit and its prices keyed by quota rule id, which GetLicensePrice looks up by
        /// license id, ignoring case.
        /// </summary>
        private sealed class AdminUnit
        {
            public Guid Id;
            public string Name;
            public Dictionary<string, double> Prices;
        }
    }
}
