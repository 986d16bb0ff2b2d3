/*
 * Maps an OS version string to a VM image descriptor; by default it asks for a small disk and a
 * non-core image.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cloud
{
    internal interface ICloudVMImageMapper
    {
        Task<VMImageDescriptor> GetImageAsync(string osVersion, bool smalldisk = true, bool core = false);
    }
}
