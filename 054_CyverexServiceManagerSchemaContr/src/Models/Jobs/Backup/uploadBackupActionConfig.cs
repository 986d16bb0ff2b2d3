/*
 * Configures an agent action for one backup, named by backupId, with a single source location, one
 * or more target locations, and a replicationOption choice. The location types come from the
 * Agents models namespace, and the rest of the settings from agentActionConfig.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
public class uploadBackupActionConfig: agentActionConfig
{
// Constructors
   public uploadBackupActionConfig()
   {
    this.objectType = "cyverex.graph.uploadBackupActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the backupId
         /// </summary>
      public  string backupId 
      {
           // backupId is a plain string with no Required marker.
           get
           {
               return this.GetMember<string > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the sourceLocation
         /// </summary>
      public  backupLocation sourceLocation 
      {
           get
           {
               return this.GetMember<backupLocation > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the targetLocations
         /// </summary>
      public  backupLocation[] targetLocations 
      {
           // The source is a single backupLocation and the targets are an array; no check here
           // stops the source from also appearing among the targets.
           get
           {
               return this.GetMember<backupLocation[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the replicationOption
         /// </summary>
      public  replicationOption replicationOption 
      {
           get
           {
               return this.GetMember<replicationOption > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
