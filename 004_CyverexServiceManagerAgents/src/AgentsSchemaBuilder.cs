/*
 * Declares the OData model for agents and managed hosts: it registers the managedHost entity, the
 * agents entity set and three complex types, then attaches the actions and functions clients can
 * call. Some operations are bound to a whole collection and some to a single entity. Each
 * operation's parameters are marked required or optional and given a return type, so the callable
 * contract is fixed here. OnPostBuild adds nothing once the model is built.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Microsoft.OData.Edm;
using System.IO;
namespace Cyverex.ServiceManager.Agents;

public sealed class AgentsSchemaBuilder : ISchemaBuilder
{
    public AgentsSchemaBuilder()
    {
    }

    public void RegisterTypes(IModelBuilder modelBuilder)
    {
        var managedHost = modelBuilder.AddEntity<managedHost>();
        var agents = modelBuilder.AddEntitySet<agent>("agents");
        modelBuilder.AddComplexType<agentSecret>();
        modelBuilder.AddComplexType<agentCommand>();
        modelBuilder.AddComplexType<agentCommandResult>();

        // Bound to the agents collection rather than to one agent; id, password, hostName and
        // agentName must be supplied, and the other six parameters may be omitted.
        var registerAgent = agents.Collection.Action("registerAgent");
        registerAgent.Parameter<string>("id").Required();
        registerAgent.Parameter<string>("password").Required();
        registerAgent.Parameter<string>("hostName").Required();
        registerAgent.Parameter<string>("agentName").Required();
        registerAgent.Parameter<string>("domain").Optional();
        registerAgent.Parameter<string>("forest").Optional();
        // nameof keeps this parameter's name identical to the agent.version property name.
        registerAgent.Parameter<string>(nameof(agent.version)).Optional();
        registerAgent.CollectionParameter<string>("ipAddresses").Optional();
        registerAgent.Parameter<cloudVirtualMachine>("vmInfo").Optional();
        registerAgent.Parameter<string>("osVersion").Optional();

        managedHost.Action("approveAgent");
        agents.Collection.Function("getMyAgent").Returns<agent>();
        managedHost.Action("deployAgent");
        managedHost.Action("uninstallAgent");

        var downloadLogs = managedHost.Action("downloadLogs");
        downloadLogs.Parameter<string>("path").Required();
        downloadLogs.Returns<string>();

        var deleteHost = managedHost.Action("delete");
        deleteHost.Parameter<bool>("uninstallAgent").Optional();
        deleteHost.Parameter<bool>("unregisterBackups").Optional();

        // Collection-bound action that takes several host names plus one account and password, and
        // returns a job from the jobs entity set rather than the hosts themselves.
        var newManagedHost = managedHost.Collection.Action("newManagedHost");
        newManagedHost.CollectionParameter<string>("hostNames").Required();
        newManagedHost.Parameter<string>("account").Required();
        newManagedHost.Parameter<string>("password").Required();
        newManagedHost.Parameter<bool>("installAgent").Optional();
        newManagedHost.ReturnsFromEntitySet<job>("jobs");
        managedHost.Action("retrieveLogs");

        managedHost.Collection.Function("downloadAgent").Returns<Stream>();

        // timeout is a plain int here; AgentHealthPolicy reads it as a number of minutes when it
        // answers this function.
        var getUnresponsiveAgents = agents.Collection.Function("getUnresponsiveAgents");
        getUnresponsiveAgents.Parameter<int>("timeout").Required();
        getUnresponsiveAgents.ReturnsCollection<agent>();

        // Bound to a single agent, unlike registerAgent; it takes an agentInfo and answers with
        // agentSettings.
        var setAgentInfo = agents.Action("setAgentInfo");
        setAgentInfo.Parameter<agentInfo>("info").Required();
        setAgentInfo.Returns<agentSettings>();

        var resolveDns = agents.Action("resolveDns");
        resolveDns.CollectionParameter<string>("names").Required();
        resolveDns.Parameter<ipAddressType>("addressType").Optional();
        resolveDns.ReturnsCollection<keyValuePair>();
    }

    public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
    {
    }
}
