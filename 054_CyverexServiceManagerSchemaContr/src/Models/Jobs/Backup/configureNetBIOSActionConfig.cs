/*
 * Configures an agent action carrying NetBIOS and LLMNR protocol states, each as an optional
 * protocolState from the Agents models namespace, over agentActionConfig.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
public class configureNetBIOSActionConfig: agentActionConfig
{
// Constructors
   public configureNetBIOSActionConfig()
   {
    this.objectType = "cyverex.graph.configureNetBIOSActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the stateNetBIOSProtocol
         /// </summary>
      public  protocolState? stateNetBIOSProtocol 
      {
           // Both states are nullable, so either can be null while the other holds a value, and
           // null is distinct from every protocolState member.
           get
           {
               return this.GetMember<protocolState? > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the stateLLMNRProtocol
         /// </summary>
      public  protocolState? stateLLMNRProtocol 
      {
           get
           {
               return this.GetMember<protocolState? > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
