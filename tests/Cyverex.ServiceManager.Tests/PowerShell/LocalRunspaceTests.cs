using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.PowerShell.Host;
using Cyverex.ServiceManager.Scripting.Commands;
using Xunit;

namespace Cyverex.ServiceManager.Tests.PowerShell;

public class LocalRunspaceTests
{
    /// <summary>A local runspace on the service's host, as ShellSessionFactory opens it, with the
    /// scripting cmdlets imported from the service assembly as the sessions pool does.</summary>
    private static Runspace OpenRunspace()
    {
        var host = new ShellHost(log4net.LogManager.GetLogger(typeof(LocalRunspaceTests)), new PSObject(new HostPrivateData()));
        var state = InitialSessionState.CreateDefault();
        // execution policies exist on Windows only
        if (OperatingSystem.IsWindows())
            state.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
        var runspace = RunspaceFactory.CreateRunspace(host, state);
        runspace.Open();
        return runspace;
    }

    [Fact]
    public void Script_runs_in_local_runspace_and_its_output_is_read_back()
    {
        using var runspace = OpenRunspace();
        using var shell = System.Management.Automation.PowerShell.Create(runspace);
        shell.AddScript($"Import-Module '{typeof(SetActionResultCmdlet).Assembly.Location}'\n" +
                        "Set-ActionResult Warning -Stop | Add-Property note { $_.executionResult + '!' }");

        var output = shell.Invoke();

        Assert.False(shell.HadErrors, string.Join("; ", shell.Streams.Error));
        var result = Assert.Single(output);
        Assert.Equal("Warning", result.Properties["executionResult"].Value);
        Assert.True(((SwitchParameter)result.Properties["ruleExecutionAborted"].Value).IsPresent);
        Assert.Equal("Warning!", result.Properties["note"].Value.ToString());
    }

    [Fact]
    public void Set_ActionResult_rejects_a_result_outside_its_set()
    {
        using var runspace = OpenRunspace();
        using var shell = System.Management.Automation.PowerShell.Create(runspace);
        shell.AddScript($"Import-Module '{typeof(SetActionResultCmdlet).Assembly.Location}'\n" +
                        "Set-ActionResult Maybe");

        Assert.Empty(shell.Invoke());
        Assert.True(shell.HadErrors);
        Assert.IsAssignableFrom<ParameterBindingException>(Assert.Single(shell.Streams.Error).Exception);
    }
}
