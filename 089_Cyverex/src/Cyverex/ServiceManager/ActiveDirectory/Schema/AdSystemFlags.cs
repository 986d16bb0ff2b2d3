/*
 * Single-bit [Flags] values from 1 to 32; for example, AttributeConstructed | AttributeIsRdn is
 * 0b100100, which is 36.
 */
using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    [Flags]
    enum AdSystemFlags : int
    {
        AttributeNotReplicated = 0b1,
        AttributePartialSetMember = 0b10,
        AttributeConstructed = 0b100,
        AttributeOperational = 0b1000,
        BaseSchemaObject = 0b10000,
        AttributeIsRdn = 0b100000
    }
}
