/*
 * Contract for file-backed media streams: allocating space for a given size, opening for read or
 * write, deleting, validating a storage path and reloading.
 */
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;


namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IFileStreamService
{
    Task<MediaInfo> AllocateStreamAsync(fileMediaObject mediaObject, string objectType, long size);
    /// <summary>
    /// onClose is a callback that receives a MediaInfo.
    /// </summary>
    Task<MediaStream> OpenStreamAsync(fileMediaObject mediaObject, string objectType, bool readOnly, Action<MediaInfo> onClose);
    Task DeleteStreamAsync(fileMediaObject mediaObject, string objectType);
    Task ValidateAsync(string storagePath);
    Task ReloadAsync();
}
