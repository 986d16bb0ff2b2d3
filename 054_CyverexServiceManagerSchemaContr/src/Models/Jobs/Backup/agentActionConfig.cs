/*
 * Holds the base settings for actions that an agent runs on a managed host: a required soft link
 * to the host and three optional timeouts. The access, restore, NetBIOS, system backup and upload
 * configs in this namespace all derive from it and overwrite the type string set here.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class agentActionConfig: workflowActionConfig
{
// Constructors
   public agentActionConfig()
   {
    this.objectType = "cyverex.graph.agentActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the managedHost
         /// </summary>
         [Required()]
      public  softLink managedHost 
      {
           // Required is an attribute, so a missing host is caught only where the attribute is
           // checked, not in this setter.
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
         /// Sets/gets the startTimeout
         /// </summary>
      public  int? startTimeout 
      {
           // The timeouts are nullable, so null means no value was supplied and stays distinct
           // from 0; no unit is stated here.
           get
           {
               return this.GetMember<int? > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the executionTimeout
         /// </summary>
      public  int? executionTimeout 
      {
           get
           {
               return this.GetMember<int? > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the heartBeatTimeout
         /// </summary>
      public  int? heartBeatTimeout 
      {
           get
           {
               return this.GetMember<int? > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
