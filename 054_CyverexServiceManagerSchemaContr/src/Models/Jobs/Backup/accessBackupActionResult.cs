/*
 * Carries what an access-backup agent action returns: the backup file, the file paths resolved for
 * it, a soft link to the backup, a storage id and a passphrase. It also has the agent command
 * result from agentActionResult. Its constructor's type string replaces the one
 * agentActionResult's constructor sets just before it.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class accessBackupActionResult: agentActionResult
{
// Constructors
   public accessBackupActionResult()
   {
    this.objectType = "cyverex.graph.accessBackupActionResult";

   }

// Properties
     /// <summary>
         /// Sets/gets the backupFile
         /// </summary>
      public  string backupFile 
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
         /// Sets/gets the resolvedFilePaths
         /// </summary>
      public  string[] resolvedFilePaths 
      {
           // resolvedFilePaths is a separate array from backupFile; nothing here links their
           // contents or requires either to be set.
           get
           {
               return this.GetMember<string[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the backup
         /// </summary>
      public  softLink backup 
      {
           // backup refers to its target by soft link, while storageId is held as a plain string
           // id.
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
         /// Sets/gets the storageId
         /// </summary>
      public  string storageId 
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
