using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Extensions;
///<summary>
///Utilities for working with odata paths.
///</summary>
public static class PathExtension
{
    ///<summary>
    ///Remove all casted segments from the path.
    ///</summary>
    public static IRequestPath RemoveCast(this IRequestPath path)
    {
        // Strips every trailing cast, so a path like Entities(1)/NS.Derived/NS.More shrinks to
        // Entities(1).
        while (path.LastSegment is TypeSegment)
            path = path.RemoveLastSegment();

        return path;
    }

    ///<summary>
    ///Checks if the odata path segment matches a certain literal.
    ///</summary>
    public static bool CheckSegment(this IRequestPath path, int segmentIdx, string literal)
    {
        // Avoids an out-of-range index: segment 2 needs at least 3 segments.
        if (path.SegmentCount < (segmentIdx + 1))
            return false;

        return System.StringComparer.OrdinalIgnoreCase.Equals(path.GetSegmentLiteral(segmentIdx), literal);
    }

    ///<summary>
    ///Remove all instances of a certain segment type from the end of the path.
    ///</summary>
    public static IRequestPath RemoveLast<T>(this IRequestPath path)
        where T : ODataPathSegment
    {
        while (path.LastSegment is T)
            path = path.RemoveLastSegment();

        return path;
    }

    ///<summary>
    ///Get the last key segment by one of the provided types.
    ///</summary>
    public static KeySegment? LastKeySegmentByType(this IRequestPath path, params string[] types)
    {
        // Matches exact full names only, so derived types do not match here, unlike LastKeyByType.
        return path.GetSegments().LastOrDefault(item => item is KeySegment && types.Contains(item.EdmType!.FullTypeName())) as KeySegment;
    }

    ///<summary>
    ///Get the last key segment of the provided entity type.
    ///</summary>
    public static KeySegment? LastKeySegmentByType(this IRequestPath path, IEdmEntityType entityType)
    {
        return path.GetSegments().LastOrDefault(item => item is KeySegment && item.EdmType == entityType) as KeySegment;
    }

    ///<summary>
    ///Gets the capability identifier of a requested entity. Returns null if it was not provided (bulk request).
    ///</summary>
    public static string? GetEntityId(this IRequestPath path)
    {
        // A bulk request, where the path targets several entities, has no single id, so it returns
        // null.
        if (path?.EntityType == null
            || path.IsMultiTarget)
        {
            return null;
        }

        return path.LastKeyByType(path.EntityType);
    }

    ///<summary>
    ///Gets the last key by a certain entity type (or inherited type).
    ///</summary>
    public static string? LastKeyByType(this IRequestPath path, IEdmEntityType entityType)
    {
        var segments = path.GetSegments();
        var keySegment = segments.LastOrDefault(item => item is KeySegment && item.EdmType!.IsOrInheritsFrom(entityType)) as KeySegment;
        if (keySegment == null)
        {
            // The key comes before the cast in the path, for example Entities('a')/NS.Derived, so
            // the segment just before the first matching cast is checked. A cast at index 0 gives
            // index -1.
            var typeSegmentIdx = System.Array.FindIndex(segments, item => item is TypeSegment && item.EdmType!.IsOrInheritsFrom(entityType));
            //Cast to entityType was the last segment. Check if the previous was a key.
            if (typeSegmentIdx == -1)
                return null;

            keySegment = path.GetSegment(typeSegmentIdx - 1) as KeySegment;
            if (keySegment == null)
                return null;
        }

        //We always expect a single key for the entities we request, so we take the first.
        return keySegment?.Keys.FirstOrDefault(item => item.Key != null).Value as string;
    }

    ///<summary>
    ///Gets the last navigation property in a path.
    ///</summary>
    public static IEdmNavigationProperty? LastNavigationProperty(this IRequestPath path)
    {
        if (path == null)
            return null;

        return path.LastOfType<NavigationPropertySegment>()?.NavigationProperty;
    }

    ///<summary>
    ///Get the parent path by removing the last segment. Take into account being casted when removing.
    ///</summary>
    public static IRequestPath? GetParentPath(this IRequestPath path)
    {
        // A casted path drops the cast and the segment before it, so the parent of
        // Entities('a')/NS.Derived is Entities. This assumes a single trailing cast.
        if (!path.IsCasted)
            return path.GetSubPath(path.SegmentCount - 1);
        else
            return path.GetSubPath(path.SegmentCount - 2);
    }

    ///<summary>
    ///Get the path which contain the last segment of a certain type. This is useful when a cast is done after requesting a path.
    ///</summary>
    public static IRequestPath? GetParentPathByType(this IRequestPath path, IEdmEntityType entityType)
    {
        // Walks back one segment at a time until a key or cast of the type (or a derived type)
        // ends the path. A path without one gives null once it is empty.
        if ((path.LastSegment is KeySegment || path.LastSegment is TypeSegment)
         && path.LastSegment!.EdmType!.IsOrInheritsFrom(entityType))
        {
            return path;
        }

        if (path.SegmentCount < 1)
            return null;

        return path.GetSubPath(path.SegmentCount - 1).GetParentPathByType(entityType);
    }

    ///<summary>
    ///Get the parent path by removing the last segment twice. Take into account being casted when removing.
    ///</summary>
    public static IRequestPath? GetGrandParentPath(this IRequestPath path)
    {
        // If the first call returns null, the second call passes a null receiver into IsCasted.
        return path.GetParentPath().GetParentPath();
    }

    ///<summary>
    ///Get the target of annotations (a path without the <see cref="TypeSegment"/> elements).
    ///</summary>
    public static string? GetAnnotationTarget(this IRequestPath path)
    {
        // Casts are skipped so the target is the segment the cast applies to.
        var segment = path.GetSegments().LastOrDefault(item => item is not TypeSegment);
        if (segment is OperationSegment operationSegment)
        {
            var operation = operationSegment.Operations?.FirstOrDefault();
            if (operation == null)
                return null;

            // A bound operation is named with its binding parameter type, as in
            // NS.Action(NS.Entity), so overloads bound to different types stay apart.
            if (!operation.IsBound || !operation.Parameters.Any())
                return operation.FullName();

            var boundTypeName = operation.Parameters.First().Type.Definition.FullTypeName();
            return $"{operation.FullName()}({boundTypeName})";
        }
        else if (segment is NavigationPropertySegment navigationSegment)
        {
            var property = navigationSegment?.NavigationProperty;
            if (property != null)
                return $"{property.DeclaringType.FullTypeName()}/{property.Name}";
        }
        else if (segment is NavigationPropertyLinkSegment navigationLinkSegment)
        {
            var property = navigationLinkSegment?.NavigationProperty;
            if (property != null)
                return $"{property.DeclaringType.FullTypeName()}/{property.Name}";
        }
        else
        {
            // Only entity and singleton targets use the type name; any other target type gives
            // null.
            if (path.TargetType == Requests.TargetType.Entity || path.TargetType == Requests.TargetType.Singleton)
                return path.EntityType?.FullTypeName();
        }

        return null;
    }
}
