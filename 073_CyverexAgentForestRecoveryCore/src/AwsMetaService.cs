/*
 * Reads the current EC2 instance's details from the instance metadata endpoint into a
 * CloudVirtualMachine, or yields null. TryGetMetadataAsync obtains a session token once and passes
 * it to GetMetadataParameterAsync for every field. A field that fails comes back null on its own.
 * A failed token request or an empty instance id yields null for the whole call.
 */
using System;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Flurl.Http;
using log4net;

namespace Cyverex.Agent.ForestRecovery.Core;

public class AwsMetaService : ICloudVMMetaService
{
    readonly ILog log;

    public AwsMetaService(ILog log) => this.log = log;

    public async Task<CloudVirtualMachine?> TryGetMetadataAsync()
    {
        try
        {
            // The PUT returns a token valid for 21600 seconds (six hours), and each metadata GET
            // must send it. If this request fails, the catch below logs the error and the method
            // returns null.
            string token = await "http://169.254.169.254/latest/api/token"//
                .WithHeader("X-aws-ec2-metadata-token-ttl-seconds", 21600)//
                .PutJsonAsync(null)//
                .ReceiveString();

            var vmId = await GetMetadataParameterAsync("instance-id", token);

            // An empty or missing instance id is treated as not running on EC2, so control falls
            // through to return null.
            if (!string.IsNullOrEmpty(vmId))
            {
                // The Name tag fills both name and computerName. Any field that cannot be read
                // stays null, because GetMetadataParameterAsync catches its own error and returns
                // null.
                var vm = new CloudVirtualMachine
                {
                    name = await GetMetadataParameterAsync("tags/instance/Name", token),
                    vmId = vmId,
                    subscriptionId = await GetMetadataParameterAsync("tags/instance/SubscriptionId", token),
                    resourceGroup = await GetMetadataParameterAsync("tags/instance/ResourceGroup", token),
                    computerName = await GetMetadataParameterAsync("tags/instance/Name", token),
                    size = await GetMetadataParameterAsync("instance-type", token),
                    region = await GetMetadataParameterAsync("placement/region", token),
                    operatingSystem = null,
                    privateDns = "169.254.169.253",
                };

                var privateIp = await GetMetadataParameterAsync("local-ipv4", token);
                // The address arrays are set only when an address came back; an instance without a
                // public address keeps publicIpAddresses at its default.
                if (privateIp != null)
                    vm.internalIpAddresses = new[] { privateIp };

                var publicIp = await GetMetadataParameterAsync("public-ipv4", token);
                if (publicIp != null)
                    vm.publicIpAddresses = new[] { publicIp };

                log.Info($"AWS meta retrieved. Vm: {vm.name} VmId: {vm.vmId} Size: {vm.size} Group: {vm.resourceGroup}");

                return vm;
            }
        }
        catch (Exception e)
        {
            log.Info("No AWS meta retrieved: " + e.Message);
        }

        return null;
    }

    private async Task<string?> GetMetadataParameterAsync(string name, string token)
    {
        try
        {
            return await $"http://169.254.169.254/latest/meta-data/{name}"
                .WithHeader("X-aws-ec2-metadata-token", token)
                .GetStringAsync();
        }
        catch (Exception e)
        {
            log.Info($"AWS metadata parameter {name} not retrieved {e.Message}");
            return null;
        }
    }
}
