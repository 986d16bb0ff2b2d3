namespace Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

using Attributes = Cyverex.ServiceManager.Schema.Contracts.Attributes;

/// <summary>
/// Represents an AWS S3 Repository.
/// </summary>
public class awsS3Storage : networkStorage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="awsS3Storage" /> class.
    /// </summary>
    public awsS3Storage()
    {
        // These defaults mark S3 as a cloud network storage reached over a web API; callers should
        // not override them.
        this.objectType = "cyverex.graph.awsS3Storage";
        this.cloudStorage = true;
        this.type = storageType.network;
        this.useWebApi = true;
    }

    /// <summary>
    /// Gets or sets the tied aws subscription id.
    /// </summary>
    public string subscriptionId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the aws region.
    /// </summary>
    public string region
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the maximum duration for temporary credentials in seconds.
    /// </summary>
    public int? tempAccessDurationMaximum
    {
        // Nullable so an unset value stays distinct from zero seconds.
        get => GetMember<int?>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to use long lived credentials (user or role) for management operations such as cleanup, delete etc.
    /// </summary>
    public bool useLongLivingCredentials
    {
        // When true, management operations such as cleanup and delete use long lived credentials
        // instead of temporary ones.
        get => GetMember<bool>();
        set => SetMember(value);
    }
}
