/*
 * Holds the settings for the database maintenance action. There are three integer thresholds
 * marked DefaultSet, for shrinking and for index rebuild or reorganization, plus switches for
 * inactive sessions and a service restart, a target storage name, and an optional maximum
 * duration. All members read and write through GetMember and SetMember, and no threshold has
 * declared bounds.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Run Database Maintenance")]
public class maintenanceActionConfig: actionConfig
{
// Constructors
   public maintenanceActionConfig()
   {
    this.objectType = "cyverex.graph.maintenanceActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the databaseShrinkUsedSpacePercentage
         /// </summary>
         [DefaultSet()]
      public  int databaseShrinkUsedSpacePercentage 
      {
           // No range attribute limits this percentage, so values outside 0 to 100 are not
           // rejected by this class.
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
         /// Sets/gets the indexRebuildFragmentation
         /// </summary>
         [DefaultSet()]
      public  int indexRebuildFragmentation 
      {
           // The rebuild and reorganization thresholds are independent; no check here keeps one
           // above the other.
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
         /// Sets/gets the indexReorganizationFragmentation
         /// </summary>
         [DefaultSet()]
      public  int indexReorganizationFragmentation 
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
         /// Sets/gets the processInactiveSessions
         /// </summary>
      public  bool processInactiveSessions 
      {
           // processInactiveSessions and restartServiceOnCompletion are the two plain bools here,
           // and neither is marked DefaultSet.
           get
           {
               return this.GetMember<bool > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the targetStorageName
         /// </summary>
      public  string targetStorageName 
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
         /// Sets/gets the restartServiceOnCompletion
         /// </summary>
      public  bool restartServiceOnCompletion 
      {
           get
           {
               return this.GetMember<bool > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the maxExecutionDuration
         /// </summary>
      public  TimeSpan? maxExecutionDuration 
      {
           // maxExecutionDuration is a nullable TimeSpan, so null means no value was supplied,
           // which differs from TimeSpan.Zero.
           get
           {
               return this.GetMember<TimeSpan? > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
