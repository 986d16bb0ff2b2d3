/*
 * Guesses the kind of a location path and its sort order from the number of slash-separated parts
 * and the family of the nested type. Directory types give a domain for one part, configuration
 * when there are two parts and the second is Configuration, and otherwise an organizational unit.
 * Channel types with more than three parts give a team. Anything else gives a tenant for one part,
 * or an administrative unit. Roots get order 0 and the rest 100.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System.Linq;

namespace Cyverex.ServiceManager.Queries;

internal static class LocationHelper
{
    /// <summary>
    /// An empty location returns the generic entity type before nestedType is read; otherwise
    /// nestedType must not be null.
    /// </summary>
    internal static (string locationType, int displayOrder) DetectType(string locationName, string nestedType)
    {
        if (string.IsNullOrEmpty(locationName))
            return ("cyverex.graph.entity", 100);
        var nestedIsAd = nestedType.StartsWith("microsoft.ad");
        var nestedIsTeams = !nestedIsAd && nestedType.Equals("microsoft.graph.channel");
        var parts = locationName.Split("/");
        // For example, "corp.local/Configuration" with a directory type gives configuration with
        // order 0, and "corp.local/Users/Sales" gives an organizational unit.
        if (nestedIsAd)
        {
            if (parts.Length == 1)
            {
                return ("microsoft.ad.domainDNS", 0);
            }
            else if (parts.Length == 2 && parts.Last().Is("Configuration"))
            {
                return ("microsoft.ad.configuration", 0);
            }
            else
            {
                return ("microsoft.ad.organizationalUnit", 100);
            }
        }
        else if (nestedIsTeams && parts.Length > 3)
        {
            return ("microsoft.graph.team", 100);
        }
        else
        {
            if (parts.Length == 1)
            {
                return ("microsoft.graph.msGraphTenant", 0);
            }
            else
            {
                return ("microsoft.graph.administrativeUnit", 100);
            }
        }
    }
}
