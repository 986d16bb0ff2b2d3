/*
 * Configures a backup across a list of controllers as a plain actionConfig, not an agent action.
 * Its settings are a parallelism bound, an execution history item name, a soft link to a
 * single-controller backup job, the controller links, an agent deployment option and a retention
 * switch. It sets its type string directly over whatever actionConfig's constructor assigns.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using System;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class controllersBackupActionConfig: actionConfig
{
// Constructors
   public controllersBackupActionConfig()
   {
    this.objectType = "cyverex.graph.controllersBackupActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the parallelismDegree
         /// </summary>
         [Range(1, 32)]
      public  int parallelismDegree 
      {
           // The range 1 to 32 is declared and checked by validation, not in this setter, so 33
           // would fail validation while 32 passes.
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
         /// Sets/gets the executionHistoryItemName
         /// </summary>
      public  string executionHistoryItemName 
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
         /// Sets/gets the singleControllerBackupJob
         /// </summary>
      public  softLink singleControllerBackupJob 
      {
           // singleControllerBackupJob is one soft link while controllers is an array of them; no
           // code here relates the two.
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
         /// Sets/gets the controllers
         /// </summary>
      public  softLink[] controllers 
      {
           get
           {
               return this.GetMember<softLink[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the agentDeploymentSetting
         /// </summary>
      public  agentDeploymenOption agentDeploymentSetting 
      {
           get
           {
               return this.GetMember<agentDeploymenOption > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the performBackupRetention
         /// </summary>
      public  bool performBackupRetention 
      {
           // performBackupRetention is a plain bool, with no nullable third state.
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
