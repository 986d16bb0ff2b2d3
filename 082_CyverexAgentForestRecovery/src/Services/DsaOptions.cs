/*
 * Bit flags meant to be combined with bitwise OR.
 */
using System;

namespace Cyverex.Agent.ForestRecovery.Services;

[Flags]
internal enum DsaOptions
{
    IS_GC = 0x1,
    DISABLE_INBOUND_REPL = 0x2,
    DISABLE_OUTBOUND_REPL = 0x4,
    DISABLE_NTDSCONN_XLATE = 0x8,
    /// <summary>
    /// 0x2 | 0x4 | 0x8 gives 0xE.
    /// </summary>
    DISABLE_INOUT_REPL_NTDSCONN_XLATE = DISABLE_INBOUND_REPL | DISABLE_OUTBOUND_REPL | DISABLE_NTDSCONN_XLATE
}
