/*
 * Single-bit [Flags] values from 1 to 128 that combine with |; for example, Index | Confidential
 * is 0b10000001, which is 129.
 */
using System;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    [Flags]
    enum AdSearchFlags : int
    {
        Index = 0b1,
        ContainerIndex = 0b10,
        Anr = 0b100,
        PreserveInTombstone = 0b1000,
        CopyValue = 0b10000,
        TupleIndex = 0b100000,
        VlvSearch = 0b1000000,
        Confidential = 0b10000000
    }
}
