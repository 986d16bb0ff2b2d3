/*
 * Singleton root, not deletable, grouping system alerts and storage initialization jobs as plain
 * auto-property arrays.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  [DisableDeletion(Value = true)]
  public class systemRoot : singletonEntity
  {
    public systemAlert[] alerts { get; set; }
    public storageInitializationJob[] storageInitJobs { get; set; }
  }
}
