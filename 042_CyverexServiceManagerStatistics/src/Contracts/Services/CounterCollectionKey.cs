/*
 * Holds the settings of one counter collection. ToCompexType reads its counter type and
 * classification, and its request-type flag, when it turns an aggregated counter into
 * performanceCounterData.
 */
using System;
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Models;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
   internal class CounterCollectionKey
   {
      internal string Name;
      internal int AggregationLevel;
      internal performanceCounterType CounterType;
      internal performanceCounterClassification Classification;
      internal HashSet<counterTargetSystemType> TargetTypes;
      internal Func<PerfCounterData, string> KeyBuilder;
      internal HashSet<performanceCounterType> IncludedCounterTypes;

      /// <summary>
      /// When false, ToCompexType leaves the per-kind request counts unset.
      /// </summary>
      internal bool CountRequestType;
   }
}
