// Stand-in for System.Management.Automation.RunspaceInvoke of the Windows PowerShell 5 reference assemblies, which no
// registry here serves (PowerShellStandard.Library does not carry it): runs a script in a given runspace through the
// PowerShell API.
using System;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class RunspaceInvoke : IDisposable
    {
        private readonly Runspace _runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            _runspace = runspace;
        }

        /// <summary>Runs the script in the runspace and returns its output.</summary>
        public Collection<PSObject> Invoke(string script)
        {
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = _runspace;
                powerShell.AddScript(script);
                return powerShell.Invoke();
            }
        }

        public void Dispose()
        {
        }
    }
}
