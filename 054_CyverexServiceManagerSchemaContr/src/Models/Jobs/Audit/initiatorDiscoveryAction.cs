/*
 * Configures initiator discovery for one managed system with the system id, an expiration period
 * bounded 1 to 999, and a list of initiatorCorrelationSettings entries. It derives from
 * actionConfig directly, not from the log collection base, so it declares its own managedSystemId.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit
{
using System;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Discover Initiator Information")]
public class initiatorDiscoveryAction: actionConfig
{
// Constructors
   public initiatorDiscoveryAction()
   {
    this.objectType = "cyverex.graph.initiatorDiscoveryAction";

   }

// Properties
     /// <summary>
         /// Sets/gets the managedSystemId
         /// </summary>
      public  string managedSystemId 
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
         /// Sets/gets the expirationPeriod
         /// </summary>
         [Range(1, 999)]
      public  int expirationPeriod 
      {
           // The bound is an attribute, so 0 or 1000 is rejected only where validation reads it; 1
           // and 999 themselves pass.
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
         /// Sets/gets the correlationSettings
         /// </summary>
      public  initiatorCorrelationSettings[] correlationSettings 
      {
           // The array may hold several entries; nothing here checks that their names are unique.
           get
           {
               return this.GetMember<initiatorCorrelationSettings[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
