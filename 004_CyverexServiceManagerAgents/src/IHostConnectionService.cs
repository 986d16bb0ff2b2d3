/*
 * Declares how agents get a connection to a remote host. Each ConnectHostAsync overload
 * asynchronously returns an IRemoteHost whose Invoke member carries remote calls, and because
 * IRemoteHost is IDisposable, callers dispose it when finished.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Microsoft.Extensions.Configuration;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Agents
{
    internal interface IHostConnectionService
    {
        Task<IRemoteHost> ConnectHostAsync(string hostId);

        Task<IRemoteHost> ConnectHostAsync(managedHost host);

        /// <summary>
        /// Names the host and passes an account and password directly, unlike the other two
        /// overloads.
        /// </summary>
        Task<IRemoteHost> ConnectHostAsync(string hostName, string account, string password);
    }

    internal interface IRemoteHost : IDisposable
    {
        IRemoteInvoke Invoke { get; }
    }
}
