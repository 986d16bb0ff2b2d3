/*
 * Demotes the local machine from domain controller by running an embedded PowerShell script
 * through the injected engine. It then turns the script's returned object and the engine's last
 * recorded error into an action result. The DSRM password and the optional admin credentials
 * travel from the workflow context to the script through process environment variables, so they
 * must be set before the script runs. If the NTDS service is absent, the script returns nothing
 * and only writes a debug line.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using EnsureThat;
using log4net;
using System.Management.Automation;

namespace Cyverex.Agent.ForestRecovery
{
    internal class UninstallDC : AgentAction
    {
        private IPowerShellEngine _powerShell;

        public override AgentOp AgentOp => AgentOp.UninstallDC;
        public override string Name => Resources.Actions.ActionName_UninstallDC;

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var ctx = parameters as WorkflowContext;
            // Throws when the DSRM password is null or empty, before any environment variable is
            // set or any script runs, because the script needs it as the new local administrator
            // password.
            _ = EnsureArg.IsNotNullOrEmpty(ctx.DSRMPassword, nameof(ctx.DSRMPassword));

            var DSRMPassword = ctx.DSRMPassword;

            var AdminUserName = ctx.AdminUserName;
            var AdminUserPassword = ctx.AdminUserPassword;

            // The script reads these back as $env: values rather than having them spliced into the
            // script text; the credential is added only when AdminUserName is non-empty.
            Environment.SetEnvironmentVariable("LocalAdministratorPassword", DSRMPassword);
            Environment.SetEnvironmentVariable("AdminUserPassword", AdminUserPassword);
            Environment.SetEnvironmentVariable("AdminUserName", AdminUserName);

            _powerShell.CancellationToken = this.CancellationToken;
            _powerShell.OperationContext = context;

            // The first demotion runs with errors silenced. If it fails, returns nothing or
            // reports status 'error', its message is logged as a warning, and a second call with
            // -ForceRemoval and the same parameters is returned instead.
            var result = await _powerShell.InvokePSScriptAsync<PSObject>(@"
            $DebugPreference='Continue'
            Import-Module ADDSDeployment

            if(Get-Service NTDS -ErrorAction SilentlyContinue){
                Write-Debug 'Trying uninstall Domain Controller'

                $UninstallParams = @{
                    DemoteOperationMasterRole = $true
                    NoRebootOnCompletion = $true
                    LocalAdministratorPassword = (ConvertTo-SecureString -String $env:LocalAdministratorPassword -AsPlainText -Force)
                    Confirm = $false
                    Force = $true
                }

                if($env:AdminUserName){
                    $UninstallParams.Credential = (new-object PSCredential($env:AdminUserName, (ConvertTo-SecureString -String $env:AdminUserPassword -AsPlainText -Force)))    
                }

                $result1 = Uninstall-ADDSDomainController -ErrorAction SilentlyContinue @UninstallParams
                if(!$? -or !$result1 -or $result1.status -eq 'error') {
                    Write-Warning ""$($result1.Message)""
                
                    Write-Debug 'Trying Force Removal of Domain Controller'
                
                    $result2 = Uninstall-ADDSDomainController -ForceRemoval @UninstallParams
                    Write-Debug ""$($result2.Message)""
                
                    return $result2
                } else {
                
                    return $result1
                }
            } else {
                Write-Debug 'Computer is not a Domain Controller'
            }

            ", true);

            if (result?.Properties != null)
            {
                // Each property is written as a "(Name, Value)" tuple on its own line.
                _log.Debug(string.Join("\r\n", result.Properties.Select(p => (p.Name, p.Value))) ?? "");
            }

            var lastError = _powerShell.GetErrors<ErrorRecord>().LastOrDefault();
            _log.Debug(lastError?.ToString());

            // Builds the result with the shared InstallDCBase helper from the script output and
            // the engine's most recent error record, which is null when none was recorded.
            return InstallDCBase.GetActionResult(result, _powerShell.GetErrors<ErrorRecord>().LastOrDefault());
        }

        public UninstallDC(ILog log, IPowerShellEngine powerShell) : base(log)
        {
            _powerShell = powerShell;
        }
    }
}
