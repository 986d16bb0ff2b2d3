/*
 * Heartbeat payload carrying only the sender's system time.
 */
using System;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class HeartBeatRequest
    {
        public DateTime systemTime { get; set; }
    }
}
