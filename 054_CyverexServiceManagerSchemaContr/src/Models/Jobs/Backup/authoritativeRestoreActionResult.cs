/*
 * Declares the authoritative restore result, which adds nothing to agentActionResult except its
 * own type string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class authoritativeRestoreActionResult: agentActionResult
{
// Constructors
   public authoritativeRestoreActionResult()
   {
    this.objectType = "cyverex.graph.authoritativeRestoreActionResult";

   }

// Properties
}
}
