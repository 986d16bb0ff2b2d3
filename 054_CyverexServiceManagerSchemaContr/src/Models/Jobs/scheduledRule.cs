#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
/// <summary>
/// Base class for rules that run on a schedule. The schedule property has no Required attribute, so
/// it may be null.
/// </summary>
public abstract class scheduledRule: rule
{
// Constructors
/// <summary>
 /// Creates an instance of class.
 /// </summary>
   public scheduledRule()
   {
   

   }

// Properties
     /// <summary>
         /// Sets/gets the schedule
         /// </summary>
         public  schedule schedule 
      {
           get
           {
               return this.GetMember<schedule > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the nextRunDateTime
         /// </summary>
         [DefaultSet()][Computed()]
      public  DateTime? nextRunDateTime 
      {
           // Marked Computed and DefaultSet, so this value is produced by the service rather than
           // supplied by clients.
           get
           {
               return this.GetMember<DateTime? > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
