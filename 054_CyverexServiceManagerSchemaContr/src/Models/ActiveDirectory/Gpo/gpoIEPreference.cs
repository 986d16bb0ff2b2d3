/*
 * Holds browser preference settings as seven string-array members grouped by settings tab, each
 * stored through GetMember and SetMember after the constructor sets the schema type name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoIEPreference : gpoPreference
{
    public gpoIEPreference()
    {
        this.SetObjectType("microsoft.ad.gpoIEPreference");
    }

    /// <summary>
    /// Each tab is an opaque array of strings; the class neither parses entries nor checks for
    /// duplicates or empty arrays.
    /// </summary>
    public string[]? general { get => GetMember<string[]>(); set => SetMember(value); }
    public string[]? security { get => GetMember<string[]>(); set => SetMember(value); }
    public string[]? privacy { get => GetMember<string[]>(); set => SetMember(value); }
    public string[]? content { get => GetMember<string[]>(); set => SetMember(value); }
    public string[]? connections { get => GetMember<string[]>(); set => SetMember(value); }
    public string[]? programs { get => GetMember<string[]>(); set => SetMember(value); }
    public string[]? advanced { get => GetMember<string[]>(); set => SetMember(value); }
}
