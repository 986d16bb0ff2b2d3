/*
 * Subclasses connectedSystem without adding members; managedPartition and managedTenant both
 * derive from it.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Collections;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class managedSystem : connectedSystem
  {
  }
}
