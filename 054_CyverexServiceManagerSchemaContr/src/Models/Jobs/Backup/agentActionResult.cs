/*
 * Is the base result for agent actions, adding the agentCommandResult to actionResult.
 * accessBackupActionResult and authoritativeRestoreActionResult derive from it and overwrite its
 * type string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
public class agentActionResult: actionResult
{
// Constructors
   public agentActionResult()
   {
    this.objectType = "cyverex.graph.agentActionResult";

   }

// Properties
     /// <summary>
         /// Sets/gets the commandResult
         /// </summary>
      public  agentCommandResult commandResult 
      {
           // commandResult is a single object, not an array, so each result holds one command
           // result.
           get
           {
               return this.GetMember<agentCommandResult > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
