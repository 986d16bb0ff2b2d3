/*
 * Three navigation modes, with Recursive as the default zero value.
 */
namespace Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities
{
    public enum NavigationType
    {
        Recursive,
        Single,
        None
    }
}
