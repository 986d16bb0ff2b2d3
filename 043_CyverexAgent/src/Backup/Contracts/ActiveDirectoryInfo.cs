/*
 * Pairs the raw JSON metadata with its deserialized objects; each typed field stays null when its
 * JSON was absent or failed to parse.
 */
namespace Cyverex.Agent.Backup.Contracts;

using Cyverex.Agent.Backup.Metadata;

public class ActiveDirectoryInfo
{
    public ADMetadata JsonMetadata { get; set; }
    public MachineInfo DomainController { get; set; }
    public DomainInfo Domain { get; set; }
    public ForestInfo Forest { get; set; }
    public MachineInfo[] ForestControllers { get; set; }
}
