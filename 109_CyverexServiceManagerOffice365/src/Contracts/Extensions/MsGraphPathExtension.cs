/*
 * Turns request paths into paths for the underlying Graph service and normalises key values inside
 * path segments. The path conversion drops the leading three segments. The key rewrite edits the
 * given segment array in place, replacing matching key segments with rebuilt copies.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Office365.Contracts.Extensions;

public static partial class MsGraphPathExtension
{
    public static ODataPath GetNativeGraphPath(
        this IEnumerable<ODataPathSegment> segments)
    {
        // A path of fewer than three segments yields an empty path instead of an empty skip
        // result.
        if (segments != null && segments.Count() < 3)
            return new ODataPath();

        // For example, five segments produce a path holding only the last two.
        return new ODataPath(segments.Skip(3));
    }

    public static ODataPath GetNativeGraphPath(
        this IRequestPath path)
    {
        return path.GetSegments().GetNativeGraphPath();
    }

    public static void RemoveIdPrefixFromKeys(
        this ODataPathSegment[] pathSegments,
        IEnumerable<IEdmEntityType> keyEntityTypes)
    {
        for (var i = 0; i < pathSegments.Length; i++)
        {
            // Only key segments whose type is in the given list are rewritten; every other segment
            // stays as it was.
            if (pathSegments[i] is KeySegment keySegment
                && keyEntityTypes.Contains(keySegment.EdmType))
            {
                // Only the key named "id" loses its prefix, and all other keys pass through
                // unchanged.
                var keys = keySegment
                    .Keys
                    .Select(x => x.Key.Is("id")
                        ? KeyValuePair.Create(
                            x.Key,
                            (object)RemoveSystemId(x.Value.ToString()))
                        : x)
                    .ToArray();

                pathSegments[i] = new KeySegment(
                    keys,
                    keySegment.EdmType as IEdmEntityType,
                    keySegment.NavigationSource);

                // Carries over the replaced segment's identifier, which the constructor call does
                // not take.
                pathSegments[i].Identifier = keySegment.Identifier;
            }
        }
    }

    static string RemoveSystemId(
        string id)
    {
        // For example, "abc_123" yields "123", a value with no underscore comes back unchanged,
        // and "abc_" yields an empty string.
        var index = id.LastIndexOf('_');
        return index == -1
            ? id
            : id[(index + 1)..];
    }
}
