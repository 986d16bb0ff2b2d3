/*
 * Declares the aggregation rule action, an actionConfig subclass whose only content is its own
 * type string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class aggregationRuleActionConfig: actionConfig
{
// Constructors
   public aggregationRuleActionConfig()
   {
    this.objectType = "cyverex.graph.aggregationRuleActionConfig";

   }

// Properties
}
}
