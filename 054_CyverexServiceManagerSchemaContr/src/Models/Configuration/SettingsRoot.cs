/*
 * Singleton root, not deletable, that groups component settings, admin principals, subscriptions
 * and archive databases as plain auto-property arrays outside the member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  [DisableDeletion(Value = true)]
  public class settingsRoot : singletonEntity
  {
    public componentSettings[] serviceSettings { get; set; }
    public authorityPrincipal[] admins { get; set; }
    public subscription[] subscriptions { get; set; }
    public archiveDatabase[] databases { get; set; }
  }
}
