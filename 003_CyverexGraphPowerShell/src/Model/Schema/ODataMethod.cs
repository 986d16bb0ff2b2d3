/*
 * Schema description of a callable method: its return type and its parameters.
 */
namespace Cyverex.Graph.PowerShell.Model.Schema
{
    public sealed class ODataMethod : ODataSchemaObject
    {
        public ODataType ReturnType { get; set; }
        public ODataParameter[] Parameters { get; set; }
    }
}
