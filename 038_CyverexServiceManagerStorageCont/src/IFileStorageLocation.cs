/*
 * Resolves the storage path of a file media object asynchronously, alongside an entity-type name.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IFileStorageLocation
{
  string GetEntityType();

  Task<string> GetPathAsync(fileMediaObject mediaObject);
}
