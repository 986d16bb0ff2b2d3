/*
 * Is a statistics counter whose value is a TimeSpan, the third counter type on statsCounter next
 * to the integer and text ones.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class timeStatsCounter: statsCounter
{
// Constructors
   public timeStatsCounter()
   {
    this.objectType = "cyverex.graph.timeStatsCounter";

   }

// Properties
     /// <summary>
         /// Sets/gets the value
         /// </summary>
         [System()][DefaultSet()]
      public  TimeSpan value 
      {
           // TimeSpan here is not nullable, so the property type cannot hold null, unlike the text
           // counter's string.
           get
           {
               return this.GetMember<TimeSpan > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
