using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement
{
    /// <summary>
    /// Represents sql database storage
    /// </summary>
    public class sqlDatabaseStorage : databaseStorage
    {
        /// <summary>
        /// Gets or sets the credential.
        /// </summary>
        /// <value>
        /// The credential.
        /// </value>
        public passwordCredential credential
        {
            get
            {
                // This credential lives in this type's own property bag, independent of any
                // credential on the network storage type.
                return GetMember<passwordCredential>();
            }
            set
            {
                SetMember(value);
            }
        }
    }
}
