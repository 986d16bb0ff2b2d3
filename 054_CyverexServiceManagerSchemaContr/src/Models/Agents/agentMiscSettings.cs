/*
 * Optional timeouts and attempt counts for agent-side waits: worker and command polling,
 * heartbeat, password resets, service control, and waits for DNS and NTDS. Several come as
 * timeout-and-attempts pairs, and the constructor tags the object through SetObjectType. Each
 * value is an int?, so an unset value stays null instead of reading as zero.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class agentMiscSettings : GraphObject
    {
        public agentMiscSettings()
        {
            this.SetObjectType("cyverex.graph.agentMiscSettings");
        }

        public int? workerPollingTimeout
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? commandPollingTimeout
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// This is a nullable setting, while agent.unrespondingTimeout is a plain int kept on the
        /// agent itself.
        /// </summary>
        public int? heartBeatTimeout
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? resetPasswordAttempts
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? resetPasswordRetryTimeout
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? serviceControlTimeout
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Pairs with serviceControlTimeout, the same way waitDNS and waitNTDS below each have a
        /// timeout and an attempts value.
        /// </summary>
        public int? serviceControlAttempts
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? waitDNSTimeout
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? waitDNSAttempts
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? waitNTDSTimeout
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }

        public int? waitNTDSAttempts
        {
            get { return GetMember<int?>(); }
            set { SetMember(value); }
        }
    }
}
