/*
 * Carries the result of a backup download action as a full backupSet object from the
 * StorageManagement models, rather than the soft link the config classes use.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Microsoft.OData.Edm;
public class backupDownloadActionResult: actionResult
{
// Constructors
   public backupDownloadActionResult()
   {
    this.objectType = "cyverex.graph.backupDownloadActionResult";

   }

// Properties
     /// <summary>
         /// Sets/gets the backupSet
         /// </summary>
      public  backupSet backupSet 
      {
           // The property holds the object itself, not a reference to it.
           get
           {
               return this.GetMember<backupSet > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
