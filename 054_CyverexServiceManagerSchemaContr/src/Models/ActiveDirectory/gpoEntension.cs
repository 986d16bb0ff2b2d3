/*
 * Names an extension and carries an errorDetails value for it as a GraphObject. Its constructor is
 * empty, so unlike the gpo setting classes it sets no object type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class gpoEntension : GraphObject
{
    public gpoEntension()
    {

    }

    public string name
    {
        get { return GetMember<string>("name"); }
        set { SetMember(value, "name"); }
    }

    public errorDetails Error
    {
        get { return GetMember<errorDetails>("Error"); }
        set { SetMember(value, "Error"); }
    }
}
