/*
 * Registration record holding the agent's id, password, host name, agent name, version, domain,
 * forest, IP addresses, cloud VM details and OS version; every member is a plain settable property
 * with no checks.
 */
using Cyverex.Agent.ForestRecovery.Contracts;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class AgentRegistration
    {
        public string id { get; set; }
        public string password { get; set; }
        public string hostName { get; set; }
        public string agentName { get; set; }
        public string version { get; set; }
        public string domain { get; set; }
        public string forest { get; set; }
        public string[] ipAddresses { get; set; }
        public CloudVirtualMachine vmInfo { get; set; }
        public string osVersion { get; set; }
    }
}
