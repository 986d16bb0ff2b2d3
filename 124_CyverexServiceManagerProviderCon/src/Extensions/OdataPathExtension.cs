/*
 * Reads the EDM type of a path's last segment as T, or returns null.
 */
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Contracts.Extensions;
public static class OdataPathExtension
{
    public static T? GetEdmType<T>(this ODataPath path)
        where T : class, IEdmType
    {
        return path?.LastSegment?.EdmType as T;
    }
}
