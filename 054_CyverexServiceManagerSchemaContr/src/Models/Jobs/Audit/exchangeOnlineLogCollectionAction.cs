/*
 * Configures Exchange Online audit log collection with a parallelism bound, a page size, a client
 * timeout and a log source enum, on top of the cloud reconciliation settings. Its members match
 * those of the Microsoft 365 unified log action, except that it has no record type list and uses a
 * different enum type.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit
{
using System;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Collect Exchange Online Audit Log")]
public class exchangeOnlineLogCollectionAction: cloudLogCollectionActionConfig
{
// Constructors
   public exchangeOnlineLogCollectionAction()
   {
    // Three constructors set a type string in turn (logCollectionActionConfig, then
    // cloudLogCollectionActionConfig, then this one), and this last value is the one kept.
    this.objectType = "cyverex.graph.exchangeOnlineLogCollectionAction";

   }

// Properties
     /// <summary>
         /// Sets/gets the parallelismDegree
         /// </summary>
         [Range(1, 32)]
      public  int parallelismDegree 
      {
           // The range 1 to 32 is declared but not checked in this setter; pageSize and
           // clientTimeout below carry no declared bounds at all.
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
         /// Sets/gets the pageSize
         /// </summary>
      public  int pageSize 
      {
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
         /// Sets/gets the clientTimeout
         /// </summary>
      public  int clientTimeout 
      {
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
         /// Sets/gets the logSource
         /// </summary>
      public  exchangeOnlineLogSource logSource 
      {
           get
           {
               return this.GetMember<exchangeOnlineLogSource > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
