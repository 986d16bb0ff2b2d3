/*
 * ADSI large-integer object splitting a 64-bit value into two signed halves; combine as
 * ((long)HighPart << 32) | (uint)LowPart.
 */
using System;
using System.Runtime.InteropServices;


namespace ActiveDs
{
    [ComImport]
    [TypeIdentifier]
    [Guid("9068270B-0939-11D1-8BE1-00C04FD8D503")]
    public interface IADsLargeInteger
    {
        [DispId(2)]
        int HighPart
        {
            [DispId(2)]
            get;
            [DispId(2)]
            [param: In]
            set;
        }

        [DispId(3)]
        int LowPart
        {
            [DispId(3)]
            get;
            [DispId(3)]
            [param: In]
            set;
        }
    }
}
