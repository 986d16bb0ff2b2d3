/*
 * Declares an execution outcome enum, from none through skipped, and two async services for host
 * information, virtual-machine data and cloud VM metadata, each returning a nullable result.
 */
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Core.Contracts;

using Cyverex.Agent.ForestRecovery.Contracts;
using System.Threading.Tasks;

public enum ExecutionResult
{
    none = 0,
    success = 1,
    warning = 2,
    failure = 3,
    cancelled = 4,
    skipped = 5
}

public interface IHostService
{
    public Task<HostInfo?> GetInfoAsync();
    public Task<CloudVirtualMachine?> GetVmInfoAsync();
}

public interface ICloudVMMetaService
{
    public Task<CloudVirtualMachine?> TryGetMetadataAsync();
}
