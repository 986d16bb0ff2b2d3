/*
 * Describes one entry of an OData entity container: its name, path, element type, whether it is an
 * entity set, and its navigation property references.
 */
using System.Collections.Generic;


namespace Cyverex.Graph.Client.OData.Schema
{
  public sealed class ODataContainerElementDescriptor
  {
    /// <summary>
    /// Created once and never replaced; callers add references to it directly.
    /// </summary>
    private readonly List<ODataNavigationPropertyRef> _navigationPropertyRefs = new List<ODataNavigationPropertyRef>();

    public string Name { get; set; }

    public bool IsEntitySet { get; set; }

    public ODataTypeDescriptor Type { get; set; }

    public string Path { get; set; }

    public List<ODataNavigationPropertyRef> NavigationPropertyRefs
    {
      get { return _navigationPropertyRefs; }
    }

    public override string ToString()
    {
      // For Path "users" and Name "Users" this gives "/users (Users)".
      return "/" + Path + " (" + Name + ")";
    }
  }
}
