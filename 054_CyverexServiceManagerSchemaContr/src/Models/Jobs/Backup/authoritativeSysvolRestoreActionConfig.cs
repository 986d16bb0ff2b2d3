/*
 * Configures an authoritative SYSVOL restore agent action with a single makeAuthoritative flag
 * over the agentActionConfig settings.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class authoritativeSysvolRestoreActionConfig: agentActionConfig
{
// Constructors
   public authoritativeSysvolRestoreActionConfig()
   {
    this.objectType = "cyverex.graph.authoritativeSysvolRestoreActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the makeAuthoritative
         /// </summary>
      public  bool makeAuthoritative 
      {
           // Unlike the nullable flag on authoritativeRestoreActionConfig, this bool has only two
           // states.
           get
           {
               return this.GetMember<bool > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
