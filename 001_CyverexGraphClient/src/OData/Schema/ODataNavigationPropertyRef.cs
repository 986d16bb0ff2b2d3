/*
 * Names a navigation property, its path and the target type it leads to.
 */
namespace Cyverex.Graph.Client.OData.Schema
{
  public sealed class ODataNavigationPropertyRef
  {
    public string Path { get; set; }
    public string Name { get; set; }
    public string TargetName { get; set; }
    public ODataTypeDescriptor TargetType { get; set; }

    public override string ToString()
    {
      // Shows the target type followed by the property name.
      return string.Format("{0} {1}", TargetType, Name);
    }
  }
}
