using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Archive database object.
/// </summary>
public class archiveDatabase : directoryObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="archiveDatabase"/> class.
    /// </summary>
    public archiveDatabase()
    {
        // The type tag is set in the constructor so every new archive database carries it before
        // any member is assigned. Serialized objects are matched to this class by this exact
        // string, so renaming it breaks reading stored records. Because the password is marked
        // confidential and the size, owner and version are computed heavy members, only the
        // server, user and authentication settings travel in the default set.
        objectType = "cyverex.graph.archiveDatabase";
    }

    /// <summary>
    /// SQL Server name.
    /// </summary>
    [Attributes.System, DefaultSet]
    public string server { get => GetMember<string>("server"); set => SetMember(value, "server"); }

    /// <summary>
    /// SQL server user.
    /// </summary>
    [Attributes.System, DefaultSet]
    public string user { get => GetMember<string>("user"); set => SetMember(value, "user"); }

    /// <summary>
    /// SQL Server password.
    /// </summary>
    [Attributes.System, Confidential]
    public string password { get => GetMember<string>("password"); set => SetMember(value, "password"); }

    /// <summary>
    /// Uses SQL Server authentication.
    /// </summary>
    [Attributes.System, DefaultSet]
    public bool sqlAuthentication { get => GetMember<bool>("sqlAuthentication"); set => SetMember(value, "sqlAuthentication"); }

    /// <summary>
    /// Specifies additional database connection options, such as DNS alias, default network library, packet size etc.
    /// </summary>
    [Attributes.System, DefaultSet, HideColumn]
    public string additionalParameters { get => GetMember<string>("additionalParameters"); set => SetMember(value, "additionalParameters"); }

    /// <summary>
    /// Specifies whether to attach an already-running database.
    /// </summary>
    [DefaultSet]
    public bool attached { get => GetMember<bool>("attached"); set => SetMember(value, "attached"); }

    /// <summary>
    /// Archive database type.
    /// </summary>
    [Attributes.System, DefaultSet]
    public archiveDatabaseType databaseType { get => GetMember<archiveDatabaseType>("databaseType"); set => SetMember(value, "databaseType"); }

    /// <summary>
    /// Database size.
    /// </summary>
    [Attributes.System, Computed, Heavy]
    public string databaseSize { get => GetMember<string>("databaseSize"); set => SetMember(value, "databaseSize"); }

    /// <summary>
    /// Database owner.
    /// </summary>
    [Attributes.System, Computed, Heavy]
    public string owner { get => GetMember<string>("owner"); set => SetMember(value, "owner"); }

    /// <summary>
    /// Archive version.
    /// </summary>
    [Attributes.System, Computed, Heavy]
    public int databaseVersion { get => GetMember<int>("databaseVersion"); set => SetMember(value, "databaseVersion"); }

    /// <summary>
    /// Indicates whether it is an Azure SQL managed instance.
    /// </summary>
    [Attributes.System, DefaultSet, HideColumn]
    public bool isAzure { get => GetMember<bool>("isAzure"); set => SetMember(value, "isAzure"); }
}
