namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

/// <summary>
/// A local backup set.
/// </summary>
public class backupSet : directoryObject
{
    /// <summary>
    /// Gets or sets the backup date.
    /// </summary>
    public DateTime? backupDateTime
    {
        // Nullable; completionDateTime stays null until the backup finishes.
        get => GetMember<DateTime?>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the backup completion date.
    /// </summary>
    public DateTime? completionDateTime
    {
        get => GetMember<DateTime?>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the total bytes.
    /// </summary>
    public long? size
    {
        get => GetMember<long?>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the creating agent identifier.
    /// </summary>
    public string agentId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the host identifier.
    /// </summary>
    public string hostId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the hostname.
    /// </summary>
    public string hostName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the domain name.
    /// </summary>
    public string domainName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the forest name.
    /// </summary>
    public string forestName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the host os version.
    /// </summary>
    public string osVersion
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the backup set identifier.
    /// </summary>
    public string backupId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the repository identifier.
    /// </summary>
    public string storageId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the storage type.
    /// </summary>
    public storageType storageType
    {
        get => GetMember<storageType>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the parent backup set identifier.
    /// </summary>
    public string parentBackupSetId
    {
        // Parent and chain identifiers link dependent sets into a chain; a set with no parent
        // starts a chain.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the chain identifier.
    /// </summary>
    public string chainId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a cloud storage location.
    /// The location value contains container URL.
    /// The path value contains blob URI.
    /// </summary>
    public string location
    {
        // For cloud storage this holds the container URL while the blob URI sits in the path.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a location of metadata.
    /// </summary>
    public string metadata
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a compressed metadata. Intended for mapping.
    /// </summary>
    public byte[] compressedMetadata
    {
        // Compressed copy of the metadata for mapping, separate from the metadata location string.
        get => GetMember<byte[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a set components.
    /// May be empty.
    /// </summary>
    public backupComponent[] components
    {
        // May be empty, so code must not assume at least one component.
        get => GetMember<backupComponent[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the set type.
    /// </summary>
    public backupType type
    {
        get => GetMember<backupType>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the repository.
    /// </summary>
    public fileStorage storage
    {
        // Navigation to the repository named by storageId; both should refer to the same storage.
        get => GetMember<fileStorage>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the host.
    /// </summary>
    public managedHost host
    {
        get => GetMember<managedHost>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the data agent.
    /// </summary>
    public agent agent
    {
        get => GetMember<agent>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets set controllers.
    /// </summary>
    public Models.ForestRecovery.persistentDomainController[] controllers
    {
        get => GetMember<Models.ForestRecovery.persistentDomainController[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a hosted partitions.
    /// </summary>
    public string[] partitions
    {
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether a partitions include DNS.
    /// </summary>
    public bool isDNS
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the backup copies.
    /// </summary>
    public backupSet[] copies
    {
        // Copies are backupSet objects of the same type, so a copy can hold its own copies.
        get => GetMember<backupSet[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the backup was stored on a cloud storage only.
    /// The backup is not copied to the local storage.
    /// </summary>
    public bool isCloudBackup
    {
        // True means no local copy exists, so a restore must read from the cloud storage.
        get => GetMember<bool>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the backup is a temporary backup.
    /// </summary>
    public bool isTemporary
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the version of backup agent used to create the backup.
    /// </summary>
    public string agentVersion
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the backup is encrypted.
    /// </summary>
    public bool isEncrypted
    {
        // When true the passphrase below is needed to read the backup.
        get => GetMember<bool>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the encryption passphrase. In transfer this is encrypted with the agents certificate, which authenticates the request.
    /// </summary>
    [Confidential]
    [Encrypted]
    public string passphrase
    {
        // Confidential and Encrypted; in transfer it is encrypted with the agent's certificate, so
        // only that agent can read it.
        get => GetMember<string>();
        set => SetMember(value);
    }
}
