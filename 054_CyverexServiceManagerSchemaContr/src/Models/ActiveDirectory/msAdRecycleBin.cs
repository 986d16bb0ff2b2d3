/*
 * Sets its object type by assigning objectType directly, not through SetObjectType as the gpo
 * classes do.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class msAdRecycleBin : recycleBin
{
    public msAdRecycleBin() : base()
    {
        objectType = "microsoft.ad.msAdRecycleBin";
    }
}
