/*
 * Declares the storage configuration job, a job subclass with no members beyond its own type
 * string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Storage Configuration Job")]
public class storageConfigurationJob: job
{
// Constructors
   public storageConfigurationJob()
   {
    this.objectType = "cyverex.graph.storageConfigurationJob";

   }

// Properties
}
}
