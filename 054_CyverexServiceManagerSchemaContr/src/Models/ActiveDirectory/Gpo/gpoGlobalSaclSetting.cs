/*
 * Represents a global SACL setting as a policy setting. It carries the SACL type, a structured
 * security descriptor and an SDDL string, and its constructor tags the object type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpoglobalsaclsetting?view=graph-rest-beta">gpoGlobalSaclSetting resource type</seealso>
public class gpoGlobalSaclSetting : gpoPolicySetting
{
    public gpoGlobalSaclSetting()
    {
        this.SetObjectType("microsoft.ad.gpoGlobalSaclSetting");
    }

    /// <summary>
    /// globalSaclType is non-nullable, so this property type cannot express a missing value.
    /// </summary>
    public globalSaclType globalSaclType
    {
        get => GetMember<globalSaclType>();
        set => SetMember(value);
    }

    public securityDescriptor securityDescriptor
    {
        get => GetMember<securityDescriptor>();
        set => SetMember(value);
    }

    /// <summary>
    /// SDDL is stored separately from securityDescriptor. Nothing here keeps the structured form
    /// and the text form in step, so both can be set independently.
    /// </summary>
    public string SDDL
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
