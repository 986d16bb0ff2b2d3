/*
 * Carries the outcome of a backup replication action as an array of replicatedBackupLocation
 * entries from the Agents models namespace.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Microsoft.OData.Edm;
public class backupReplicationActionResult: actionResult
{
// Constructors
   public backupReplicationActionResult()
   {
    this.objectType = "cyverex.graph.backupReplicationActionResult";

   }

// Properties
     /// <summary>
         /// Sets/gets the locations
         /// </summary>
      public  replicatedBackupLocation[] locations 
      {
           // The array may be empty or unset; nothing in this class prevents either.
           get
           {
               return this.GetMember<replicatedBackupLocation[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
