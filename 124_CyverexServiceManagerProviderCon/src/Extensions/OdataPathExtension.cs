using System.Linq;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Contracts.Extensions;
public static class OdataPathExtension
{
    /// <summary>
    /// Returns null when the path, the last segment or a cast to T fails.
    /// </summary>
    public static T? GetEdmType<T>(this ODataPath path)
        where T : class, IEdmType
    {
        return path?.LastSegment?.EdmType as T;
    }

    /// <summary>
    /// The value of the key named <paramref name="name"/> as a string; throws when the segment has
    /// no such key.
    /// </summary>
    public static string GetKeyValueOrThrow(this KeySegment segment, string name)
    {
        return segment.Keys.First(k => k.Key == name).Value.ToString();
    }
}
