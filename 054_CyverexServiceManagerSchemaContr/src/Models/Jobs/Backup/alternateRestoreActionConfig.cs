/*
 * Configures an alternate restore agent action, which adds only a backup path string to the
 * managed host and timeouts of agentActionConfig.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class alternateRestoreActionConfig: agentActionConfig
{
// Constructors
   public alternateRestoreActionConfig()
   {
    // Overwrites the type string agentActionConfig's constructor just set.
    this.objectType = "cyverex.graph.alternateRestoreActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the backupPath
         /// </summary>
      public  string backupPath 
      {
           get
           {
               return this.GetMember<string > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
