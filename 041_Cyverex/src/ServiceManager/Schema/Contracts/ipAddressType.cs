/*
 * Bit flags selecting address families, so V4 | V6 requests both.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts;

[Flags]
public enum ipAddressType
{
    V4 = 0x1,

    V6 = 0x2,

    V6Literal = 0x4
}
