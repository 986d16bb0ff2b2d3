/*
 * Declares the protected objects counter action, an actionConfig subclass that adds only its type
 * string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class protectedObjectsCounterActionConfig: actionConfig
{
// Constructors
   public protectedObjectsCounterActionConfig()
   {
    this.objectType = "cyverex.graph.protectedObjectsCounterActionConfig";

   }

// Properties
}
}
