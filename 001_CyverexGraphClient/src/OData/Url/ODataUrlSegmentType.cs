/*
 * Kinds of segment that make up an OData URL path, with None as the zero default.
 */
namespace Cyverex.Graph.Client.OData.Url
{
    public enum ODataUrlSegmentType
    {
        None,
        Root,
        Property,
        NavigationProperty,
        Type,
        Operation
    }
}
