/*
 * Holds string constants naming storage purposes; only Configuration is defined.
 */
namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    public static class StoragePurpose
    {
        public const string Configuration = "Configuration";
    }
}
