/*
 * COM interop declaration of the ADSI object pairing a distinguished name with a string. ComImport
 * and the Guid bind the native interface, TypeIdentifier allows embedded type equivalence, and the
 * DispIds select members; both values travel as BSTR.
 */
using System;
using System.Runtime.InteropServices;


namespace ActiveDs
{
#pragma warning disable 1591

    [ComImport]
    [TypeIdentifier]
    [Guid("370DF02E-F934-11D2-BA96-00C04FB6D0D1")]
    public interface IADsDNWithString
    {
        [DispId(2)]
        string StringValue
        {
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(2)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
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
