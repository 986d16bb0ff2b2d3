/*
 * Holds the settings for collecting Active Directory audit logs. On top of the managed system and
 * ignored events inherited from logCollectionActionConfig, it adds controller and attribute
 * exclusions, event identifiers, a parallelism bound and a stale-session switch. Every property
 * keeps no field of its own and reads and writes through the GetMember and SetMember calls.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit
{
using System;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Collect Active Directory Audit Logs")]
public class activeDirectoryLogCollectionAction: logCollectionActionConfig
{
// Constructors
   public activeDirectoryLogCollectionAction()
   {
    // logCollectionActionConfig's constructor runs first and stores its own type string; this line
    // then overwrites it, so an instance reports this class's string.
    this.objectType = "cyverex.graph.activeDirectoryLogCollectionAction";

   }

// Properties
     /// <summary>
         /// Sets/gets the excludedControllers
         /// </summary>
      public  string[] excludedControllers 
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
         /// Sets/gets the parallelismDegree
         /// </summary>
         [Range(1, 32)]
      public  int parallelismDegree 
      {
           // The 1 to 32 limit is an attribute, not a check in this setter, so it applies only
           // when validation reads it: 1 and 32 pass, 33 fails.
           get
           {
               return this.GetMember<int > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the eventIdentifiers
         /// </summary>
      public  int[] eventIdentifiers 
      {
           get
           {
               return this.GetMember<int[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the excludedAttributes
         /// </summary>
      public  string[] excludedAttributes 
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
         /// Sets/gets the cleanupStaleSessions
         /// </summary>
      public  bool cleanupStaleSessions 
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
}
}
