/*
 * Opens a remote shell connection to a managed host and returns it as an IRemoteHost. The three
 * ConnectHostAsync overloads all lead to the managedHost overload: one builds the host from a name
 * and optional account, and one loads it by id with its credentials. That overload tries each
 * address in turn and runs the embedded agent script on the first one that opens. It wraps the
 * working session and invoke in a RemoteHost.
 */
using System.Net;

using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

using log4net;

namespace Cyverex.ServiceManager.Agents;

internal sealed class HostConnectionService : IHostConnectionService
{
    private readonly ILog _logger;
    private readonly IShellSessionFactory _sessionFactory;
    private readonly IRequestService _requestService;
    private readonly string _agentOpsScript;

    public HostConnectionService
        (ILog logger, IShellSessionFactory sessionFactory, IRequestService requestService)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
        _requestService = requestService;
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The script is read once here and runs again on every new connection.
        _agentOpsScript = assembly.GetResourceAsString("Resources/AgentOperations.ps1");
    }

    public Task<IRemoteHost> ConnectHostAsync(string hostName, string? account, string? password)
    {
        // No account means no credentials, and a null password is passed through unchanged.
        var host = new managedHost
        {
            name = hostName,
            credentials =
                account is null ? null : new passwordCredential
                {
                    name = account,
                    password = password
                }
        };
        return ConnectHostAsync(host);
    }

    public async Task<IRemoteHost> ConnectHostAsync(string hostId)
    {
        // Credentials are expanded so they come back with the host and can be used to log in.
        var host = await _requestService.GetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId),
            null, new[] { new ExpandOption("credentials") });
        return await ConnectHostAsync(host);
    }

    public async Task<IRemoteHost> ConnectHostAsync(managedHost host)
    {
        List<string> addresses = new();
        if(host.ipAddresses?.Any() == true) addresses.AddRange(host.ipAddresses);
        addresses.Add(host.name);

        NetworkCredential? creds = host.credentials is null ? null :
            new() { UserName = host.credentials.name, Password = host.credentials.password };
        ShellOpenException? firstAttemptError = null;
        foreach(var address in addresses)
        {
            try
            {
                IShellSession? session = null;
                IRemoteInvoke? remoteInvoke = null;
                // On any failure, the invoke and session opened so far are disposed before
                // rethrowing. On success, RemoteHost takes ownership of them.
                try
                {
                    session = await _sessionFactory.CreateAsync();
                    remoteInvoke = session.CreateRemoteInvoke(address, creds);
                
                    remoteInvoke.Execute(_agentOpsScript);
                    _logger.Info($"Connected to host {address}");
                }
                catch
                {
                    remoteInvoke?.Dispose();
                    session?.Dispose();
                    throw;
                }
                
                return new RemoteHost(session, remoteInvoke);
            }
            catch(ShellOpenException ex)
            {
                _logger.Warn($"Failed to connect to {address}", ex);
                firstAttemptError ??= ex;
            }
        }

        // The name is always in the list, so this line is reached only after every address threw
        // ShellOpenException. The first of those errors is thrown.
        throw firstAttemptError!;
    }
}
