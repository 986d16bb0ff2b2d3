using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Storage.Management
{
    /// <summary>
    /// Describes a local persisted share.
    /// </summary>
    internal class PerisistedStorage
    {
        /// <summary>
        /// Gets or sets storage metadata.
        /// </summary>
        internal networkStorage Storage { get; set; }

        /// <summary>
        /// Gets or sets storage credentials.
        /// </summary>
        internal passwordCredential Credential { get; set; }
    }
}
