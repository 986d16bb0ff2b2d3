/*
 * Configures the license counter action with one forceUpdate switch over the actionConfig
 * settings.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class licenseCounterActionConfig: actionConfig
{
// Constructors
   public licenseCounterActionConfig()
   {
    this.objectType = "cyverex.graph.licenseCounterActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the forceUpdate
         /// </summary>
      public  bool forceUpdate 
      {
           // A plain bool has only two states, so there is no way here to mark it unset.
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
