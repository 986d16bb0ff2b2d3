using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    /// <summary>
    /// Produces names for recovery sites and their Azure resources that avoid clashes with what
    /// already exists, both in Azure and in the local configuration.
    /// </summary>
    public interface IAzureSiteNameGenerator
    {
        /// <summary>
        /// Create site object with validated unique name
        /// </summary>
        /// <param name="site">Site to create</param>
        /// <param name="targetName">Target site name to generate online friendly unique name for</param>
        Task<azureRecoverySite> CreateUniqueSiteAsync(azureRecoverySite site, string targetName);

        /// <summary>
        /// Generate VM name that doesn't conflict with any components names in online or offline Azure
        /// </summary>
        /// <param name="name">Name of the VM as backed up in the network to operate on</param>
        /// <param name="existing">Set of existing configuration items</param>
        /// <returns>VM name based on original name that doesn't exist and won't be created</returns>
        string GenerateVMName(string name, HashSet<string> existing);

        /// <summary>
        /// Generate resource group name that doesn't conflict with any components names in online Azure
        /// </summary>
        /// <param name="targetName">Target site name to generate online friendly unique name for</param>
        /// <returns>Resource group name based on target name that doesn't exist and won't be created</returns>
        string GenerateResourceGroupName(string targetName);

        /// <summary>
        /// Generate site identifier for a given job execution checking for uniqueness
        /// </summary>
        /// <param name="targetName">Target site name to generate online friendly unique name for</param>
        Task<string> GenerateSiteNameAsync(string targetName);
    }
}
