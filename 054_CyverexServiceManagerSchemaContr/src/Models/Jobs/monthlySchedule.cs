#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
using RangeAttribute = System.ComponentModel.DataAnnotations.RangeAttribute;
/// <summary>
/// Schedule that repeats by month. All three properties are marked Required, so a monthly schedule
/// is incomplete without a day, a period and a start time.
/// </summary>
public sealed class monthlySchedule: schedule
{
// Constructors
   public monthlySchedule()
   {
    // The type discriminator string follows the "cyverex.graph." prefix plus the class name. Keep
    // it in step with the class name when renaming.
    this.objectType = "cyverex.graph.monthlySchedule";

   }

// Properties
     /// <summary>
         /// Sets/gets the monthDay
         /// </summary>
         [Required()]
      public  monthDay monthDay 
      {
           get
           {
               return this.GetMember<monthDay > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the period
         /// </summary>
         [Required()][Range(1, 2147483647)]
      public  int period 
      {
           // Range(1, 2147483647) rejects zero and negative periods. The upper bound is
           // int.MaxValue, so every positive int passes.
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
         /// Sets/gets the startTime
         /// </summary>
         [Required()]
      public  TimeOfDay startTime 
      {
           get
           {
               return this.GetMember<TimeOfDay > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
