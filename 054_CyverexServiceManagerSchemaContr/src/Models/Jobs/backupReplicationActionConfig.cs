/*
 * Configures backup replication as a workflowActionConfig, not an agent action. It holds soft
 * links to source and target storages and to specific source backups, plus a switch to skip cloud
 * backups.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class backupReplicationActionConfig: workflowActionConfig
{
// Constructors
   public backupReplicationActionConfig()
   {
    this.objectType = "cyverex.graph.backupReplicationActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the targetStorages
         /// </summary>
      public  softLink[] targetStorages 
      {
           // Source and target lists are separate arrays; nothing here stops a storage from
           // appearing in both, or either list from being empty.
           get
           {
               return this.GetMember<softLink[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the sourceStorages
         /// </summary>
      public  softLink[] sourceStorages 
      {
           get
           {
               return this.GetMember<softLink[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the sourceBackups
         /// </summary>
      public  softLink[] sourceBackups 
      {
           // sourceBackups selects by backup rather than by storage; nothing here ties its entries
           // to sourceStorages.
           get
           {
               return this.GetMember<softLink[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the skipCloudBackups
         /// </summary>
      public  bool skipCloudBackups 
      {
           // skipCloudBackups is a plain bool with no declared default in this class.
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
