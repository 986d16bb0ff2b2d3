/*
 * Declares the maintenance job, a job subclass that adds nothing but its own type string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Maintenance Job")]
public class maintenanceJob: job
{
// Constructors
   public maintenanceJob()
   {
    this.objectType = "cyverex.graph.maintenanceJob";

   }

// Properties
}
}
