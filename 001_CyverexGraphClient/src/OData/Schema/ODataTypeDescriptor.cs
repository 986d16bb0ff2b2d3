/*
 * Base for named schema types that live in a namespace, giving them a dotted full name that also
 * serves as their string form.
 */
using Cyverex.Graph.Common;


namespace Cyverex.Graph.Client.OData.Schema
{
  public abstract class ODataTypeDescriptor : ODataSchemaElement
  {
    protected ODataTypeDescriptor(string name, string ns)
    {
      // Both values are required here, though an empty namespace is allowed; the internal
      // constructor leaves both unset.
      ExceptionHelper.CheckArgumentNotNull(name, "name");
      ExceptionHelper.CheckArgumentNotNull(ns, "ns");

      Name = name;
      Namespace = ns;
    }

    internal ODataTypeDescriptor()
    {
    }

    public string Namespace { get; internal set; }

    public override string FullName
    {
      get
      {
        // A null, empty or whitespace namespace yields the bare name; otherwise "microsoft.graph"
        // and "user" give "microsoft.graph.user".
        if (!string.IsNullOrWhiteSpace(Namespace))
          return Namespace + "." + Name;
        return Name;
      }
    }

    public override string ToString()
    {
      return FullName;
    }
  }
}
