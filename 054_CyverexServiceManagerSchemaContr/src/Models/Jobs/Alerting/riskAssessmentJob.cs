#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Alerting
{
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
/// <summary>
/// Abstract base shared by the alerting job and the threats reporting job. It has a protected
/// constructor, so it cannot be created directly.
/// </summary>
public abstract class riskAssessmentJob: job
{
// Constructors
/// <summary>
 /// Creates an instance of class.
 /// </summary>
   protected riskAssessmentJob()
   {
   

   }

// Properties
}
}
