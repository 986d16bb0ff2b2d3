/*
 * Schema description of an enum type: its flags setting, its named members and the CLR type its
 * values are stored as.
 */
using System;
using System.Collections.Generic;


namespace Cyverex.Graph.Client.OData.Schema
{
  public sealed class ODataEnumDescriptor : ODataTypeDescriptor
  {
    /// <summary>
    /// Filled by callers through Members; the list itself is never replaced.
    /// </summary>
    private readonly List<ODataEnumMember> _members = new List<ODataEnumMember>();

    public ODataEnumDescriptor(string name, string ns) : base(name, ns)
    {
    }

    internal ODataEnumDescriptor()
    {
    }

    public bool IsFlags { get; set; }

    public List<ODataEnumMember> Members
    {
      get { return _members; }
    }

    public Type UnderlyingType { get; set; }
  }
}
