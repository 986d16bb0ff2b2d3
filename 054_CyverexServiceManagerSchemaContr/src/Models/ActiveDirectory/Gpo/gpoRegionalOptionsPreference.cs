/*
 * Declares a regional options preference that adds no members of its own and only sets its schema
 * type name in the constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoRegionalOptionsPreference : gpoPreference
{
    public gpoRegionalOptionsPreference()
    {
        this.SetObjectType("microsoft.ad.gpoRegionalOptionsPreference");
    }
}
