/*
 * Configures a system backup agent action with a list of backupLocation targets and a passphrase,
 * on top of agentActionConfig.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
public class systemBackupActionConfig: agentActionConfig
{
// Constructors
   public systemBackupActionConfig()
   {
    // Replaces the type string agentActionConfig's constructor set.
    this.objectType = "cyverex.graph.systemBackupActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the locations
         /// </summary>
      public  backupLocation[] locations 
      {
           // locations is an array, so one action can name several backup locations; nothing here
           // checks that it is non-empty.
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
         /// Sets/gets the passphrase
         /// </summary>
      public  string passphrase 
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
