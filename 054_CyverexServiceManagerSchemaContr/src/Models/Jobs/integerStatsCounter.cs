/*
 * Is a statistics counter holding an integer value, labeled through the name property of
 * statsCounter.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class integerStatsCounter: statsCounter
{
// Constructors
   public integerStatsCounter()
   {
    // Assigns the objectType property that statsCounter declares, since statsCounter's constructor
    // does not assign it.
    this.objectType = "cyverex.graph.integerStatsCounter";

   }

// Properties
     /// <summary>
         /// Sets/gets the value
         /// </summary>
         [System()][DefaultSet()]
      public  int value 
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
