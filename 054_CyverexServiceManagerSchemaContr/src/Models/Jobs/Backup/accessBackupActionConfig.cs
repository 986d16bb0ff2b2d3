/*
 * Configures an agent action on a backup set with a soft link to the set, a passphrase and an
 * encryption flag, on top of the managed host and timeouts of agentActionConfig.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class accessBackupActionConfig: agentActionConfig
{
// Constructors
   public accessBackupActionConfig()
   {
    // agentActionConfig's constructor sets its own type string first; this assignment replaces it.
    this.objectType = "cyverex.graph.accessBackupActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the backupSet
         /// </summary>
      public  softLink backupSet 
      {
           get
           {
               return this.GetMember<softLink > ( );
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
     /// <summary>
         /// Sets/gets the isEncrypted
         /// </summary>
      public  bool isEncrypted 
      {
           // isEncrypted and passphrase are independent members; no code here requires a
           // passphrase when the flag is true.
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
