/*
 * Adds a link value and a deleted flag to attributeMetadata and extends its text form with the
 * value.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class linkAttributeMetadata : attributeMetadata
{
    public string value
    {
        get { return GetMember<string>("value"); }
        set { SetMember(value, "value"); }
    }

    public bool deleted
    {
        get { return GetMember<bool>("deleted"); }
        set { SetMember(value, "deleted"); }
    }

    /// <summary>
    /// Appends " DN: " and the value to the base text, so base "x" with value "CN=a" gives "x DN:
    /// CN=a". A null value adds only " DN: ".
    /// </summary>
    public override string ToString()
    {
        return base.ToString() + " DN: " + value;
    }
}
