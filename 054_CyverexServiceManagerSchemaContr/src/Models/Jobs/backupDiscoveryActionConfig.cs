/*
 * Configures a backup discovery action with a list of soft links to storages.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class backupDiscoveryActionConfig: actionConfig
{
// Constructors
   public backupDiscoveryActionConfig()
   {
    this.objectType = "cyverex.graph.backupDiscoveryActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the storages
         /// </summary>
      public  softLink[] storages 
      {
           // The property is an array, so several storages can be listed, and no attribute
           // requires any.
           get
           {
               return this.GetMember<softLink[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
