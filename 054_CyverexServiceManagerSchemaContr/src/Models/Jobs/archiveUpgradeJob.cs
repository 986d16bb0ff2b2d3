/*
 * Declares the archive upgrade job, a job subclass with no members beyond its type string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Archive Upgrade Job")]
public class archiveUpgradeJob: job
{
// Constructors
   public archiveUpgradeJob()
   {
    this.objectType = "cyverex.graph.archiveUpgradeJob";

   }

// Properties
}
}
