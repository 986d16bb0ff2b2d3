using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Configuration.Contracts;

/// <summary>
/// Represents a domain credential.
/// </summary>
public sealed class DomainCredentials
{
    /// <summary>
    /// Gets or sets the partition containing the credential.
    /// </summary>
    public managedPartition Partition { get; set; }

    /// <summary>
    /// Gets or sets the credential.
    /// </summary>
    public passwordCredential Credential { get; set; }

    /// <summary>
    /// Gets the credential account name.
    /// </summary>
    public string AccountName => Credential?.name;

    /// <summary>
    /// Gets the ID.
    /// </summary>
    public string Id => Credential?.id;
}
