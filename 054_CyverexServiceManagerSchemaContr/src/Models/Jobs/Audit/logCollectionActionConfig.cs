/*
 * Holds the settings shared by the log collection actions: the target managed system id and a list
 * of ignored event names. Active Directory collection and the cloud collection base both derive
 * from it, and each overwrites the type string this constructor sets.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit
{
using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Log Collection Action")]
public class logCollectionActionConfig: actionConfig
{
// Constructors
   public logCollectionActionConfig()
   {
    this.objectType = "cyverex.graph.logCollectionActionConfig";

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
         /// Sets/gets the ignoredEvents
         /// </summary>
      public  string[] ignoredEvents 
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
}
}
