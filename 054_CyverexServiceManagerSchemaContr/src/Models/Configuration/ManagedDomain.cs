/*
 * Subclasses managedPartition without adding members, giving it a distinct type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class managedDomain : managedPartition
  {
  }
}
