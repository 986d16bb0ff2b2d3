/*
 * Declares the complete restore agent action, which adds no settings to agentActionConfig beyond
 * its own type string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class completeRestoreActionConfig: agentActionConfig
{
// Constructors
   public completeRestoreActionConfig()
   {
    this.objectType = "cyverex.graph.completeRestoreActionConfig";

   }

// Properties
}
}
