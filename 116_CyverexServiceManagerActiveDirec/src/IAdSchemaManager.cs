using System.DirectoryServices.ActiveDirectory;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    /// <summary>
    /// Reads schema from a partition and load it into the cache.
    /// </summary>
    public interface IAdSchemaManager
    {
        /// <summary>
        /// Load schema inside the cache.
        /// </summary>
        /// <param name="startup">Loaded at service startup.</param>
        Task ReloadAsync(bool startup);

        /// <summary>
        /// Loads AD default schema from embedded resources.
        /// </summary>
        void LoadDefaultSchema();
    }
}
