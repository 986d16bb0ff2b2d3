/*
 * Operation traits as power-of-two values, where All equals Instance plus Collection: 1 + 2 = 3.
 */
namespace Cyverex.Graph.Client.OData.Schema
{
    public enum ODataOperationFlags
    {
        None = 0,
        Instance = 1,
        Collection = 2,
        All = 3,
        Function = 4,
        Action = 8,
        Bound = 16
    }
}
