/*
 * Reads Office Graph request paths shaped as msGraph/tenants/{id}/..., where segment 0 is the
 * msGraph literal, segment 2 is the tenant key and segment 3 is the entity set or recycleBin. Most
 * helpers first check IsOfficePath and the segment count, and return null or false for paths that
 * are not Office paths or are too short. The recycle-bin helpers look one segment deeper, at index
 * 4, for the entity set inside the bin.
 */
using System;
using System.Linq;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Office365.Contracts.Extensions;

public static partial class MsGraphPathExtension
{
    /// <summary>
    /// The tenant id is the key of the third segment, as in msGraph/tenants/{id}/...; null when the path is
    /// shorter or that segment holds no key.
    /// </summary>
    public static string GetTenantId(this IRequestPath path)
    {
        if(path == null || path.SegmentCount <= 2)
            return null;

        return (path.GetSegment(2) as KeySegment)?.Keys.FirstOrDefault().Value?.ToString();
    }

    /// <summary>
    /// A tenant id that is not a GUID gives null, and so does a missing one.
    /// </summary>
    public static Guid? GetTenantGuid(this IRequestPath path)
    {
        var tenantId = GetTenantId(path);
        if(tenantId != null && Guid.TryParse(tenantId, out var guid))
            return guid;

        return null;
    }

    public static string GetTenantPath(this IRequestPath path)
    {
        if(!path.IsOfficePath())
            return null;

        if(path.SegmentCount <= 2)
            return null;

        return path.GetSubPath(3).ToString(true);
    }

    public static bool IsOfficePath(this IRequestPath path)
    {
        var first = path.FirstLiteral;
        return first != null && first.Equals("msGraph", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsOfficeRecycleBinPath(this IRequestPath path)
    {
        return path.IsOfficePath() && path.SegmentCount > 3 &&
                path.GetSegment(3).Identifier.Equals("recycleBin", StringComparison.OrdinalIgnoreCase);
    }

    public static IEdmEntityType GetOfficeBinEntitySetType(this IRequestPath path)
    {
        if(!path.IsOfficeRecycleBinPath())
            return null;

        return path.GetSegments().GetOfficeBinEntitySetType();
    }

    public static IEdmEntityType GetOfficeBinEntitySetType(this ODataPathSegment[] segments)
    {
        if(segments.Length <= 4)
            return null;

        var property = segments[4];
        // An operation segment at index 4 gives null instead of a type.
        if(property is OperationSegment)
            return null;

        // A collection type is reduced to its element type, and a type that is not an entity type
        // gives null.
        return property.EdmType?.AsElementType() as IEdmEntityType;
    }

    public static IEdmEntityType GetOfficeEntitySetType(this IRequestPath path)
    {
        if(!path.IsOfficePath() || path.SegmentCount <= 3)
            return null;

        return path.GetSegment(3).EdmType?.AsElementType() as IEdmEntityType;
    }

    public static bool IsOfficeRecycleBinObject(this IRequestPath path)
    {
        // This needs more than five segments, for example the six in
        // msGraph/tenants/{id}/recycleBin/users/{key}.
        return path.IsOfficePath() && path.SegmentCount > 5 &&
                path.GetSegment(3).Identifier.Equals("recycleBin", StringComparison.OrdinalIgnoreCase);
    }

    public static string BuildDeleteRefPath(this IRequestPath leftPath, IRequestPath rightPath)
    {
        var memberName = leftPath.LastSegment.Identifier;
        // Example: a left path of .../groups/g1/members and a right path of .../users/u1 give
        // .../groups/g1/members/u1/$ref.
        return string.Join("/", leftPath.RemoveLastSegment(), memberName, rightPath.LastKey, "$ref");
    }
}
