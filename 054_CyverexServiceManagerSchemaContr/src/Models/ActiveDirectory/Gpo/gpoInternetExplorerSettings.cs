/*
 * Carries the whole settings payload as one JSON string, tagged
 * microsoft.ad.gpoInternetExplorerSettings by the constructor. This class neither parses nor
 * validates that JSON.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoInternetExplorerSettings : gpoPolicySetting
{
    public gpoInternetExplorerSettings() : base()
    {
        this.SetObjectType("microsoft.ad.gpoInternetExplorerSettings");
    }

    public string jsonValue
    {
        get { return GetMember<string>("jsonValue"); }
        set { SetMember(value, "jsonValue"); }
    }
}
