/*
 * Target type for the domain JSON in ADMetadata.Domain, filled by GetActiveDirectoryInfoAsync.
 * Property names match the JSON keys, list-valued fields are string arrays, and DomainMode is
 * typed as an int.
 */
namespace Cyverex.Agent.Backup.Metadata;

public class DomainInfo
{
    public string DomainControllersContainer { get; set; }
    public string ForeignSecurityPrincipalsContainer { get; set; }
    public string InfrastructureMaster { get; set; }
    public string LostAndFoundContainer { get; set; }
    public string ManagedByContainer { get; set; }
    public string Name { get; set; }
    public string NetBIOSName { get; set; }
    public string ObjectGUID { get; set; }
    public string ParentDomain { get; set; }
    public string PDCEmulator { get; set; }
    public int DomainMode { get; set; }
    public Sid DomainSID { get; set; }
    public string ComputersContainer { get; set; }
    public string DeletedObjectsContainer { get; set; }
    public string DistinguishedName { get; set; }
    public string DNSRoot { get; set; }
    
    public string Forest { get; set; }
    public string RIDMaster { get; set; }
    public string QuotasContainer { get; set; }
    public string[] ReadOnlyReplicaDirectoryServers { get; set; }
    public string[] ReplicaDirectoryServers { get; set; }
    public string[] SubordinateReferences { get; set; }
    public string SystemsContainer { get; set; }
    public string UsersContainer { get; set; }
    /// <summary>
    /// DomainSID is an object carrying a Value property rather than a plain string, so it needs
    /// this nested type to deserialize.
    /// </summary>
    public class Sid
    {
        public string Value { get; set; }
    }

    public string[] LinkedGroupPolicyObjects { get; set; }
    public string[] AllowedDNSSuffixes { get; set; }
    public string[] ChildDomains { get; set; }
}
