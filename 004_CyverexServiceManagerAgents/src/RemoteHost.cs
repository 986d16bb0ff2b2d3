/*
 * Holds a shell session together with its remote invoke object and disposes both, the invoke
 * object first. The references are then cleared, so a second Dispose call does nothing.
 */
using Cyverex.ServiceManager.PowerShell.Contracts;
using System;

namespace Cyverex.ServiceManager.Agents;

internal class RemoteHost : IRemoteHost, IDisposable
{
    private IShellSession? session;

    internal RemoteHost(IShellSession session, IRemoteInvoke invoke)
    {
        this.session = session;
        this.Invoke = invoke;
    }

    public IRemoteInvoke Invoke { get; private set; }

    public void Dispose()
    {
        this.Invoke?.Dispose();
        this.Invoke = null!;

        this.session?.Dispose();
        this.session = null!;
    }
}
