#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Alerting
{
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
/// <summary>
/// Reporting job holding a list of report definitions.
/// </summary>
[DisplayName("Reporting Job")]
public class threatsReportingJob: riskAssessmentJob
{
// Constructors
   public threatsReportingJob()
    :base()
   {
    // Sets the discriminator through the SetObjectType extension instead of assigning objectType
    // directly; the string still follows the "cyverex.graph." pattern.
    this.SetObjectType("cyverex.graph.threatsReportingJob");

   }

// Properties
     /// <summary>
         /// Sets/gets the reports
         /// </summary>
      public  report[] reports 
      {
           // Can be null or empty; no Required attribute applies.
           get
           {
               return this.GetMember<report[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
