/*
 * Builds the rows of a license usage report, one anonymous object per usage item whose service
 * option exists in the license cache. Each row compares the highest tier the user's current
 * licenses grant with the highest tier the bundle's licenses allow, and gets its legal state,
 * usage text and notes from LoHelper. The rows are then sorted so the most severe legal labels
 * come first, and rows of equal severity are ordered by service name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;

namespace Cyverex.PolicyManager
{
    internal partial class CPSHost : PSHost
    {
        object[] LoBuildVerifiedItems(Dictionary<String, Model.LoServiceOption> usageItems,
            Model.LoBundle bundle, Model.AssignedLicense[] currentLicenses)
        {
            List<object> constantsTree = new List<object>();
            // Service plans for both license sets are resolved once here and reused for every item
            // in the loop.
            var bundleLicenseServicePlans = LicenseCache.GetLicenseServicePlans(bundle.Licenses);
            var currentLicensesServicePlans = LicenseCache.GetLicenseServicePlans(currentLicenses);

            foreach (var e in usageItems.Values)
            {
                var tempId = e.Id;
                var constantsDefinition = LicenseCache.GetServiceOptionById(tempId);

                // Ids missing from the cache are logged and skipped, so the result can hold fewer
                // rows than usageItems.
                if (constantsDefinition == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace(
                        "LoBuildVerifiedItems Service option is not found in license cache: {0}", tempId);
                    continue;
                }

                // Service option ids are matched case-insensitively and the first match wins; the
                // result is null when the bundle has no Items or no entry matches.
                var bundleTemplate = bundle.Items?.FirstOrDefault(a =>
                    StringComparer.OrdinalIgnoreCase.Equals(a.ServiceOption, tempId));
                // get current license and its tier in actual license assigned to the user
                var currentLicenseTier = LicenseCache.FindHighestServiceOptionTier(
                    currentLicensesServicePlans, currentLicenses.Select(a => a.Id), tempId);
                // get bundle involved license plans and check limitations from bundle
                var assignedLicenseTier = LicenseCache.FindHighestServiceOptionTier(
                    bundleLicenseServicePlans, bundle.Licenses, tempId);

                // This label is the only key for the severity sort below.
                var legalLabel = Licenses.LoHelper.GetConsiderationState(bundleTemplate, e);
                constantsTree.Add(new
                {
                    legal = legalLabel,
                    service = constantsDefinition?.Service ?? "Unknow",
                    name = constantsDefinition?.Name ?? tempId ?? bundleTemplate?.ServiceOption,
                    actual = Licenses.LoHelper.FormatPlanUsage(currentLicenseTier, LicenseCache),
                    limitation = Licenses.LoHelper.FormatPlanUsage(assignedLicenseTier, LicenseCache),
                    effective = Licenses.LoHelper.FormatEffectiveUsage(
                        constantsDefinition == null ? Licenses.ServiceOptionSyntax.None : constantsDefinition.Syntax, e),
                    notes = Licenses.LoHelper.GetNotes(bundleTemplate.Consideration, e.Status,
                        constantsDefinition)
                });
            }

            // sort severe problems up
            Dictionary<String, int> dicMap = new Dictionary<string, int>
            {
                { "critical", 1000 },
                { "major", 100 },
                { "minor", 10 },
                { "info", 5 }
            };

            // Each label's weight comes from dicMap; for example, "critical" (1000) against
            // "minor" (10) gives 10 - 1000 < 0, so the critical row sorts first. Null or unlisted
            // labels weigh 0 and sort after "info", and the lookup is case-sensitive.
            constantsTree.Sort((p1, p2) =>
            {
                int s1 = 0, s2 = 0;
                if ((p1 as dynamic).legal != null && dicMap.ContainsKey((p1 as dynamic).legal))
                    s1 += dicMap[(p1 as dynamic).legal];
                if ((p2 as dynamic).legal != null && dicMap.ContainsKey((p2 as dynamic).legal))
                    s2 += dicMap[(p2 as dynamic).legal];
                if (s2 != s1)
                    return s2 - s1;
                // When weights tie, rows are ordered by ordinal service comparison, and a null
                // service sorts before any non-null one.
                if ((p1 as dynamic).service == null && (p2 as dynamic).service == null)
                    return 0;
                if ((p1 as dynamic).service == null)
                    return -1;
                if ((p2 as dynamic).service == null)
                    return 1;

                return String.Compare((p1 as dynamic).service, (p2 as dynamic).service, StringComparison.Ordinal);
            });

            return constantsTree.ToArray();
        }
    }
}
