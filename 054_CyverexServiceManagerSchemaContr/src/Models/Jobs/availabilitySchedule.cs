/*
 * Extends weeklySchedule with an optional endTime whose type, TimeOfDay, comes from the OData EDM
 * library.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class availabilitySchedule: weeklySchedule
{
// Constructors
   public availabilitySchedule()
   {
    this.objectType = "cyverex.graph.availabilitySchedule";

   }

// Properties
     /// <summary>
         /// Sets/gets the endTime
         /// </summary>
         public  TimeOfDay? endTime 
      {
           // The property is nullable, so null means no end time was set.
           get
           {
               return this.GetMember<TimeOfDay? > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
