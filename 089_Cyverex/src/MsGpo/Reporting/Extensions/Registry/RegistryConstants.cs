/*
 * Holds shared constants for reading registry policy files: file signature and version byte
 * sequences, two marker string prefixes, and the delimiter characters that frame each record.
 */
namespace MsGpo.Reporting.Extensions.Registry;

public sealed class RegistryConstants
{
    public static readonly byte[] REGFILE_SIGNATURE = {0x50, 0x52, 0x65, 0x67};

    public static readonly byte[] REGISTRY_FILE_VERSION = {0x01, 0x00, 0x00, 0x00};

    public const string REGCMD_DELVALUE = "**del.";
    public const string REGCMD_DELALLVALUES = "**delvals.";

    // Record delimiters of a registry.pol file: [key;value;type;size;data]
    public const char KEY_OPEN = '[';
    public const char KEY_CLOSE = ']';
    public const char SEMICOLON = ';';

    private RegistryConstants()
    {
    }
}
