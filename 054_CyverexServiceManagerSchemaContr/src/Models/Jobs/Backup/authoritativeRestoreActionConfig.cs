/*
 * Configures an authoritative restore run by an agent with a list of subtrees, an optional version
 * increment and an optional flag for a complete authoritative restore, layered on
 * agentActionConfig.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class authoritativeRestoreActionConfig: agentActionConfig
{
// Constructors
   public authoritativeRestoreActionConfig()
   {
    this.objectType = "cyverex.graph.authoritativeRestoreActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the subtree
         /// </summary>
      public  string[] subtree 
      {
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
         /// Sets/gets the versionIncrement
         /// </summary>
      public  long? versionIncrement 
      {
           // versionIncrement is a nullable long, so null means not supplied and any value in
           // long's range fits; no bounds are declared.
           get
           {
               return this.GetMember<long? > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the completeAuthoritativeRestore
         /// </summary>
      public  bool? completeAuthoritativeRestore 
      {
           // completeAuthoritativeRestore is a nullable bool, giving three states: true, false or
           // not supplied.
           get
           {
               return this.GetMember<bool? > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
