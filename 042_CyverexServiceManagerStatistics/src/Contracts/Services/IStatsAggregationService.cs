using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
   /// <summary>
   /// Stats aggregation service abstraction.
   /// </summary>
   public interface IStatsAggregationService
   {
      /// <summary>
      /// Gets the rules.
      /// </summary>
      /// <returns>Task&lt;IEnumerable&lt;EffectiveCounterRule&gt;&gt;.</returns>
      Task<IEnumerable<EffectiveCounterRule>> GetRulesAsync();

      /// <summary>
      /// Processes the rule.
      /// </summary>
      /// <param name="rule">The rule.</param>
      /// <param name="token">The token.</param>
      /// <returns>Task.</returns>
      Task ProcessRuleAsync(EffectiveCounterRule rule, CancellationToken token);
   }
}
