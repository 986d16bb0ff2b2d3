/*
 * Turns licence-optimisation data into display strings: storage sizes, prices, the plan's and the
 * current usage of a service option, severity counts, recommendations, user-activity names,
 * statuses, licence short names and notes. The methods are independent and share no mutable state,
 * only read-only tables. GetStoreString formats numeric values for both usage formatters, and
 * SeverityOrder sets the order of FormatDifficulties' output through GetSeverityWeight. Most text
 * comes from Resource, but a few values ("0", "Active", "Inactive", "Not collected") are literals.
 */
using Cyverex.Generics;
using Cyverex.PolicyManager.Model;
using Cyverex.PolicyManager.Service.Synchronizers;
using Cyverex.PolicyManager.Synchronizers;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cyverex.PolicyManager.Licenses
{
    /// <summary>
    /// Defines the <see cref="LoHelper" />
    /// </summary>
    internal static class LoHelper
    {
        #region Fields

        /// <summary>
        /// Returned by FormatDifficulties when either input is null or no considered item has a
        /// matching usage entry.
        /// </summary>
        private const string ZeroDifficulty = "0";

        private const string CriticalConsideration = "critical";

        private const string MajorConsideration = "major";

        private const string MinorConsideration = "minor";

        /// <summary>
        /// Defines the UserActivitiyDisplayNames
        /// </summary>
        private static readonly Dictionary<string, string> UserActivitiyDisplayNames
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "adLL", Resource.LoAdLastLogon },
                { "mLL", Resource.LoM365LastLogon },
                { "eoLL", Resource.LoExchLastLogon },
                { "skypeLL", Resource.LoSkypeLastLogon },
                { "spLL", Resource.LoSpLastLogon },
                { "odLL", Resource.LoOneDriveLastLogon },
                { "teamsLL", Resource.LoTeamsLastLogon },
                { "ymLL", Resource.LoYammerLastLogon },
                { "proPlusLAct", Resource.LoProPlusLastActivated },
                { "spLA", Resource.LoServicePlanLastAssigned },
            };

        /// <summary>
        /// Units for GetStoreString, one per power of 1024, indexed by the number of divisions
        /// done.
        /// </summary>
        private static readonly string[] Size = new[] { "bytes", "kB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// Caps GetStoreString's loop so the index stops at "PB"; larger values stay in PB with a
        /// number above 1024.
        /// </summary>
        private static readonly int MaxIndex = Size.Length;

        /// <summary>
        /// Lower weight sorts first. The empty key ranks items without a severity after the named
        /// ones, and GetSeverityWeight gives unknown severities 10000 so they come last.
        /// </summary>
        private static readonly Dictionary<string, int> SeverityOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { CriticalConsideration, 10 },
            { MajorConsideration, 20 },
            { MinorConsideration, 30 },
            { "info", 40 },
            { string.Empty, 1000 },
        };

        #endregion Fields

        #region Methods

        /// <summary>
        /// Zero and negative values are returned as bare numbers with no unit, and long.MaxValue
        /// reads as unlimited.
        /// </summary>
        internal static string GetStoreString(long l)
        {
            if (l <= 0)
            {
                return l.ToString();
            }

            if (l == long.MaxValue)
            {
                return Resource.LoUnlimited;
            }

            double d = l;
            var i = 0;
            // Divides while the value is above 1024, so exactly 1024 stays in bytes as
            // "1024.0bytes", and 3145728 becomes 3 with i=2, giving "3MB" with no space.
            for (; d > 1024 && i + 1 < MaxIndex; d /= 1024, i++)
            {
            }

            // Only byte values keep one decimal; every larger unit is rounded to a whole number.
            return (i == 0 ? d.ToString("F1") : d.ToString("F0")) + Size[i];
        }

        internal static string GetConsiderationState(LoBundleItem item, LoServiceOption serviceOption)
        {
            // An item outside consideration shows the "none" text whatever the option's severity
            // is.
            return !item.Consideration ? Resource.LoNoneConsideration : serviceOption.Severity;
        }

        internal static string FormatPrice(double d, string format)
        {
            if (string.IsNullOrEmpty(format))
            {
                // Without a format, the price is shown as currency with two decimals in the
                // current culture.
                format = "C2";
            }

            return d.ToString(format);
        }

        /// <summary>
        /// Describes what the plan offers. String tiers are resolved through licenseCache, so it
        /// must not be null for that syntax. A true bool shows the "X" text, false shows absent,
        /// and a missing tier shows unassigned.
        /// </summary>
        internal static string FormatPlanUsage(ServiceOptionTier serviceOptionTier, LicenseCache licenseCache)
        {
            if (serviceOptionTier == null || serviceOptionTier.ServiceOption == null)
            {
                return Resource.LoAbsentOption;
            }

            var syntax = serviceOptionTier.ServiceOption.Syntax;

            switch (syntax)
            {
                case ServiceOptionSyntax.@string:
                {
                    var value = serviceOptionTier.Tier?.StringValue;

                    return value != null ? licenseCache.ResolveServicePlanDisplayName(value) : Resource.LoXOption;
                }

                case ServiceOptionSyntax.@long:
                {
                    return serviceOptionTier.Tier?.LongValue is long value ? GetStoreString(value) : Resource.LoXOption;
                }

                case ServiceOptionSyntax.@bool:
                {
                    return serviceOptionTier.Tier?.BoolValue is bool value
                        ? value ? Resource.LoXOption : Resource.LoAbsentOption
                        : Resource.LoUnassignedOption;
                }

                default:
                {
                    return Resource.LoAbsentOption;
                }
            }
        }

        /// <summary>
        /// Describes actual usage rather than the plan. A null usage gives unassigned for strings
        /// and not used for longs and bools.
        /// </summary>
        internal static string FormatEffectiveUsage(ServiceOptionSyntax syntax, LoServiceOption usage)
        {
            switch (syntax)
            {
                case ServiceOptionSyntax.@string:
                {
                    return usage?.StringValue != null ? Resource.LoAssignedOption : Resource.LoUnassignedOption;
                }

                case ServiceOptionSyntax.@long:
                {
                    return usage?.LongValue is long value ? GetStoreString(value) : Resource.LoNotUsedOption;
                }

                case ServiceOptionSyntax.@bool:
                {
                    return usage?.BoolValue is bool value ? value ? Resource.LoUsedOption : Resource.LoNotUsedOption : Resource.LoNotUsedOption;
                }

                default:
                {
                    return Resource.LoAbsentOption;
                }
            }
        }

        private static int GetSeverityWeight(string severity)
        {
            // Whitespace-only severities share the empty key, so they rank as "no severity" rather
            // than as unknown.
            var sev = string.IsNullOrWhiteSpace(severity) ? string.Empty : severity;

            return SeverityOrder.TryGetValue(sev, out var weight) ? weight : 10000;
        }

        /// <summary>
        /// The FormatDifficulties
        /// </summary>
        /// <param name="bundleItems">The bundleItems<see cref="LoBundleItem"/></param>
        /// <param name="currentUsage">The currentUsage<see cref="Dictionary{string, LoServiceOption}"/></param>
        /// <returns>The <see cref="string"/></returns>
        internal static string FormatDifficulties(LoBundleItem[] bundleItems, Dictionary<string, LoServiceOption> currentUsage)
        {
            if (bundleItems == null || currentUsage == null)
            {
                return ZeroDifficulty;
            }

            // The case-insensitive key merges "Major" and "major" into one counter that keeps the
            // casing seen first. Items whose ServiceOption has no usage entry are not counted.
            var sortedSeverityCounters = new SortedList<string, int>(StringComparer.OrdinalIgnoreCase) { };
            foreach (var item in bundleItems.Where(a => a.Consideration))
            {
                if (currentUsage.TryGetValue(item.ServiceOption, out var serviceOption))
                {
                    var severity = serviceOption.Severity ?? string.Empty;
                    if (!sortedSeverityCounters.TryGetValue(severity, out var v))
                    {
                        sortedSeverityCounters.Add(severity, 1);
                    }
                    else
                    {
                        sortedSeverityCounters[severity] = ++v;
                    }
                }
            }

            var sb = new StringBuilder();
            // OrderBy is stable, so severities of equal weight keep the list's alphabetical order.
            // For example, two major and one critical give "1 critical | 2 major".
            foreach (var p in sortedSeverityCounters.OrderBy(a => GetSeverityWeight(a.Key)))
            {
                if (sb.Length > 0)
                {
                    sb.Append(" | ");
                }

                sb.AppendFormat("{0} {1}", p.Value, p.Key);
            }

            return sb.Length <= 0 ? ZeroDifficulty : sb.ToString();
        }

        internal static string GetRecommendation(LoBundle bundle, double minScore, double warnScore)
        {
            // A bundle with no items is recommended whatever its score.
            if (bundle.Items == null || bundle.Items.Length == 0)
            {
                return Resource.LoRecommended;
            }

            if (bundle.Score < minScore)
            {
                return Resource.LoNotRecommended;
            }

            // With minScore 50 and warnScore 80, a score of 65 gives the warning text, and 80 or
            // more gives the plain recommendation.
            return bundle.Score < warnScore ? Resource.LoRecommendedWithWarnings : Resource.LoRecommended;
        }

        internal static string ResolveUserActivityDisplayName(string id)
        {
            if (id == null)
            {
                return null;
            }

            // The lookup ignores case, and unknown ids come back unchanged.
            UserActivitiyDisplayNames.TryGetValue(id, out var displayName);
            return displayName ?? id;
        }

        internal static string ResolveDaysAgo(long? value)
        {
            if (value == null)
            {
                return Resource.LoNever;
            }

            // Only exactly 1 uses the singular format; 0 and larger counts use the plural.
            return string.Format(value is 1L ? Resource.LoSingularDaysFormat : Resource.LoPluralDaysFormat, value);
        }

        internal static string ResolveStatus(LoUserActivityItem ua)
        {
            // Active needs a known day count strictly below the threshold. Otherwise, including
            // when the count is null, the result depends only on whether activity was collected.
            if (ua.DaysAgo != null && ua.DaysAgo < ua.Threshold)
            {
                return "Active";
            }

            return !ua.Collected ? "Not collected" : "Inactive";
        }

        internal static string ResolveLicenseShortName(string[] ids, LicenseCache licenseCache)
        {
            // Null, empty or a single "*" means no licence remains, so the text shows a revoke.
            if (ids == null || ids.Length == 0 || (ids.Length == 1 && ids[0] == "*"))
            {
                return Resource.LoRevoke;
            }

            return string.Join("; ", licenseCache.ResolveLicenseCollectionShortName(ids));
        }

        internal static string GetNotes(bool consideration, long? status, ServiceOption serviceOption)
        {
            if (!consideration)
            {
                return null;
            }

            // Status 5 and status 3 pick their own notes. Every other status falls through to the
            // violation notes, and a null option uses the default texts.
            if (status is 5L)
            {
                return serviceOption?.NotCollectedNotes ?? Resource.LoDefaultNotCollectedNotes;
            }

            if (status is 3L)
            {
                return serviceOption?.NewlyAssignedNotes ?? Resource.LoDefaultNewlyAssignedNotes;
            }

            return serviceOption?.ViolationNotes ?? Resource.LoDefaultViolationNotes;
        }

        #endregion Methods
    }
}
