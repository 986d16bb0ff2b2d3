/*
 * Holds a location split into its share name and the path below the share root.
 */
namespace Cyverex.ServiceManager.Storage.Management
{
    internal class ResourcePath
    {
        internal string? ShareName { get; set; }
        internal string? RelativePath { get; set; }
    }
}
