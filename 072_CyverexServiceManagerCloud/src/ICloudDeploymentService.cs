/*
 * Declares asynchronous and synchronous operations for recovery-site setup and storage-client
 * access; implementations supply all behavior.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;

namespace Cyverex.ServiceManager.Cloud
{
    public interface ICloudDeploymentService
    {
        Task<actionResult> UpdateRecoverySiteActionAsync(IJobActionContext context, standbyForestRecoveryJob plan);
        Task<GraphObject> CreateRecoverySiteSettings(softLink subscriptionLink, string resourceGroupNameSuffix, string jobId);
        storageClientType GetStorageClientType(networkStorage storage);
        /// <summary>
        /// Credentials are optional: the parameter is nullable and defaults to null, so callers may
        /// pass only the storage descriptor.
        /// </summary>
        Task<IStorageClient> GetStorageClientAsync(networkStorage storage, passwordCredential? credentials = null);
        /// <summary>
        /// The default forwarders come back as a sequence keyed by object type.
        /// </summary>
        IEnumerable<string> GetDefaultForwarders(string objectType);
    }
}
