using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Describes the resource path of an OData request as an ordered list of segments. The methods
    /// that alter a path return a new path instead of changing this one. The segment readers share
    /// one layout: GetSegment counts from the front starting at zero, GetReverseSegment counts from
    /// the rear, and GetSubPath takes a count starting at one. For example, GetSubPath(2) keeps
    /// segments 0 and 1.
    /// </summary>
    public interface IRequestPath
    {
        /// <summary>
        /// Gets the entity type this path represents.
        /// </summary>
        IEdmEntityType EntityType { get; }

        /// <summary>
        /// Gets the TargetType of this path. See Enum for more informations
        /// </summary>
        TargetType TargetType { get; }

        /// <summary>
        /// Gets a value indicating whether this path ends with a collection segment (entities or singleton collection).
        /// </summary>
        bool IsMultiTarget { get; }

        /// <summary>
        /// Gets a value indicating whether this path targets one addressed instance instead of a
        /// collection. It is the counterpart of IsMultiTarget for single results such as a keyed
        /// entity or a singleton.
        /// </summary>
        bool IsInstance { get; }

        /// <summary>
        /// Gets a value indicating if this path is casted or not.
        /// </summary>
        bool IsCasted { get; }

        /// <summary>
        /// Gets a value indicating if this path is a containment property or not
        /// </summary>
        bool IsContainted { get; }

        /// <summary>
        /// Gets the key if the last segment was a keyed segment
        /// </summary>
        string LastKey { get; }

        /// <summary>
        /// Gets the number of segments in this path.
        /// </summary>
        int SegmentCount { get; }

        /// <summary>
        /// Gets the literal of the last non-single segment, or of the second last if the last is a single segment
        /// This roughly translates into the path item that was targeted for the request.
        /// </summary>
        string LastLiteral { get; }

        /// <summary>
        /// Gets the literal of the first segment
        /// </summary>
        string FirstLiteral { get; }

        /// <summary>
        /// Gets the last segment of a given type.
        /// </summary>
        /// <typeparam name="T">Path segment type</typeparam>
        /// <returns>Last segment of the requested type from the current request path</returns>

        T LastOfType<T>() where T : ODataPathSegment;

        /// <summary>
        /// Gets the last segment of this path.
        /// </summary>
        ODataPathSegment LastSegment { get; }

        /// <summary>
        /// Gets the segment at given index
        /// </summary>
        /// <param name="idx">Index of the path segment in the resource path (Zero based)</param>
        /// <returns>The Path element at the requested index</returns>
        ODataPathSegment GetSegment(int idx);

        /// <summary>
        /// Gets the literal of the segment at target position.
        /// Throws exception if the literal cannot be retrieved for the specified segment type.
        /// </summary>
        /// <param name="idx">Index of the path segment in the resource path (Zero based)</param>
        /// <returns>The requested path element as text</returns>
        string GetSegmentLiteral(int idx);

        /// <summary>
        /// Gets an array with all ODataPathSegments in this path. 
        /// Get Only
        /// </summary>
        /// <returns>An IEnumerable containing all the paths elements from the request</returns>
        ODataPathSegment[] GetSegments();

        /// <summary>
        /// Gets the segment at given index when read in reverse
        /// </summary>
        /// <param name="idx">Index when read in reverse</param>
        /// <returns>The segment at requested relative (from the rear) position</returns>
        ODataPathSegment GetReverseSegment(int idx);

        /// <summary>
        /// Creates a new path removing the last segment.
        /// </summary>
        /// <returns>A copy of the current path without the last segment</returns>
        IRequestPath RemoveLastSegment();

        /// <summary>
        /// Creates a new path replacing the last segment.
        /// </summary>
        /// <param name="segment">Segment to be used in the new path</param>
        IRequestPath ReplaceLastSegment(ODataPathSegment segment);

        /// <summary>
        /// Creates a new path replacing a segment.
        /// </summary>
        /// <param name="oldSegment">Segment to be replaced</param>
        /// <param name="newSegment">New segment to be located in the place of the old</param>
        IRequestPath ReplaceSegment(ODataPathSegment oldSegment, ODataPathSegment newSegment);

        /// <summary>
        /// Gets a sub path from the current path.
        /// </summary>
        /// <param name="segments">The end segment number (one based)</param>
        /// <returns>A path with the requested subset of segments</returns>
        IRequestPath GetSubPath(int segments);

        /// <summary>
        /// Removes all path segments that are not past of the entity part of the path.
        /// </summary>
        /// <returns>A modified copy of the path</returns>
        IRequestPath GetEntityPath();

        /// <summary>
        /// Gets all the segments of the path without the '/' delimeter between them. 
        /// This is the ToString() of ODataPath.
        /// </summary>
        /// <returns>A single line representation of the path</returns>
        string ToString(bool slashDelimeter = true);
    }
}
