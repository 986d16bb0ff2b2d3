/*
 * Wraps one virtual machine behind a small surface: identity, power state, size, names and IP
 * addresses, plus async start, deallocate, refresh and PowerShell operations, using Azure Compute
 * Fluent types.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;

namespace Cyverex.ServiceManager.Cloud
{
    public interface IVirtualMachineFacade
    {
        /// <summary>
        /// Id and VMId are separate properties, so code that needs one cannot use the other in its
        /// place.
        /// </summary>
        string Id { get; }
        string VMId { get; }
        PowerState PowerState { get; }
        string Size { get; }
        string Name { get; }
        string ComputerName { get; }

        string ResourceGroupName { get; }
        string[] PublicIPAddresses { get; }
        string[] PrivateIPAddresses { get; }

        Task StartAsync(CancellationToken cancellationToken = default);
        Task DeallocateAsync(CancellationToken cancellationToken = default);
        Task RefreshAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The script is given as separate lines plus RunCommandInputParameter values, and the raw
        /// RunCommandResultInner is returned for the caller to read.
        /// </summary>
        Task<RunCommandResultInner> RunPowerShellScriptAsync(IList<string> scriptLines, IList<RunCommandInputParameter> scriptParameters, CancellationToken cancellationToken = default);
    }
}
