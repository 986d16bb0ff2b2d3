/*
 * Sums integer counters across restore contexts by name, so contexts reporting "created" as 2 and
 * 3 give one "created" of 5. Other counter kinds are dropped, and null or empty input yields an
 * empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Backup.Extensions;

internal static class CounterExtension {
  public static statsCounter[] MergeCounters(this IEnumerable<RestoreContext> contexts) {
    if (contexts == null || !contexts.Any())
      return Array.Empty<statsCounter>();

    var counters = contexts.SelectMany(ctx => ctx.GetCounters()).OfType<integerStatsCounter>()
      .GroupBy(ctr => ctr.name).Select(g => new integerStatsCounter {
        name = g.Key,
        value = g.Sum(ctr => ctr.value)
      }).ToArray();

    return counters;
  }
}
