/*
 * Plain holder for an operation's success flag, error code and exception.
 */
using System;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    class AccessCheckResult
    {
        internal int ErrorCode { get; set; }
        internal Exception Error { get; set; }
        internal bool Succeeded { get; set; }
    }
}
