/*
 * Turns job statistics counters into one line of text and merges counters that share a name.
 * ToText writes each integer, time or text counter as "name: value" and joins the entries with ";
 * ". GroupCounters sums integer and time counters per name and joins text values, so its output
 * can be passed straight to ToText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs
{
    internal static class StatsExtension
    {
        internal static string ToText(this IEnumerable<statsCounter> counters)
        {
            // Null or empty input gives null, not an empty string.
            if (counters == null || !counters.Any()) return null;

            return string.Join("; ", counters.Select(item =>
            {
                if (item is integerStatsCounter int_item)
                    return item.name + ": " + int_item.Get("value");
                else if (item is timeStatsCounter time_item)
                {
                    if (time_item.Get("value") is TimeSpan time_value)
                        return $"{item.name}: {time_value.TrimMilliseconds()}";
                }
                else if (item is textStatsCounter text_item)
                    return $"{item.name}: {text_item.Get("value")}";

                // Time counters whose value is not a TimeSpan, and counters of any other type,
                // become empty entries that still add a "; " separator.
                return string.Empty;
            }));
        }

        internal static IEnumerable<statsCounter> GroupCounters(this IEnumerable<statsCounter> counters, bool numbersOnly)
        {
            if (counters == null || !counters.Any()) return Array.Empty<statsCounter>();

            var result = new List<statsCounter>();

            foreach (var group in counters.GroupBy(item => item.name))
            {
                // A name shared by counters of different types is dropped entirely; an integer and
                // a text counter both named "rows" give no result.
                if (group.Select(item => item.GetType()).Distinct().Count() > 1)
                    continue;

                // With numbersOnly set, only integer groups survive, because time and text groups
                // fail the later conditions.
                if (group.First() is integerStatsCounter)
                {
                    var items = group.OfType<integerStatsCounter>();
                    result.Add(new integerStatsCounter
                    {
                        name = group.Key,
                        value = items.Sum(item => item.value)
                    });
                }
                else if (!numbersOnly && group.First() is timeStatsCounter)
                {
                    var items = group.OfType<timeStatsCounter>();
                    // Durations are added as ticks, so 1.5 s and 2 s give 3.5 s.
                    result.Add(new timeStatsCounter
                    {
                        name = group.Key,
                        value = new TimeSpan(items.Sum(item => item.value.Ticks))
                    });
                }
                else if (!numbersOnly && group.First() is textStatsCounter)
                {
                    var items = group.OfType<textStatsCounter>();
                    result.Add(new textStatsCounter
                    {
                        name = group.Key,
                        value = string.Join("; ", items.Select(c => c.value))
                    });
                }
            }

            return result;
        }
    }
}
