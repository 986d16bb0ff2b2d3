/*
 * Lists option keys as string constants whose values match their names. They cover global-catalog
 * choice, deleted and recycled object visibility, search base, forest scope, security masks,
 * metadata and incremental values.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants
{
    /// <summary>
    ///     Directory request options.
    /// </summary>
    public static class AdRequestOptions
    {
        public const string avoidGlobalCatalog = "avoidGlobalCatalog";
        public const string useGlobalCatalog = "useGlobalCatalog";
        public const string showDeletedObjects = "showDeletedObjects";
        public const string showRecycledObjects = "showRecycledObjects";
        public const string searchBase = "searchBase";
        public const string forestWide = "forestWide";
        public const string securityMasks = "securityMasks";
        public const string queryMetadata = "queryMetadata";
        public const string incrementalValues = "incrementalValues";
    }
}
