/*
 * A type reference that points at a schema type descriptor; it reports an enum exactly when that
 * descriptor is an enum descriptor.
 */
using Cyverex.Graph.Common;


namespace Cyverex.Graph.Client.OData.Schema
{
  public sealed class ODataEntityRef : ODataTypeRefBase
  {
    public ODataEntityRef(ODataTypeDescriptor oDataType, ODataTypeRefFlags flags)
    {
      // A null descriptor is rejected here, but the internal constructor leaves it unset.
      ExceptionHelper.CheckArgumentNotNull(oDataType, "oDataType");
      ODataType = oDataType;
      Flags = flags;
    }

    internal ODataEntityRef()
    {
    }

    public ODataTypeDescriptor ODataType { get; internal set; }

    public override bool IsClrType
    {
      get { return false; }
    }

    public override bool IsEnum
    {
      // With ODataType still null the type test yields false.
      get { return ODataType is ODataEnumDescriptor; }
    }

    public override string ToString()
    {
      return string.Format("{0}", ODataType);
    }
  }
}
