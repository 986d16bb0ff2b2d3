/*
 * Declares the retention job, a job subclass that adds only its own type string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Retention Job")]
public class retentionJob: job
{
// Constructors
   public retentionJob()
   {
    this.objectType = "cyverex.graph.retentionJob";

   }

// Properties
}
}
