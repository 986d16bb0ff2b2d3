using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace Cyverex.Graph.PowerShell.Tests;

/// <summary>
/// A runspace with the module imported from its manifest, and the local admin service it connects to.
/// </summary>
public sealed class ModuleRunspace : IDisposable
{
    public ModuleRunspace()
    {
        // The schema cache goes under the local application data folder: keep it out of the user's.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "cgraph-tests-" + Environment.ProcessId));

        Service = new LocalGraphService();
        Runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2());
        Runspace.Open();
        Run(ps => ps.AddCommand("Import-Module").AddParameter("Name", Path.Combine(AppContext.BaseDirectory, "Cyverex.Graph.PowerShell.psd1")));
    }

    public LocalGraphService Service { get; }

    public Runspace Runspace { get; }

    public static PSCredential Credential(string password)
    {
        var secure = new SecureString();
        foreach (var c in password)
        {
            secure.AppendChar(c);
        }

        return new PSCredential(LocalGraphService.UserName, secure);
    }

    public Collection<PSObject> Connect(string password = LocalGraphService.Password) => Run(ps => ps
        .AddCommand("Connect-CGraphAdminService")
        .AddParameter("Server", Service.DiscoveryUrl)
        .AddParameter("AuthType", "Office365")
        .AddParameter("ApplicationId", LocalGraphService.ClientId)
        .AddParameter("Credential", Credential(password)));

    public Collection<PSObject> Run(Action<System.Management.Automation.PowerShell> command) => Run(command, out _);

    /// <summary>Runs the command; the error records it wrote come back even when it ends with a terminating error.</summary>
    public Collection<PSObject> Run(Action<System.Management.Automation.PowerShell> command, out List<ErrorRecord> errors)
    {
        using var ps = System.Management.Automation.PowerShell.Create(Runspace);
        command(ps);
        try
        {
            return ps.Invoke();
        }
        finally
        {
            errors = ps.Streams.Error.ToList();
        }
    }

    public void Dispose()
    {
        Runspace.Dispose();
        Service.Dispose();
    }
}
