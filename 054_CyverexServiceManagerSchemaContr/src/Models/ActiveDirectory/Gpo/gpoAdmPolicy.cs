/*
 * Models an administrative template policy entry that carries a free-text comment and the registry
 * values behind it. The constructor stamps the object type after base construction.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// Sepcification of a single policy setting
/// </summary>
public class gpoAdmPolicy : gpoPolicySetting
{
    public gpoAdmPolicy() : base()
    {
        this.SetObjectType("microsoft.ad.gpoAdmPolicy");
    }

    public string comment
    {
        get { return GetMember<string>("comment"); }
        set { SetMember(value, "comment"); }
    }

    /// <summary>
    /// This is an array, so one policy can carry several registry settings.
    /// </summary>
    public gpoRegistrySetting[] registrySettings
    {
        get { return GetMember<gpoRegistrySetting[]>("registrySettings"); }
        set { SetMember(value, "registrySettings"); }
    }

}
