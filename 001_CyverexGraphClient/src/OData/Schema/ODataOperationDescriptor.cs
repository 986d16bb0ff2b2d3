/*
 * Schema description of an operation, with its namespace, optional bound type, return type and
 * ordered parameters; IsFunction tells functions apart from other operations.
 */
using System.Collections.Generic;


namespace Cyverex.Graph.Client.OData.Schema
{
  public sealed class ODataOperationDescriptor : ODataSchemaElement
  {
    private readonly List<ODataOperationParameter> _parameters = new List<ODataOperationParameter>();

    public string Namespace { get; set; }

    public ODataTypeRefBase BoundToType { get; set; }

    public ODataTypeRefBase ReturnType { get; set; }

    public List<ODataOperationParameter> Parameters
    {
      get { return _parameters; }
    }

    public bool IsFunction { get; set; }

    public override string FullName
    {
      get
      {
        // Only a null Namespace drops the prefix; an empty string still produces a leading dot.
        if (Namespace != null)
          return Namespace + "." + Name;
        return Name;
      }
    }

    public override string DisplayName
    {
      // Returns the capitalized name without word splitting, so "getMemberGroups" shows as
      // "GetMemberGroups".
      get { return CapitalizedName; }
    }
  }
}
