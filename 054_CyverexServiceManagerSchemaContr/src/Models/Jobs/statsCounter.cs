#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
/// <summary>
/// Abstract base for named counters. Each subclass sets objectType in its constructor to pick the
/// value type.
/// </summary>
public abstract class statsCounter: Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject
{
// Constructors
/// <summary>
 /// Creates an instance of class.
 /// </summary>
   protected statsCounter()
   {
   

   }

// Properties
     [System()]
     /// <summary>
         /// Sets/gets the objectType
         /// </summary>
      public  string objectType 
      {
           // Marked System, and written by the subclass constructors; changing it breaks type
           // identification.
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
         /// Sets/gets the name
         /// </summary>
         [System()][DefaultSet()]
      public  string name 
      {
           // System and DefaultSet: part of the default property set and not meant for user
           // editing.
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
