using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using System;

namespace Cyverex.ServiceManager.Agents.Contracts
{
    /// <summary>
    /// Defines extension methods for agent graphs.
    /// </summary>
    public static class AgentExtension
    {
        /// <summary>
        /// Determines if agent is online or not.
        /// </summary>
        /// <param name="agent">An agent graph.</param>
        /// <returns>
        /// True is agent is online, false otherwise.
        /// </returns>
        public static bool IsAgentOnline(this GraphObject agent)
        {
            // A null agent counts as offline.
            if (agent == null)
                return false;

            // Online means the seconds since the last heartbeat are strictly below this timeout,
            // e.g. 59 < 60 is online and 60 is not.
            var unrespondingTimeout = agent.GetAgentUnrespondingTimeout();

            return agent.GetAgentRespondPeriod() < unrespondingTimeout;
        }
        /// <summary>
        /// Retrieves time interval of agent's last respond.
        /// </summary>
        /// <param name="agent">An agent graph.</param>
        /// <returns>
        /// Time interval of agent's last respond.
        /// </returns>
        public static int GetAgentRespondPeriod(this GraphObject agent)
        {
            // Int32.MaxValue acts as "never responded", so it exceeds any timeout and the agent
            // reads as offline.
            if (agent == null)
                return Int32.MaxValue;

            if (agent.IsValueSet("heartBeatDateTime"))
            {
                const string HeartBeatDateTime = "heartBeatDateTime";

                var heartBeatDateTime = agent.Get<DateTime>(HeartBeatDateTime);
                // Truncated to whole seconds; the stored heartbeat must be UTC, or the difference
                // is off by the local offset.
                return (int)(DateTime.UtcNow - heartBeatDateTime).TotalSeconds;
            }
            else
            {
                return Int32.MaxValue; // Not yet responded
            }
        }
        /// <summary>
        /// Retrieves time of agents respond timeout.
        /// </summary>
        /// <param name="agent">An agent graph.</param>
        /// <returns>
        /// Time of agents respond timeout.
        /// </returns>
        /// <remarks>
        /// Default is 60 seconds.
        /// </remarks>
        public static int GetAgentUnrespondingTimeout(this GraphObject agent)
        {
            // Only a boxed int is accepted; a missing value, or a long or string under this key,
            // falls back to 60 seconds.
            if (agent?.Get("unrespondingTimeout") is int value)
            {
                return value;
            }
            return 60;
        }
        /// <summary>
        /// Retrieves compasition status of an agent.
        /// </summary>
        /// <param name="agent">An agent grapth</param>
        /// <returns>
        /// agent compound state.
        /// </returns>
        public static agentCompoundStatus GetAgentCompoundStatus(this GraphObject agent)
        {
            if (agent == null)
                return agentCompoundStatus.none;

            // Reads the registration status under the same key as AgentProps.RegistrationStatus.
            agentRegistrationStatus registrationStatus = agent.Get<agentRegistrationStatus>("registrationStatus");

            // Only a registered agent can be Active or Unresponding; other statuses map straight
            // across.
            if (registrationStatus == agentRegistrationStatus.approved) // Registered
            {
                // A registered agent with no heartbeat yet is reported as Unresponding, not
                // Pending.
                if (!agent.IsValueSet("heartBeatDateTime") || !agent.IsAgentOnline())
                    return agentCompoundStatus.offline;

                return agentCompoundStatus.online;
            }

            // Any status not listed here maps to none.
            return registrationStatus switch
            {
                agentRegistrationStatus.none => agentCompoundStatus.none,
                agentRegistrationStatus.waitingApproval => agentCompoundStatus.waitingApproval,
                agentRegistrationStatus.deploymentInProgress => agentCompoundStatus.deploymentInProgress,
                agentRegistrationStatus.error => agentCompoundStatus.error,
                _ => agentCompoundStatus.none,
            }; ;
        }
    }
}
