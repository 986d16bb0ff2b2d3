/*
 * Is a sealed schedule defined by a single required expression string, whose syntax this class
 * does not check.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public sealed class customSchedule: schedule
{
// Constructors
   public customSchedule()
   {
    this.objectType = "cyverex.graph.customSchedule";

   }

// Properties
     /// <summary>
         /// Sets/gets the expression
         /// </summary>
         [Required()]
      public  string expression 
      {
           // Required applies only when validation reads it; the setter itself takes any string.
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
