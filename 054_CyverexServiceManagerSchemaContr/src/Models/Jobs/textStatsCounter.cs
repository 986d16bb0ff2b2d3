/*
 * Is a statistics counter holding a string value, alongside the integer and time counters that
 * also derive from statsCounter.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class textStatsCounter: statsCounter
{
// Constructors
   public textStatsCounter()
   {
    this.objectType = "cyverex.graph.textStatsCounter";

   }

// Properties
     /// <summary>
         /// Sets/gets the value
         /// </summary>
         [System()][DefaultSet()]
      public  string value 
      {
           // The value is a string, so unlike the integer counter it can be null.
           get
           {
               return this.GetMember<string > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
