/*
 * Builds a per-user license-optimization model that reports the user's activity and current
 * license cost, and recommends a cheaper bundle when one fits. Build first works out whether the
 * user is active from a set of last-activity dates. Active users are offered priced bundles
 * cheaper than their current cost, scored against their measured service usage. Inactive users are
 * offered revoke bundles instead. The admin-unit lookup is shared through one memoized delegate,
 * so every price query reuses a single fetch, and any failure after pricing is recorded on the
 * model as an error state instead of being thrown.
 */
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Cyverex.PolicyManager.Model;
using Cyverex.PolicyManager.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.Licenses.Optimization
{
    internal static class ModelBuilder
    {
        /// <summary>
        /// Returns a model even when optimization fails; the State byte tells Optimized (no
        /// recommendation), NotOptimized (a cheaper bundle was recommended) or Error.
        /// </summary>
        internal static LoModel Build(OptimizationContext context, LicensedObject user, Func<Guid, IEnumerable<Guid>> getAdminUnits)
        {
            var model = new LoModel() { Id = "Model" };
            OptimizationState state = OptimizationState.Optimized;
            IEnumerable<Guid> cachedAus = null;

            // Calls getAdminUnits only on first use and reuses its result for the later price
            // queries while that result is non-null.
            Func<IEnumerable<Guid>> memoizedGetAdminUnits = () => {
                if (cachedAus == null) {
                    cachedAus = getAdminUnits(user.ObjectGuid);
                }

                return cachedAus;
            };

            model.CurrencyFormat = context.CurrencyFormat;

            //user status
            bool active;
            model.UserActivity = BuildUserActivity(context, user, out active);
            // Inactive is the inverse of the OR of all activity items, so a single recent signal
            // marks the user active.
            model.Inactive = active ? 0 : 1;
            model.Excluded = GetExcluded(user);
            // Only a stored value of exactly 1 counts; null or any other number gives 0.
            model.TrialModeUser = user.GetNullLong("Model", "trial") == 1 ? 1 : 0;

            //CL
            var assignedLicenses = user.AssignedLicenses;
            model.AssignedLicenses = assignedLicenses;
            // Both price lookups run before the try block, so an exception here leaves Build
            // without setting the Error state.
            var currentCost = context.GetLicensePrice(
                assignedLicenses?.Select(a => a.Id), memoizedGetAdminUnits);
            model.CurrentCost = currentCost;
            model.MinRecommendedScore = context.MinAllowedScore;
            model.WarnRecommendedScore = context.OkAllowedScore;
            var licenseInfo = user.GetLicenseInfo(context);
            var lessCost = context.GetLicensePrice(
                licenseInfo?.OtherLicenses, memoizedGetAdminUnits);

            LoBundle recommendedBundle = null;
            try {
                // Cleared first so that only an exception in this block leaves a message.
                model.Error = null;

                if (licenseInfo != null) {
                    // More than one source license is treated as an error; the thrown exception is
                    // caught below and its message, listing the short names, becomes model.Error.
                    if (licenseInfo.SourceLicenses?.Length > 1)
                        throw new ApplicationException(string.Format(Resource.MultipleSourceLicenseFoundError, string.Join("; ", context.ResolveLicenseCollectionShortName(licenseInfo.SourceLicenses))));
                }
                model.SourceLicenses = licenseInfo?.SourceLicenses;

                //options
                var bundles = active
                        ? context.GetBundlesToCalculate(lessCost, memoizedGetAdminUnits).Where(a => a.Cost < currentCost).ToArray()
                        : context.GetRevokeBundles().ToArray();

                if (bundles.Length > 0) {
                    // Revoke bundles for inactive users are scored against an empty usage list.
                    var usages = active
                        ? UsageCollector.CalculateServiceOptions(context, user)
                        : new List<ServiceOptionUsage>();
                    model.CurrentServiceOptions = BuildCurrentUsage(usages);

                    foreach (var bundle in bundles) {
                        // Each bundle's consideration is computed before filtering, so
                        // FilterBundles and CalcRecommendedBundle work on scored bundles.
                        Optimizer.CalcConsideration(context, bundle, usages);
                    }
                    bundles = Optimizer.FilterBundles(bundles, active);
                    var activeBundles = Optimizer.CalcRecommendedBundle(context, bundles, out recommendedBundle);
                    model.Bundles = activeBundles.ToArray();
                    if (recommendedBundle != null) {
                        model.RecommenedBundle = recommendedBundle.Id;
                        // For example, a current cost of 20 and a recommended bundle cost of 12
                        // give a saving of 8.
                        model.RecommenedCostSaving = currentCost - recommendedBundle.Cost;
                        model.RecommenedLicenses = recommendedBundle.Licenses;
                        model.RecommenedScore = recommendedBundle.Score;
                    }
                }

                if (recommendedBundle != null)
                    state = OptimizationState.NotOptimized;
            }
            catch (Exception ex) {
                PolicyManagerWindowsService.GetLog().Trace(ex, "ModelBuilder.Build failed.");
                state = OptimizationState.Error;
                model.Error = ex.Message;
            }
            model.State = (byte)state;
            return model;
        }

        /// <summary>
        /// Item order is fixed, and the AD item comes first only when AdExtEnabled. Every builder
        /// ORs into the shared active flag and never clears it.
        /// </summary>
        static LoUserActivityItem[] BuildUserActivity(OptimizationContext context, LicensedObject user, out bool active)
        {
            active = false;
            var activityList = new List<LoUserActivityItem>();
            if (context.AdExtEnabled)
                activityList.Add(BuildUserActivity(context, user, "adLL", context.AdLogonThreshold, "UserInfo", "26", ref active));
            activityList.Add(BuildAadSigninActivity(context, user, ref active));
            activityList.Add(BuildUserActivity(context, user, "eoLL", context.ServiceLogonThreshold, "SvcUsg", "exchLL", ref active));
            activityList.Add(BuildUserActivity(context, user, "spLL", context.ServiceLogonThreshold, "SvcUsg", "spLL", ref active));
            activityList.Add(BuildUserActivity(context, user, "teamsLL", context.ServiceLogonThreshold, "SvcUsg", "tmLL", ref active));
            activityList.Add(BuildUserActivity(context, user, "odLL", context.ServiceLogonThreshold, "SvcUsg", "odLL", ref active));
            activityList.Add(BuildUserActivity(context, user, "skypeLL", context.ServiceLogonThreshold, "SvcUsg", "skpLL", ref active));
            activityList.Add(BuildUserActivity(context, user, "ymLL", context.ServiceLogonThreshold, "SvcUsg", "ymLL", ref active)); 
            activityList.Add(BuildUserActivity(context, user, "proPlusLAct", context.ServiceLogonThreshold, "AppUsg", "lActed", ref active));
            activityList.Add(BuildLastServiceAssignActivity(context, user, "spLA", context.ServiceAssignThreshold, ref active));
            return activityList.ToArray();
        }

        /// <summary>
        /// Uses the newest assignment date among the user's source-license service plans.
        /// </summary>
        static LoUserActivityItem BuildLastServiceAssignActivity(OptimizationContext context, LicensedObject user, string itemId, int threshold, ref bool active)
        {
            var assignedPlans = context.GetSourceLicensesServicePlans(user)?.ToList();

            DateTime? targetDate = null;
            if(assignedPlans != null && assignedPlans.Count > 0)
            {
                // Max over nullable dates gives null when no plan has a date.
                targetDate = assignedPlans.Select(a => a.AssignedDate).Where(a => a.HasValue).Max();
            }

            // Math.Round on a double rounds halves to even, so 2.5 days gives 2 and 3.5 days gives
            // 4.
            int? daysAgo = targetDate.HasValue
                ? (int?)Math.Round((context.CalculationDate.ToUniversalTime() - targetDate.Value.ToUniversalTime()).TotalDays)
                : (int?)null;
            // An item with no date never makes the user active. A date 10 days before the
            // calculation date, with a threshold of 30, does.
            active = active || (daysAgo.HasValue && daysAgo < threshold);

            // Collected is true even when no plan had a date, in which case Timestamp and DaysAgo
            // are null.
            return new LoUserActivityItem {
                Id = itemId,
                Threshold = threshold,
                Timestamp = targetDate,
                DaysAgo = daysAgo,
                Collected = true
            };
        }

        static LoUserActivityItem BuildAadSigninActivity(OptimizationContext context, LicensedObject user, ref bool active)
        {
            // Only when the UserInfo value under "42" equals 1 is the date read and counted toward
            // activity. Otherwise the item is marked not collected and leaves active unchanged.
            var signinCollected = user.GetNullLong("UserInfo", "42");
            var threshold = context.M365LogonThreshold;
            if (signinCollected == 1) {
                var targetDate = user.GetNullDateTime("UserInfo", "40");
                int? daysAgo = targetDate.HasValue
                    ? (int?)Math.Round((context.CalculationDate.ToUniversalTime() - targetDate.Value.ToUniversalTime()).TotalDays)
                    : (int?)null;
                active = active || (daysAgo.HasValue && daysAgo < threshold);

                return new LoUserActivityItem {
                    Id = "mLL",
                    Threshold = threshold,
                    Timestamp = targetDate,
                    DaysAgo = daysAgo,
                    Collected = true
                };
            } else {
                // Threshold is still reported, so the item lists its limit even though no date was
                // collected.
                return new LoUserActivityItem {
                    Id = "mLL",
                    Threshold = threshold,
                    Collected = false,
                };
            }
        }

        /// <summary>
        /// Shared builder for the date-based items. Both dates are converted to UTC before
        /// subtracting, so mixed local and UTC values compare correctly.
        /// </summary>
        static LoUserActivityItem BuildUserActivity(OptimizationContext context, LicensedObject user,
            string itemId, int threshold, string store, string property, ref bool active)
        {
            DateTime? targetDate = user.GetNullDateTime(store, property);
            int? daysAgo = targetDate.HasValue
                ? (int?)Math.Round((context.CalculationDate.ToUniversalTime() - targetDate.Value.ToUniversalTime()).TotalDays)
                : (int?)null;
            active = active || (daysAgo.HasValue && daysAgo < threshold);

            return new LoUserActivityItem {
                Id = itemId,
                Threshold = threshold,
                Timestamp = targetDate,
                DaysAgo = daysAgo,
                Collected = true
            };
        }

        static LoServiceOption[] BuildCurrentUsage(IEnumerable<ServiceOptionUsage> usage)
        {
            var list = new List<LoServiceOption>();
            // When a record has no CurrentTier, its string, long and bool values are all left
            // null.
            foreach (var record in usage) {
                var m = new LoServiceOption {
                    Id = record.Id,
                    StringValue = record.CurrentTier?.StringValue,
                    LongValue = record.CurrentTier?.LongValue,
                    BoolValue = record.CurrentTier?.BoolValue,
                    Severity = record.Severety,
                    Multiplier = record.Multiplier,
                    Status = (long)record.Status
                };
                list.Add(m);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns 1 when either the model exclusion value equals 1 or a DemoExclude blob carries
        /// Exclude true. A missing blob or a null flag counts as not excluded.
        /// </summary>
        static long GetExcluded(LicensedObject user)
        {
            if (user.GetNullLong("Model", "excl") == 1) {
                return 1;
            }

            if (user.Data.TryGetValue("DemoExclude", out var b) && b != null) {
                if (b.GetNullBool("Exclude") == true) {
                    return 1;
                }
            }

            return 0;
        }

        static bool IsSigninActivityAvailable(LicensedObject user)
        {
            var aadLogon = ((JsonBlob)user.GetUserInfo()).GetNullLong("42");
            return aadLogon == 1;
        }
    }
}
