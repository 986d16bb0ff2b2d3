/*
 * Scores candidate license bundles against a user's service-option usage and picks one to
 * recommend. CalcConsideration marks each service option a bundle would fall short on and scores
 * the bundle as 100 minus the sum of those options' multipliers; bundles without licenses go
 * through CalcReclaimLicense instead. CalcRecommendedBundle drops negative scores and picks the
 * highest-scoring bundle at or above the context's minimum, breaking ties by lower cost.
 * FilterBundles decides whether the revoke bundle is offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Model;

namespace Cyverex.PolicyManager.Licenses.Optimization
{
    internal static class Optimizer
    {
        /// <summary>
        /// Score of a bundle with no shortfall; each penalty is subtracted from this value.
        /// </summary>
        private const double MaxScore = 100d;
        /// <summary>
        /// With true, bundles are ordered by score descending and then by cost ascending, so a
        /// sorted set's Min is the best bundle.
        /// </summary>
        private static readonly BundleCostComparer BundleComparer = new BundleCostComparer(true);
        internal static readonly ModelCostSavingComparer ModelCostSavingDescComparerInstance = new ModelCostSavingComparer(false);

        /// <summary>
        /// Orders models by RecommenedCostSaving; false, as in the shared instance, puts the
        /// largest saving first.
        /// </summary>
        internal sealed class ModelCostSavingComparer : IComparer<LoModel>
        {
            private readonly bool asc;
            internal ModelCostSavingComparer(bool asc)
            {
                this.asc = asc;
            }
            public int Compare(LoModel x, LoModel y)
            {
                return asc ? x.RecommenedCostSaving.CompareTo(y.RecommenedCostSaving) : y.RecommenedCostSaving.CompareTo(x.RecommenedCostSaving);
            }
        }
        private sealed class BundleCostComparer : IComparer<LoBundle>
        {
            private readonly bool asc;
            internal BundleCostComparer(bool asc)
            {
                this.asc = asc;
            }
            public int Compare(LoBundle x, LoBundle y)
            {
                int result;
                if (asc)
                {
                    result = y.Score.CompareTo(x.Score);
                    if (result == 0)
                        result = x.Cost.CompareTo(y.Cost);
                }
                else
                {
                    result = x.Score.CompareTo(y.Score);
                    if (result == 0)
                        result = y.Cost.CompareTo(x.Cost);
                }
                return result;
            }
        }

        /// <summary>
        /// An option counts against the bundle in two cases: the bundle doesn't cover it and the
        /// user uses it (tier level above 0) or it was newly assigned, or the bundle covers it at a
        /// lower tier than the user's current one. E.g. an uncovered option with multiplier 30,
        /// plus one with multiplier 5 used at tier 2 but covered at tier 1, gives 100 - 35 = 65.
        /// The score can drop below 0.
        /// </summary>
        internal static void CalcConsideration(OptimizationContext context, LoBundle bundle, IEnumerable<ServiceOptionUsage> usage)
        {
            List<LoBundleItem> bi = new List<LoBundleItem>();
            string[] bundleLicenses = bundle.Licenses;
            if (bundleLicenses == null || bundleLicenses.Length == 0)
            {
                CalcReclaimLicense(context, bundle, usage);
                return;
            }
            Dictionary<string, ServiceOptionTier> soTier = context.GetServiceOptionTierByLicense(bundleLicenses);
            double score = 0d;
            foreach (ServiceOptionUsage item in usage)
            {
                LoBundleItem loBunldeItem = new LoBundleItem()
                {
                    ServiceOption = item.Id
                };
                ServiceOptionTier ext;
                if (!soTier.TryGetValue(item.Id, out ext) || ext == null)
                {
                    if (item.CurrentTier.Level > 0 || item.Status == ServiceOptionUsageStatus.AssignedNewlyAndUsedPartially || item.Status == ServiceOptionUsageStatus.AssignedNewlyAndUnused)
                    {
                        loBunldeItem.Consideration = true;
                        score += context.GetServiceOptionMultiplier(item.Id);
                    }
                }
                else
                {
                    if (item.CurrentTier.Level > ext.Tier.Level)
                    {
                        loBunldeItem.Consideration = true;
                        score += context.GetServiceOptionMultiplier(item.Id);
                    }
                }
                bi.Add(loBunldeItem);
            }
            bundle.Items = bi.ToArray();
            bundle.Score = MaxScore - score;
        }

        internal static IEnumerable<LoBundle> CalcRecommendedBundle(OptimizationContext context, IEnumerable<LoBundle> bundles, out LoBundle recommended)
        {
            recommended = null;
            if (bundles == null)
                return null;
            // This lazy filter is what gets returned, so the result still holds bundles below
            // MinAllowedScore.
            bundles = bundles.Where(a => a.Score >= 0d);
            // Bundles with equal score and cost compare as equal, so the set keeps only the first
            // one added, and only that one can be recommended.
            SortedSet<LoBundle> sortedBundles = new SortedSet<LoBundle>(BundleComparer);
            foreach (LoBundle item in bundles)
            {
                if (item.Score < context.MinAllowedScore)
                    continue;
                sortedBundles.Add(item);// descending
            }
            if (sortedBundles.Count > 0)
                recommended = sortedBundles.Min;
            return bundles;
        }

        /// <summary>
        /// For an inactive user only the revoke bundle, which has no licenses, is returned if there
        /// is one. For an active user it is kept only when its score is exactly 100, meaning the
        /// user would lose nothing, and is removed otherwise. Arrays with no revoke bundle come
        /// back unchanged.
        /// </summary>
        internal static LoBundle[] FilterBundles(LoBundle[] bundles, bool activeUser)
        {
            if (bundles == null)
                return null;
            LoBundle revokeBundle = bundles.FirstOrDefault(a => a.Licenses == null || a.Licenses.Length == 0);
            if (revokeBundle != null)
            {
                if (!activeUser)
                    return new LoBundle[] { revokeBundle };
                if (revokeBundle.Score == MaxScore)
                    return bundles; // revoke bundle has recommended score
                else
                    return bundles.Where(a => revokeBundle != a).ToArray(); // exlude revoke bundle
            }
            return bundles;
        }

        /// <summary>
        /// Nothing is covered in a revoke bundle, so every option the user uses or was newly
        /// assigned counts against it.
        /// </summary>
        private static void CalcReclaimLicense(OptimizationContext context, LoBundle bundle, IEnumerable<ServiceOptionUsage> usage)
        {
            List<LoBundleItem> bi = new List<LoBundleItem>();
            double score = 0d;
            foreach (ServiceOptionUsage item in usage)
            {
                LoBundleItem loBunldeItem = new LoBundleItem()
                {
                    ServiceOption = item.Id
                };
                bool used = item.CurrentTier.Level > 0 || item.Status == ServiceOptionUsageStatus.AssignedNewlyAndUsedPartially || item.Status == ServiceOptionUsageStatus.AssignedNewlyAndUnused;
                loBunldeItem.Consideration = used;
                score += used ? context.GetServiceOptionMultiplier(item.Id) : 0d;
                bi.Add(loBunldeItem);
            }
            bundle.Items = bi.ToArray();
            bundle.Score = MaxScore - score;
        }
    }
}
