/*
 * Bit flags selecting Microsoft 365 service connections; None is zero.
 */
using System;

namespace Cyverex.PolicyManager.Common.Extensions
{
    [Flags]
    public enum M365ServiceFlags
    {
        None = 0,
        Graph = 0x1,
        EXO = 0x2,
        Teams = 0x4,
        SPO = 0x8
    }
}
