/*
 * Tells whether an attribute is ranged, and reads such values of one search entry into a
 * GraphObject, taking flags for deleted and recycled objects.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IRangedValues
    {
        bool IsRanged(string attributeName);

        Task<bool> ReadValuesAsync(AdDomain domain, GraphObject result, SearchResultEntry adObject,
            string attribute, bool showDeleted, bool showRecycled);
    }
}
