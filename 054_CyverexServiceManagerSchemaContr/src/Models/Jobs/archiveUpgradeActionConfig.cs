/*
 * Configures an archive upgrade action with one required soft link to the archive.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class archiveUpgradeActionConfig: actionConfig
{
// Constructors
   public archiveUpgradeActionConfig()
   {
    this.objectType = "cyverex.graph.archiveUpgradeActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the archive
         /// </summary>
         [Required()]
      public  softLink archive 
      {
           // Required is checked by validation reading the attribute; this getter and setter add
           // no null check.
           get
           {
               return this.GetMember<softLink > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
