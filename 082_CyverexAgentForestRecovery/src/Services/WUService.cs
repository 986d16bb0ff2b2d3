using System.Management.Automation;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery.Services
{
    /// <summary>
    /// Windows Update on this machine: whether the update installer is busy or a reboot is pending
    /// (the Windows Update agent's COM objects, read through PowerShell), and the automatic update
    /// policy turned on or off.
    /// </summary>
    public class WUService : IWUService
    {
        // AUOptions: 1 automatic updates off, 4 download and install automatically
        private const int AutoUpdateDisabled = 1;
        private const int AutoUpdateEnabled = 4;

        private readonly IPowerShellEngine _powerShell;
        private readonly IRegistryService _registryService;
        private readonly ILog _log;

        public WUService(IPowerShellEngine powerShell, IRegistryService registryService, ILog log)
        {
            _powerShell = powerShell;
            _registryService = registryService;
            _log = log;
        }

        public async Task<WUState> GetStateAsync(CancellationToken token)
        {
            _powerShell.CancellationToken = token;
            var result = await _powerShell.InvokePSScriptAsync<PSObject>(@"
                [pscustomobject]@{
                    IsBusy = (New-Object -ComObject Microsoft.Update.Installer).IsBusy
                    RebootRequired = (New-Object -ComObject Microsoft.Update.SystemInfo).RebootRequired
                }");
            _powerShell.ThrowOnLastError();

            var state = new WUState
            {
                IsUpdateInProgress = result?.Properties["IsBusy"]?.Value as bool?,
                IsRebootRequired = result?.Properties["RebootRequired"]?.Value as bool?
            };
            _log.Info($"Windows Update in progress: {state.IsUpdateInProgress} Reboot required: {state.IsRebootRequired}");
            return state;
        }

        public void Enable()
        {
            _registryService.SetWindowAutoUpdateOption(AutoUpdateEnabled);
        }

        public void Disable()
        {
            _registryService.SetWindowAutoUpdateOption(AutoUpdateDisabled);
        }
    }
}
