/*
 * Whether an operation is an action or a function, with None as the zero default.
 */
namespace Cyverex.Graph.Client.OData.Url
{
    public enum ODataOperationType
    {
        None = 0,
        Action,
        Function
    }
}
