/*
 * Holds the metadata script's output as raw JSON strings, to be deserialized later into typed
 * objects.
 */
namespace Cyverex.Agent.Backup.Contracts;

/// <summary>
/// Raw AD metadata
/// </summary>
public class ADMetadata
{
    public string DomainController { get; set; }
    public string Domain { get; set; }
    public string Forest { get; set; }
    public string ForestControllers { get; set; }
}
