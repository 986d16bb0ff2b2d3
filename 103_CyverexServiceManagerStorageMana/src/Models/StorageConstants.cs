/*
 * Fixed file names for the storage and catalog metadata JSON files.
 */
namespace Cyverex.ServiceManager.Storage.Management.Models;

public static class StorageConstants
{
    public const string StorageMetaFileName = "daltator.storage.json";
    public const string CatalogMetaFileName = "daltator.catalog.json";
}
