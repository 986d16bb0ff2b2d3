/*
 * Holds the NRPT global options as three strings. The constructor calls SetObjectType before any
 * member is set.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gponrptglobalsetting?view=graph-rest-beta">gpoNrptGlobalSetting resource type</seealso>
public class gpoNrptGlobalSetting : gpoPolicySetting
{
    public gpoNrptGlobalSetting()
    {
        this.SetObjectType("microsoft.ad.gpoNrptGlobalSetting");
    }

    public string networkLocationDependency
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// queryFailure and queryResolution are free strings, so this class does not enforce their
    /// permitted values.
    /// </summary>
    public string queryFailure
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string queryResolution
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
