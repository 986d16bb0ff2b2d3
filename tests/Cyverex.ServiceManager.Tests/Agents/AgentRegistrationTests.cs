using Cyverex.ServiceManager.Agents.Constants;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Agents.Extensions;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Agents;

/// <summary>
/// An agent's register / approve cycle through the agent management service as AddAgentServices
/// registers it; the store (SQL Server, not here) is a dictionary of the records written.
/// </summary>
public class AgentRegistrationTests
{
    private static object? Answer(Type returnType, object? value)
    {
        var inner = returnType.IsGenericType ? returnType.GetGenericArguments()[0] : null;
        return inner is not null && inner.IsInstanceOfType(value)
            ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, new[] { value })
            : null;
    }

    [Fact]
    public async Task Agent_RegistersWaitingForApproval_IsApprovedOnceDeployed_AndSignsInWithItsPassword()
    {
        var store = new Dictionary<string, GraphObject>(StringComparer.OrdinalIgnoreCase);
        var requests = FakeOf<IRequestService>.Create((method, args) => method.Name switch
        {
            "CreateAsync" => Answer(method.ReturnType, store[$"{args[0]}/{((GraphObject)args[1]!).GetId()}"] = (GraphObject)args[1]!),
            "UpdateAsync" => store[(string)args[0]!] = (GraphObject)args[1]!,
            "TryGetAsync" or "GetAsync" => Answer(method.ReturnType, store.GetValueOrDefault((string)args[0]!)),
            "SearchAsync" => Task.FromResult(new SearchResponse()),
            _ => null,
        } is var answer && answer is Task ? answer : null);
        using var provider = new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(AgentRegistrationTests)))
            .AddSingleton(requests)
            .AddSingleton<INamedLocker>(new NamedLocker())
            .AddSingleton(FakeOf<Cyverex.ServiceManager.Logging.Contracts.IMessageLogService>.Create((m, a) => null))
            .AddSingleton(FakeOf<Cyverex.ServiceManager.PowerShell.Contracts.IShellSessionFactory>.Create((m, a) => null))
            .AddSingleton(FakeOf<Cyverex.ServiceManager.Common.Contracts.IPasswordGenerator>.Create((m, a) => null))
            .AddSingleton(FakeOf<Cyverex.ServiceManager.Service.Configuration.Contracts.ICertificateService>.Create((m, a) => null))
            .AddSingleton(FakeOf<Cyverex.ServiceManager.Service.Contracts.IEndpointConfiguration>.Create((m, a) => null))
            .AddSingleton(FakeOf<Cyverex.ServiceManager.Service.Contracts.ISystemEnvironment>.Create((m, a) => null))
            .AddAgentServices(new ConfigurationBuilder().Build())
            .BuildServiceProvider();
        var agents = provider.GetRequiredService<IAgentManagementService>();
        var info = new AgentInfo
        {
            Id = "7d3b1c52-0f7e-4a52-9b8e-3f2c6c1a9e10",
            Name = "agent-dc1",
            Password = "agent-secret",
            Version = "1.0",
            HostInfo = new ManagedHostInfo { Name = "dc1", SystemId = "host-1", IpAddresses = new[] { "127.0.0.1" } },
        };

        // first call: the agent and its managed host are stored, the agent waits for approval
        await agents.RegisterAsync(info);
        var stored = await agents.GetRegisteredAgentAsync(info.Id);
        Assert.Equal(agentRegistrationStatus.waitingApproval, stored.registrationStatus);
        Assert.Equal("host-1", stored.managedSystemId);
        Assert.True(store.ContainsKey($"{GraphPath.ManagedHosts}/host-1"));
        Assert.DoesNotContain("agent-secret", string.Join(",", stored.secrets!.Select(s => s.hash)));

        // registering again while waiting changes nothing
        await agents.RegisterAsync(info);
        Assert.Equal(agentRegistrationStatus.waitingApproval, (await agents.GetRegisteredAgentAsync(info.Id)).registrationStatus);

        // the deployment the administrator started marks it; the agent's next registration approves it
        stored = await agents.GetRegisteredAgentAsync(info.Id);
        stored.registrationStatus = agentRegistrationStatus.deploymentInProgress;
        await agents.RegisterAsync(info);
        Assert.Equal(agentRegistrationStatus.approved, (await agents.GetRegisteredAgentAsync(info.Id)).registrationStatus);

        Assert.Equal(info.Id, (await agents.AuthenticateAgentAsync(info.Id, "agent-secret")).id);
        await Assert.ThrowsAsync<ForbiddenException>(() => agents.AuthenticateAgentAsync(info.Id, "wrong"));
        await Assert.ThrowsAsync<ForbiddenException>(() => agents.AuthenticateAgentAsync("unknown", "agent-secret"));
    }
}
