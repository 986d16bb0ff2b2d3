/*
 * Builds a HostInfo for the local machine. It starts from system identity values and replaces them
 * with Active Directory machine info when that is available. It then adds IPv4 addresses resolved
 * from the host name, plus cloud VM details. GetVmInfoAsync probes the injected cloud metadata
 * providers in order and remembers the first one that answers, so later calls ask only that
 * provider. Failures of the AD and DNS lookups are logged and skipped instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Extensions;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery.Core;

public class HostService : IHostService
{
    readonly ISystemEnvironment systemEnvironment;
    readonly IADMetadataService metadataService;
    readonly ICloudVMMetaService[] cloudMetaServices;
    readonly ILog logger;
    /// <summary>
    /// Null until the first probe. Afterwards it holds the provider that answered, or an empty
    /// array if none did, so every later call returns null without probing again.
    /// </summary>
    private ICloudVMMetaService[] _availableCloudMetaService;

    public HostService(ILog logger, ISystemEnvironment systemEnvironment, IEnumerable<ICloudVMMetaService> cloudMetaServices, IADMetadataService metadataService)
    {
        this.systemEnvironment = systemEnvironment;
        this.metadataService = metadataService;
        this.cloudMetaServices = cloudMetaServices.ToArray();
        this.logger = logger;
    }

    public async Task<HostInfo> GetInfoAsync()
    {
        var result = new HostInfo
        {
            systemId = systemEnvironment.SystemId,
            osVersion = systemEnvironment.OsVersion
        };

        try
        {
            var metadata = await metadataService.GetMachineInfoAsync();

            if (metadata is not null)
            {
                // The object built above is discarded in favour of the converted AD info.
                result = metadata.ConvertMachineInfo();
            }
        }
        catch (Exception e)
        {
            logger.Info("Unable to retrieve AD info", e);
        }

        try
        {
            var hostEntry = await Dns.GetHostEntryAsync(systemEnvironment.HostName);
            string[]? ipAddresses = hostEntry?.AddressList?.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && ip != IPAddress.None && !IsAutoConfig(ip))?.Select(ipAddr => ipAddr.ToString())?.ToArray();
            result.ipConfig = new IpConfig { ipAddresses = ipAddresses };
        }
        catch (Exception e)
        {
            logger.Info("Failed to get local IP addresses", e);
        }

        // The host name is set after the AD conversion, so it always comes from the system
        // environment.
        result.hostName = systemEnvironment.HostName;

        result.vmInfo = await GetVmInfoAsync();

        return result;
    }

    public async Task<CloudVirtualMachine?> GetVmInfoAsync()
    {
        if (_availableCloudMetaService is not null)
        {
            var metaServiceAvailable = _availableCloudMetaService.FirstOrDefault();

            return metaServiceAvailable is not null ? await metaServiceAvailable.TryGetMetadataAsync() : null;
        }

        foreach (var metaService in cloudMetaServices)
        {
            var meta = await metaService.TryGetMetadataAsync();

            if (meta != null)
            {
                this._availableCloudMetaService = new[] { metaService };
                return meta;
            }
        }

        this._availableCloudMetaService = Array.Empty<ICloudVMMetaService>();
        return null;
    }

    internal static bool IsAutoConfig(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();

        // Check if the first two bytes are 169.254
        if (bytes[0] == 169 && bytes[1] == 254)
        {
            return true; // It's an auto-configuration address
        }

        return false; // Not an auto-configuration address
    }
}
