/*
 * Internal constants for a connection string parameter name, a migration target key, a default
 * file folder and a default database path.
 */
namespace Cyverex.ServiceManager.Storage.Models;

internal static class StorageConstants
{
    internal const string ApplicationNameParameter = "Application Name";
    internal const string MigrationTarget = "MigrationTarget";
    internal const string DefaultFileStorageFolder = "Files";
    internal const string DefaultDBLocation = "%programdata%\\Cyverex Software\\Guardian\\database";
}
