/*
 * A type reference that points at a CLR type rather than a schema descriptor, so IsClrType is
 * always true and IsEnum always false.
 */
using System;
using Cyverex.Graph.Common;


namespace Cyverex.Graph.Client.OData.Schema
{
  public sealed class ODataClrTypeRef : ODataTypeRefBase
  {
    /// <summary>
    /// Shared instance for a plain int reference with no flags.
    /// </summary>
    public static readonly ODataClrTypeRef Integer = new ODataClrTypeRef(typeof (int), ODataTypeRefFlags.None);

    public ODataClrTypeRef(Type clrType, ODataTypeRefFlags flags)
    {
      ExceptionHelper.CheckArgumentNotNull(clrType, "clrType");
      ClrType = clrType;
      Flags = flags;
    }

    /// <summary>
    /// Leaves ClrType unset, to be filled through the internal setter.
    /// </summary>
    internal ODataClrTypeRef()
    {
    }

    public Type ClrType { get; internal set; }

    public override bool IsClrType
    {
      get { return true; }
    }

    public override bool IsEnum
    {
      get { return false; }
    }

    public override string ToString()
    {
      return string.Format("{0}", ClrType);
    }
  }
}
