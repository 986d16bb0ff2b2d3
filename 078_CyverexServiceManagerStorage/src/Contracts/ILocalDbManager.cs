using Cyverex.ServiceManager.Storage.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts {
    public interface ILocalDbManager {

        /// <summary>
        /// Get whether the current process is configured to use localdb
        /// </summary>
        bool Configured { get; }

        /// <summary>
        /// Get whether the current process is configured to use localdb Shared instance
        /// </summary>
        bool Shared { get; }

        /// <summary>
        /// Get the instance configured for the current process
        /// </summary>
        string Instance { get; }
        
        /// <summary>
        /// Get the name of the shared localdb instance name
        /// </summary>
        string SharedInstance { get; }

        /// <summary>
        /// Get a value indicating whether or not the instance exists
        /// </summary>
        bool InstanceExists { get; }

        /// <summary>
        /// Get a value indicating whether or not the instance is running
        /// </summary>
        bool InstanceRunning { get; }

        /// <summary>
        /// Start the instance
        /// </summary>
        void StartInstance();

        /// <summary>
        /// Stop the instance
        /// </summary>
        void StopInstance();

        /// <summary>
        /// Create a new instance of localdb
        /// </summary>
        Task CreateInstanceAsync();

        /// <summary>
        /// Delete the instance
        /// </summary>
        void DeleteInstance(bool deleteFiles = false);

        InstanceInfo GetInstanceInfo();

    }

}
