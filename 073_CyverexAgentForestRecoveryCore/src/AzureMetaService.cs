/*
 * Queries the Azure instance metadata endpoint with a single GET and deserializes the reply into
 * AzureVirtualMachineMetadata. Its compute and network sections are then mapped onto a
 * CloudVirtualMachine. A failed request or failed parsing is logged and yields null, and so does a
 * reply without a vmId.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Flurl.Http;
using log4net;

namespace Cyverex.Agent.ForestRecovery.Core;

public class AzureMetaService : ICloudVMMetaService
{
    readonly log4net.ILog log;
    public AzureMetaService(ILog log) => this.log = log;

    public async Task<CloudVirtualMachine?> TryGetMetadataAsync()
    {
        try
        {
            var metadata = await "http://169.254.169.254/metadata/instance?api-version=2021-02-01"
                .WithHeader("Metadata", "true")
                .GetJsonAsync<AzureVirtualMachineMetadata>();

            // The vmId check serves as the test for running on Azure; a reply that lacks it
            // returns null.
            if (!string.IsNullOrEmpty(metadata?.compute?.vmId))
            {
                var vm = new CloudVirtualMachine
                {
                    name = metadata.compute?.name,
                    vmId = metadata.compute?.vmId,
                    subscriptionId = metadata.compute?.subscriptionId,
                    resourceGroup = metadata.compute?.resourceGroupName,
                    computerName = metadata.compute?.osProfile?.computerName,
                    size = metadata.compute.vmSize,
                    operatingSystem = metadata.compute?.osType,
                    privateDns = "168.63.129.16",
                };


                // Flattens the IPv4 address entries of all interfaces into one sequence, skipping
                // interfaces that have no ipv4 address list.
                var ip4Addresses = metadata.network?.@interface?
                    .Where(x => x.ipv4?.ipAddress != null)
                    .SelectMany(x => x.ipv4?.ipAddress);

                if (ip4Addresses != null && ip4Addresses.Any())
                {
                    vm.internalIpAddresses = ip4Addresses.Select(x => x.privateIpAddress).Where(x => !string.IsNullOrEmpty(x)).ToArray();
                    vm.publicIpAddresses = ip4Addresses.Select(x => x.publicIpAddress).Where(x => !string.IsNullOrEmpty(x)).ToArray();
                }


                log.Info($"Azure meta retrieved. Vm: {vm.name} VmId: {vm.vmId} Size: {vm.size} Group: {vm.resourceGroup}");

                return vm;
            }
        }
        catch (Exception e)
        {
            this.log.Info("No Azure meta retrieved: " + e.Message);
        }

        return null;
    }
}
