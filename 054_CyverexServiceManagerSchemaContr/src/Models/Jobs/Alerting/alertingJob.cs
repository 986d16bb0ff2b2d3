/*
 * Declares the alerting job, a riskAssessmentJob subclass with no members of its own; its
 * constructor only sets its type string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Alerting
{
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Alerting Job")]
public class alertingJob: riskAssessmentJob
{
// Constructors
   public alertingJob()
   {
    this.objectType = "cyverex.graph.alertingJob";

   }

// Properties
}
}
