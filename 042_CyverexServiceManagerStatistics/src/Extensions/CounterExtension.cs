/*
 * Turns aggregated counters into performanceCounterData, and sums, compares and re-times timeline
 * items. The counter totals come from AggregatedCounterData and the type fields from the
 * collection key. The AgggregateStats overloads build a new item holding the sums.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using System.Collections.Generic;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Statistics.Extensions
{
   internal static class CounterExtension
   {
      public static performanceCounterData ToCompexType(this AggregatedCounterData counter, CounterCollectionKey counterCollectionKey)
      {
         // A null counter gives null. The key is read without a check, so it must not be null when
         // the counter is set.
         if (counter == null)
         {
            return null;
         }

         // Duration is the last report time minus the first. If the last report time was never
         // moved, it is zero, because the constructor sets both times alike.
         var c = new performanceCounterData
         {
            name = counter.Name,
            counterType = counterCollectionKey.CounterType,
            classification = counterCollectionKey.Classification,
            totalBytesProcessed = counter.BytesProcessed,
            totalItemsProcessed = counter.ItemsProcessed,
            totalProcessingTime = counter.TimeElapsed,
            totalRequestCount = counter.TotalRequestCount,
            aggregationLevel = counter.AggregationLevel,
            duration = counter.LastReportTime - counter.FirstReportTime,
         };

         // The per-kind counts are copied only when the key asks for them. Otherwise they keep
         // their defaults.
         if (counterCollectionKey.CountRequestType)
         {
            c.createRequestCount = counter.CreateRequestCount;
            c.deleteRequestCount = counter.DeleteRequestCount;
            c.otherRequestCount = counter.OtherRequestCount;
            c.readRequestCount = counter.ReadRequestCount;
            c.updateRequestCount = counter.UpdateRequestCount;
         }

         return c;
      }

      public static changeTimeLineItem AgggregateStats(this IEnumerable<changeTimeLineItem> items)
      {
         // A null sequence gives an empty item, and an empty sequence gives sums of zero.
         if (items == null)
         {
            return new changeTimeLineItem();
         }
         else
         {
            return new changeTimeLineItem
            {
               created = items.Sum(item => item.created),
               modified = items.Sum(item => item.modified),
               deleted = items.Sum(item => item.deleted),
               undeleted = items.Sum(item => item.undeleted),
               alerts = items.Sum(item => item.alerts),
            };
         }
      }

      public static alertTimeLineItem AgggregateStats(this IEnumerable<alertTimeLineItem> items)
      {
         alertTimeLineItem alert = new();
         if (items?.Any() != true)
         {
            return alert;
         }

         // Each severity except the default value is summed, with 0 for a missing value. For
         // example, 2 and 3 give 5.
         foreach (var valueName in Enum.GetValues<severity>().Where(c => c != default(severity)).Select(c => c.ToString()))
         {
            alert.Set(valueName, items.Sum(item => item.Get(valueName, 0)), false);
         }

         return alert;
      }

      public static bool EqualsTo(this alertTimeLineItem left, alertTimeLineItem right)
      {
         // Two nulls are equal, and one null alone is never equal.
         if (left == null || right == null)
         {
            return left == right;
         }

         if (left == right)
         {
            return true;
         }

         // This compares the property counts first. Then the loop checks every severity name,
         // including the default, and reads a missing value as 0.
         if (left.Properties.Count != right.Properties.Count)
         {
            return false;
         }

         foreach (var valueName in Enum.GetNames<severity>())
         {
            if (left.Get(valueName, 0) != right.Get(valueName, 0))
            {
               return false;

            }
         }

         return true;
      }

      public static alertTimeLineItem WithPeriodTime(this alertTimeLineItem item, DateTime periodTime)
      {
         // A null item, or one already at that time, is returned as it is. Otherwise the time is
         // set on a clone.
         if (item == null || item.periodTime == periodTime)
         {
            return item;
         }

         item = item.Clone<alertTimeLineItem>();
         item.periodTime = periodTime;
         return item;
      }
   }
}
