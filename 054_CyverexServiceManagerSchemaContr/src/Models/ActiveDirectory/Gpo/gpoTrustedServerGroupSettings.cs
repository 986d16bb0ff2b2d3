/*
 * A policy setting that adds no members of its own. Its constructor only calls SetObjectType, so
 * everything else comes from gpoPolicySetting.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gponaptrustedservergroupsettings?view=graph-rest-beta">gpoNapTrustedServerGroupSettings resource type</seealso>
public class gpoTrustedServerGroupSettings : gpoPolicySetting
{
    public gpoTrustedServerGroupSettings()
    {
        this.SetObjectType("microsoft.ad.gpoTrustedServerGroupSettings");
    }
}
