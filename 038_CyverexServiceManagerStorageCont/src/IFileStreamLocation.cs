/*
 * Maps a file media object to a storage path for one entity type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IFileStreamLocation
{
    string GetEntityType();
    Task<string> GetPathAsync(fileMediaObject mediaObject);
}
