/*
 * Target type for the forest JSON in ADMetadata.Forest; property names follow the JSON keys, list
 * fields are string arrays, and ForestMode is an int.
 */
namespace Cyverex.Agent.Backup.Metadata;

public class ForestInfo
{
    public string Name { get; set; }
    public int ForestMode { get; set; }
    public string PartitionsContainer { get; set; }
    public string RootDomain { get; set; }
    public string SchemaMaster { get; set; }
    public string DomainNamingMaster { get; set; }
    public string[] Domains { get; set; }
    public string[] GlobalCatalogs { get; set; }
    public string[] Sites { get; set; }
    public string[] ApplicationPartitions { get; set; }
    public string[] CrossForestReferences { get; set; }
    public string[] SPNSuffixes { get; set; }
    public string[] UPNSuffixes { get; set; }
}
