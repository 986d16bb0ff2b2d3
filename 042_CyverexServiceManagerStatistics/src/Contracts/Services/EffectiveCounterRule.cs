/*
 * Holds one counter rule in internal properties. Outside its assembly only ToString is visible,
 * and it joins the name and the filter for display.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
   /// <summary>
   /// EffectiveCounterRule.
   /// </summary>
   public class EffectiveCounterRule
   {
      internal string Id { get; set; }

      internal string Name { get; set; }

      internal string CounterName { get; set; }

      internal string Filter { get; set; }

      internal string Path { get; set; }

      internal IEdmEntityType ObjectType { get; set; }

      internal IEnumerable<AggregationProperty> Aggregation { get; set; }

      internal string[] Keys { get; set; }

      internal int NumberOfTopElements { get; set; }

      internal IEnumerable<string> MandatoryElements { get; set; }

      internal string OtherValueName { get; set; }

      internal string OtherValueDisplayName { get; set; }

      /// <summary>
      /// Example: Name "A" and Filter "x eq 1" give "A Filter: x eq 1". A null Name or Filter adds
      /// nothing, because string concatenation treats null as empty.
      /// </summary>
      public override string ToString()
      {
         return Name + " Filter: " + Filter;
      }
   }
}
