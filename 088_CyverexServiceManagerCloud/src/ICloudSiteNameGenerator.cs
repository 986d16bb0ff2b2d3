/*
 * Produces names for recovery sites and VMs from a target name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Cloud
{
    public interface ICloudSiteNameGenerator
    {
        Task<cloudRecoverySite> CreateUniqueSiteAsync(cloudRecoverySite site, string targetName);
        Task<string> GenerateSiteNameAsync(string targetName);

        /// <summary>
        /// Synchronous; the caller passes the names already in use as a HashSet so the new name can
        /// be checked against them.
        /// </summary>
        string GenerateVMName(string name, HashSet<string> existing);
    }
}
