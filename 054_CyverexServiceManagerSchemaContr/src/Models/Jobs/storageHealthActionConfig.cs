/*
 * Configures the storage health check action with one switch for running in maintenance mode.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Storage Health Check")]
public class storageHealthActionConfig: actionConfig
{
// Constructors
   public storageHealthActionConfig()
   {
    this.objectType = "cyverex.graph.storageHealthActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the executeInMaintenanceMode
         /// </summary>
      public  bool executeInMaintenanceMode 
      {
           // A plain bool gives only true or false, with no unset state of its own.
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
