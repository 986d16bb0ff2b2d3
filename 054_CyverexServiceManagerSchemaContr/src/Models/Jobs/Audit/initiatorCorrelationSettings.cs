/*
 * Holds one named correlation entry: a name, a display name and four integer time frame bounds,
 * one lower/upper pair and one audit start/stop pair. It derives directly from GraphObject, sets
 * no type string in its constructor, and initiatorDiscoveryAction uses it as an array element.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Initiator Correlation Settings")]
public class initiatorCorrelationSettings: Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject
{
// Constructors
/// <summary>
 /// Creates an instance of class.
 /// </summary>
   public initiatorCorrelationSettings()
   {
   

   }

// Properties
     /// <summary>
         /// Sets/gets the name
         /// </summary>
      public  string name 
      {
           // name and displayName have no Required marker, so an entry may lack either.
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
         /// Sets/gets the displayName
         /// </summary>
      public  string displayName 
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
         /// Sets/gets the lowerTimeFrame
         /// </summary>
      public  int lowerTimeFrame 
      {
           // Neither setter compares lowerTimeFrame with upperTimeFrame, so any ordering between
           // the pair must be enforced by whatever consumes these settings.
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
         /// Sets/gets the upperTimeFrame
         /// </summary>
      public  int upperTimeFrame 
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
     /// <summary>
         /// Sets/gets the auditStartTimeFrame
         /// </summary>
      public  int auditStartTimeFrame 
      {
           // auditStartTimeFrame and auditStopTimeFrame likewise carry no range attribute or
           // cross-check, unlike expirationPeriod on the discovery action, which is bounded 1 to
           // 999.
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
         /// Sets/gets the auditStopTimeFrame
         /// </summary>
      public  int auditStopTimeFrame 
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
