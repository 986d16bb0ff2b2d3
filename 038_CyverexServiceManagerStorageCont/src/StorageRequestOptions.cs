/*
 * Request option key string. Its value matches the field name exactly.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public static class StorageRequestOptions
{
    public const string rawRequest = "rawRequest";
}
