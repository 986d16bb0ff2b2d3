/*
 * Kinds of trailing segment an OData URL can end with; None, the zero value, means no suffix.
 */
namespace Cyverex.Graph.Client.OData
{
    public enum ODataUrlSuffix
    {
        None,
        Reference,
        Entity,
        Value,
        Batch,
        Count
    }
}
