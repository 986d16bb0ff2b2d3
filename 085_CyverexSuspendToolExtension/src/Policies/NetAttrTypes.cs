/*
 * Managed value kinds for attributes. Unknwown is 0, so an unset value defaults to it.
 */
using System;

namespace Cyverex.SuspendTool.Extension.Policies
{
    public enum NetAttrTypes
    {
        Unknwown,
        String,
        ByteArray,
        Int32,
        DateTime,
        Boolean,
        ADsDNWithBinary,
        ADsDNWithString,
        ADsLargeInteger,
        ADsSecurityDescriptor
    }
}
