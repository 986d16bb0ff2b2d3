/*
 * Holds a location split into share name and share-relative path.
 */
namespace Cyverex.ServiceManager.Storage.Management
{
    internal class ResourcePath
    {
        internal string ShareName { get; set; }
        internal string RelativePath { get; set; }
    }
}
