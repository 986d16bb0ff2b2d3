/*
 * Exposes one Azure fluent virtual machine through IVirtualMachineFacade, passing each property
 * and operation straight to the wrapped object and keeping no state of its own.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Network.Fluent;
using CyverexResources = Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Cloud.Azure
{
    public class AzureVirtualMachineFacade : IVirtualMachineFacade
    {
        private readonly IVirtualMachine _vm;

        public AzureVirtualMachineFacade(IVirtualMachine vm)
        {
            // A null VM is rejected here, so every member can dereference _vm without checks.
            _vm = vm ?? throw new Exception(CyverexResources.Errors.AzureVM_NotFound);
        }

        public string Id => _vm.Id;

        public string VMId => _vm.VMId;

        public global::Microsoft.Azure.Management.Compute.Fluent.PowerState PowerState => _vm.PowerState;

        /// <summary>
        /// Null when the VM reports no size.
        /// </summary>
        public string? Size => _vm.Size?.Value;

        public string Name => _vm.Name;

        public string ComputerName => _vm.ComputerName;

        public string ResourceGroupName => _vm.ResourceGroupName;

        /// <summary>
        /// Reads every IP configuration of the primary network interface, fetching the public
        /// address for each and dropping configurations without one. The result is null if the
        /// interface or its configurations are null, and empty if none has an address.
        /// </summary>
        public string[]? PublicIPAddresses => _vm.GetPrimaryNetworkInterface()?
            .IPConfigurations?
            .Select(a => a.Value.GetPublicIPAddress()?.IPAddress)?
            .Where(a => a is not null)
            .ToArray();

        /// <summary>
        /// Same path as PublicIPAddresses, taking each configuration's private address instead.
        /// </summary>
        public string[]? PrivateIPAddresses => _vm.GetPrimaryNetworkInterface()?
            .IPConfigurations?
            .Select(a => a.Value.PrivateIPAddress)?
            .Where(a => a is not null)
            .ToArray();

        public Task StartAsync(CancellationToken cancellationToken = default) => _vm.StartAsync(cancellationToken);

        public Task DeallocateAsync(CancellationToken cancellationToken = default) => _vm.DeallocateAsync(cancellationToken);

        public Task RefreshAsync(CancellationToken cancellationToken = default) => _vm.RefreshAsync(cancellationToken);

        /// <summary>
        /// Script lines and parameters go unchanged to the VM's run-command call, which runs them
        /// as PowerShell.
        /// </summary>
        public Task<RunCommandResultInner> RunPowerShellScriptAsync(IList<string> scriptLines,
            IList<RunCommandInputParameter> scriptParameters, CancellationToken cancellationToken = default)
        {
            return _vm.RunPowerShellScriptAsync(scriptLines, scriptParameters, cancellationToken);
        }
    }
}
