/*
 * Finds a VM image descriptor for an OS version; by default smalldisk is true and core is false.
 */
using Cyverex.ServiceManager.Cloud;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public interface IVMImageMapper
    {
        Task<VMImageDescriptor> GetImageAsync(string osVersion, bool smalldisk = true, bool core = false);
    }
}
