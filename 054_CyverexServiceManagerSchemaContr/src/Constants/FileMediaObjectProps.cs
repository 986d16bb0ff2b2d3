/*
 * Camel-case keys for a file media object's path and size.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants;

public static class FileMediaObjectProps
{
    public const string Path = "path";
    public const string Size = "size";
}
