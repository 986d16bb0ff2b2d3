/*
 * Declares the retention action, an actionConfig subclass carrying no settings beyond its type
 * string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Retention")]
public class retentionActionConfig: actionConfig
{
// Constructors
   public retentionActionConfig()
   {
    this.objectType = "cyverex.graph.retentionActionConfig";

   }

// Properties
}
}
