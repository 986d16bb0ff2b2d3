/*
 * COM interop declaration of the ADSI object pairing a distinguished name with binary data.
 * ComImport and the Guid bind the native interface, TypeIdentifier allows embedded type
 * equivalence, and the DispIds select members; BinaryValue travels as a VARIANT, DNString as a
 * BSTR.
 */
using System;
using System.Runtime.InteropServices;


namespace ActiveDs
{
#pragma warning disable 1591

    [ComImport]
    [Guid("7E99C0A2-F935-11D2-BA96-00C04FB6D0D1")]
    [TypeIdentifier]
    public interface IADsDNWithBinary
    {
        [DispId(2)]
        object BinaryValue
        {
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(2)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }

        [DispId(3)]
        string DNString
        {
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(3)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
}
