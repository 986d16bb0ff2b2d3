/*
 * A type descriptor that is created with a name and no namespace.
 */
namespace Cyverex.Graph.Client.OData.Schema
{
  public sealed class ODataExtensionTypeDescriptor : ODataTypeDescriptor
  {
    /// <summary>
    /// The empty namespace makes FullName return the bare name.
    /// </summary>
    public ODataExtensionTypeDescriptor(string name) : base(name, string.Empty)
    {
    }

    internal ODataExtensionTypeDescriptor()
    {
    }
  }
}
