/*
 * Holds a title, a description and an image for a NAP user interface setting as three strings. The
 * constructor tags the object type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gponapuisettings?view=graph-rest-beta">gpoNapUISettings resource type</seealso>
public class gpoNapUISettings : gpoPolicySetting
{
    public gpoNapUISettings()
    {
        this.SetObjectType("microsoft.ad.gpoNapUISettings");
    }

    public string title
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    public string description
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// image is a plain string, and this class does not load, decode or validate its content.
    /// </summary>
    public string image
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
