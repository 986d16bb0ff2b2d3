/*
 * Holds a major and minor schema version pair. Current is the fixed 387.0 pair built from the
 * private constants.
 */
namespace Cyverex.ServiceManager.Storage.Models;

internal class SchemaVersion
{
    private const int CurrentMajor = 387;
    private const int CurrentMinor = 0;

    internal SchemaVersion(int major, int minor)
    {
        Major = major;
        Minor = minor;
    }

    internal int Major { get; }

    internal int Minor { get; }

    internal static SchemaVersion Current =
        new(CurrentMajor, CurrentMinor);
}
