/*
 * Configures collection of the Microsoft 365 unified audit log with record types to collect, a
 * parallelism bound, a unifiedLogSource choice, a page size and a client timeout. These sit on top
 * of the cloud reconciliation and base log collection settings. Its constructor's type string is
 * the last of three assigned during construction and is the one that remains.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit
{
using System;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Collect Microsoft 365 Unified Log")]
public class office365UnifiedLogCollectionAction: cloudLogCollectionActionConfig
{
// Constructors
   public office365UnifiedLogCollectionAction()
   {
    this.objectType = "cyverex.graph.office365UnifiedLogCollectionAction";

   }

// Properties
     /// <summary>
         /// Sets/gets the auditLogRecordTypes
         /// </summary>
      public  string[] auditLogRecordTypes 
      {
           // The record types are free strings, with no enum or attribute restricting their values
           // in this class.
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
           // The range 1 to 32 is declared and enforced by validation rather than by this setter,
           // so 0 fails it.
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
      public  unifiedLogSource logSource 
      {
           get
           {
               return this.GetMember<unifiedLogSource > ( );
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
}
}
