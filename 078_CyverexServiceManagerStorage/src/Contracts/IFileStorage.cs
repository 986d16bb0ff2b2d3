using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts {
    public interface IFileStorage {

        /// <summary>
        /// Create a file entry, and a stream for the file
        /// </summary>
        Task<MediaInfo> AllocateStreamAsync(fileMediaObject mediaObject, string objectType);

        /// <summary>
        /// Open a file stream
        /// </summary>
        Task<MediaStream> OpenStreamAsync(fileMediaObject mediaObject, string objectType, bool readOnly, Action<MediaInfo> onClose);

        /// <summary>
        /// Delete a file stream from storage
        /// </summary>
        Task DeleteStreamAsync(fileMediaObject mediaObject, string objectType);

        /// <summary>
        /// Validate a storage path
        /// </summary>
        Task ValidateAsync(string storagePath);

        /// <summary>
        /// Reload service configuration
        /// </summary>
        Task ReloadAsync();

    }
}
