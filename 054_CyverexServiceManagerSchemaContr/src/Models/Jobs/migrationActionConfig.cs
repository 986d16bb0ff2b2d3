/*
 * Holds the storage configuration settings for a migration action: a server, a database name and
 * path, credentials, extra parameters, and three switches for restart, owner handling and data
 * copy. Every member is marked DefaultSet. password carries both Confidential and Encrypted, while
 * additionalParameters carries Confidential alone.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Storage Configuration")]
public class migrationActionConfig: actionConfig
{
// Constructors
   public migrationActionConfig()
   {
    // Sets this type string over whatever actionConfig's constructor assigned.
    this.objectType = "cyverex.graph.migrationActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the serverName
         /// </summary>
         [DefaultSet()]
      public  string serverName 
      {
           // No member is Required, so an instance can carry null server and database names.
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
         /// Sets/gets the databaseName
         /// </summary>
         [DefaultSet()]
      public  string databaseName 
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
         /// Sets/gets the databasePath
         /// </summary>
         [DefaultSet()]
      public  string databasePath 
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
         /// Sets/gets the userName
         /// </summary>
         [DefaultSet()]
      public  string userName 
      {
           // userName has no Confidential marker, unlike password.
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
         /// Sets/gets the password
         /// </summary>
         [DefaultSet()][Confidential()][Encrypted()]
      public  string password 
      {
           // password is the only member here marked Encrypted; keep both markers if the property
           // is renamed or moved, since code that reads the attributes finds them on this
           // property.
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
         /// Sets/gets the additionalParameters
         /// </summary>
         [DefaultSet()][Confidential()]
      public  string additionalParameters 
      {
           // additionalParameters is a single string that this class does not parse; it shares the
           // Confidential marker with password but not Encrypted.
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
         /// Sets/gets the restart
         /// </summary>
         [DefaultSet()]
      public  bool restart 
      {
           get
           {
               return this.GetMember<bool > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the ignoreOwner
         /// </summary>
         [DefaultSet()]
      public  bool ignoreOwner 
      {
           get
           {
               return this.GetMember<bool > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the copyData
         /// </summary>
         [DefaultSet()]
      public  bool copyData 
      {
           // copyData, restart and ignoreOwner are plain bools, each with two states and no
           // nullable form.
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
