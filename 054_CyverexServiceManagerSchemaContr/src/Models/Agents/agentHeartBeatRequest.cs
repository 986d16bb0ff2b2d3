/*
 * Heartbeat message that carries only the sender's system time. Its empty constructor sets no
 * object type.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class agentHeartBeatRequest : GraphObject
    {
        public agentHeartBeatRequest() { }

        public DateTime systemTime
        {
            get { return GetMember<DateTime>(); }
            set { SetMember(value); }
        }
    }

}
