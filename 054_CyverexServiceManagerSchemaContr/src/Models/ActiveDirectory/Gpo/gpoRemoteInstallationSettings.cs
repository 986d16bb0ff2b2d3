/*
 * Stores its settings as one opaque JSON string under object type
 * microsoft.ad.gpoRemoteInstallationSettings. Nothing here parses or checks the JSON.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoRemoteInstallationSettings : gpoPolicySetting
{
    public gpoRemoteInstallationSettings() : base()
    {
        this.SetObjectType("microsoft.ad.gpoRemoteInstallationSettings");
    }

    public string jsonValue
    {
        get { return GetMember<string>("jsonValue"); }
        set { SetMember(value, "jsonValue"); }
    }
}
