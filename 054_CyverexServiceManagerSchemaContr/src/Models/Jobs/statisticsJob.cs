/*
 * Declares the statistics job, a job subclass that adds only its own type string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Statistics Job")]
public class statisticsJob: job
{
// Constructors
   public statisticsJob()
   {
    this.objectType = "cyverex.graph.statisticsJob";

   }

// Properties
}
}
