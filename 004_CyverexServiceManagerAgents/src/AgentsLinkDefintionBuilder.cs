/*
 * Supplies a fixed set of five link definitions that relate storage types: managed hosts to agents
 * and to credentials, agents to their tasks, action history to tasks, and recovery sites to hosts.
 * Each definition names the left type and its relation, the right type, a back-link name for the
 * right side and, for four of the five, the right-side key property. A GUID field identifies each
 * definition.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Agents;

public sealed class AgentsLinkDefintionBuilder : ILinkDefintionBuilder
{
    /// <summary>
    /// These identifiers are literal constants, so each definition carries the same UniqueId every
    /// time GetDefinitions runs.
    /// </summary>
    private readonly Guid managedHostAgentId = new("2D793474-EAD9-42F8-8C44-A8E92DA1BD4F");
    private readonly Guid agentTasksId = new("5985ADF9-31E0-4761-AD2A-9D8708BACB10");
    private readonly Guid managedHostCredsId = new("B8E2FE64-681F-4025-8071-EB1EAB86D35F");
    private readonly Guid taskActionId = new("AA937359-7C0E-48C8-87A6-0D74E0232589");
    private readonly Guid hostRecoverySiteId = new("20E36DC9-306D-468A-98C4-AAEADBD9AE51");

    /// <summary>
    /// Builds a new collection with new LinkDefinition instances on every call.
    /// </summary>
    public IEnumerable<LinkDefinition> GetDefinitions()
    {
        return
        [
            new LinkDefinition
            {
                // Four definitions combine RequireEquals with ReplaceForward and set a RightKey.
                // The credentials link alone uses LinkFlags.None and has no RightKey. Only the
                // agent-tasks and recovery-site links add AllowSelfLink, and the action-history
                // link has an empty Relation.
                Flags = LinkFlags.RequireEquals | LinkFlags.ReplaceForward,
                LeftType = "ManagedHosts",
                Relation = "agent",
                RightType = "Agents",
                RightKey = "managedSystemId",
                UniqueId = managedHostAgentId,
                BackLink = "host"
            },

            new LinkDefinition
            {
                Flags = LinkFlags.RequireEquals | LinkFlags.AllowSelfLink | LinkFlags.ReplaceForward,
                LeftType = "Agents",
                Relation = "tasks",
                UniqueId = agentTasksId,
                RightType = "AgentTasks",
                RightKey = "agentId",
                BackLink = "agent"
            },

            new LinkDefinition
            {
                Flags = LinkFlags.None,
                LeftType = "ManagedHosts",
                Relation = "credentials",
                RightType = "Credentials",
                UniqueId = managedHostCredsId,
                BackLink = "connectedSystems"
            },

            new LinkDefinition
            {
                Flags = LinkFlags.RequireEquals | LinkFlags.ReplaceForward,
                LeftType = "ActionHistory",
                Relation = string.Empty,
                RightType = "AgentTasks",
                UniqueId = taskActionId,
                RightKey = "actionId",
                BackLink = "action"
            },

            new LinkDefinition
            {
                Flags = LinkFlags.RequireEquals | LinkFlags.AllowSelfLink | LinkFlags.ReplaceForward,
                LeftType = "RecoverySites",
                Relation = "hosts",
                RightType = "ManagedHosts",
                UniqueId = hostRecoverySiteId,
                RightKey = "recoverySiteId",
                BackLink = "recoverySite"
            }
        ];
    }
}
