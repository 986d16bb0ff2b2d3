/*
 * One named, typed parameter of an operation.
 */
namespace Cyverex.Graph.Client.OData.Schema
{
  public sealed class ODataOperationParameter
  {
    public string Name { get; set; }

    public ODataTypeRefBase Type { get; set; }
  }
}
