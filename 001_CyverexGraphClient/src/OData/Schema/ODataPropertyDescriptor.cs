/*
 * Schema description of a property: its name, target type reference and flags, with navigation and
 * containment read from those flags.
 */
using Cyverex.Graph.Common;


namespace Cyverex.Graph.Client.OData.Schema
{
  public sealed class ODataPropertyDescriptor : ODataSchemaElement
  {
    public ODataPropertyDescriptor(string name, ODataPropertyFlags flags, ODataTypeRefBase targetType)
    {
      // Both name and target type must be given here; the internal constructor leaves them unset.
      ExceptionHelper.CheckArgumentNotNull(name, "name");
      ExceptionHelper.CheckArgumentNotNull(targetType, "targetType");

      Name = name;
      Flags = flags;
      TargetType = targetType;
    }

    internal ODataPropertyDescriptor()
    {
    }

    public ODataTypeRefBase TargetType { get; internal set; }

    public ODataPropertyFlags Flags { get; internal set; }

    public bool IsNavigation
    {
      // True only when the Navigation bit is set, whatever other bits are present.
      get { return (Flags & ODataPropertyFlags.Navigation) == ODataPropertyFlags.Navigation; }
    }

    /// <summary>
    /// Reads the ContainsTarget bit the same way as IsNavigation.
    /// </summary>
    public bool ContainsTarget
    {
      get { return (Flags & ODataPropertyFlags.ContainsTarget) == ODataPropertyFlags.ContainsTarget; }
    }

    public override string FullName
    {
      // Properties carry no namespace, so the full name is the plain name.
      get { return Name; }
    }

    public override string ToString()
    {
      // For a property named "displayName" this prints "DisplayName".
      return CapitalizedName;
    }
  }
}
