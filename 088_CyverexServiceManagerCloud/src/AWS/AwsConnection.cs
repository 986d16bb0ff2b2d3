using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon;
using Amazon.CloudFormation;
using Amazon.CloudWatch;
using Amazon.EC2;
using Amazon.IdentityManagement;
using Amazon.IdentityManagement.Model;
using Amazon.ResourceGroups;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.SimpleSystemsManagement;

// ReSharper disable once CheckNamespace
namespace Cyverex.ServiceManager.Cloud.AWS;

/// <summary>
/// Holds one credential set and hands out service clients, caching one client per service and
/// region for the life of the connection.
/// </summary>
public class AwsConnection
{
    private readonly AWSCredentials _credentials;
    /// <summary>
    /// Keys are region system names compared without regard to case, so "US-EAST-1" and "us-east-1"
    /// share one client.
    /// </summary>
    private readonly ConcurrentDictionary<string, AmazonEC2Client> _ec2Clients = new(StringComparer.InvariantCultureIgnoreCase);
    private readonly ConcurrentDictionary<string, AmazonS3Client> _s3Clients = new(StringComparer.InvariantCultureIgnoreCase);
    private readonly ConcurrentDictionary<string, AmazonCloudFormationClient> _cfClients = new(StringComparer.InvariantCultureIgnoreCase);
    private readonly ConcurrentDictionary<string, AmazonSimpleSystemsManagementClient> _ssmClients = new(StringComparer.InvariantCultureIgnoreCase);
    private readonly ConcurrentDictionary<string, AmazonCloudWatchClient> _cwClients = new(StringComparer.InvariantCultureIgnoreCase);
    private readonly ConcurrentDictionary<string, AmazonResourceGroupsClient> _rgClients = new(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Created lazily on first request and reused afterwards; these clients are global, not
    /// regional.
    /// </summary>
    private AmazonIdentityManagementServiceClient _iamClient;
    private AmazonSecurityTokenServiceClient _stsClient;

    /// <summary>
    /// Creates a new instance of the <see cref="AwsConnection" /> class.
    /// </summary>
    /// <param name="credentials">The AWS credentials.</param>
    public AwsConnection(AWSCredentials credentials)
    {
        // A null credential falls back to the SDK's default chain, such as environment variables,
        // profile or instance role, resolved once here.
        _credentials = credentials ?? FallbackCredentialsFactory.GetCredentials();
    }

    /// <summary>
    /// Creates a new instance of the <see cref="AwsConnection" /> class.
    /// </summary>
    /// <param name="accessKey">The AWS Access Keys.</param>
    /// <param name="secret">The AWS Secret Keys.</param>
    public AwsConnection(string accessKey, string secret) :
        this(CreateAwsConnection(accessKey, secret))
    {
    }

    /// <summary>
    /// The secret may hold a session token on its second line: "key\ntoken" gives session
    /// credentials, a single line gives basic ones. Lines past the second are ignored and each part
    /// is trimmed, so "\r\n" endings also work.
    /// </summary>
    private static AWSCredentials CreateAwsConnection(string accessKey, string secret)
    {
        var parts = secret.Split('\n');
        return parts.Length > 1 && parts[1].Trim().Length > 0
            ? new SessionAWSCredentials(accessKey, parts[0].Trim(), parts[1].Trim())
            : (AWSCredentials)new BasicAWSCredentials(accessKey, parts[0].Trim());
    }

    /// <summary>
    /// Creates an <see cref="AmazonEC2Client" /> from the specified connection using the specified region.
    /// </summary>
    /// <param name="region">The <see cref="RegionEndpoint" /> for the client.</param>
    /// <returns>A new instance of <see cref="AmazonEC2Client" />.</returns>
    public AmazonEC2Client CreateEC2Client(RegionEndpoint region = default)
    {
        // A null region defaults to us-east-1, so the same cached client serves both null and
        // explicit us-east-1 callers.
        if (region == null) region = RegionEndpoint.USEast1;
        // GetOrAdd may run the factory more than once under concurrent first calls, but only one
        // client is stored and returned to all.
        return _ec2Clients.GetOrAdd(region.SystemName, (r) => new AmazonEC2Client(_credentials, region));

    }

    /// <summary>
    /// Creates an <see cref="AmazonS3Client" /> using the specified connection and the specified region.
    /// </summary>
    /// <param name="region">The <see cref="RegionEndpoint" /> for the client.</param>
    /// <returns>A new instance of <see cref="AmazonS3Client" />.</returns>
    public AmazonS3Client CreateS3Client(RegionEndpoint region = default)
    {
        if (region == null) region = RegionEndpoint.USEast1;
        return _s3Clients.GetOrAdd(region.SystemName, (r) => new AmazonS3Client(_credentials, region));
    }

    /// <summary>
    /// Creates a <see cref="AmazonCloudFormationClient" />.
    /// </summary>
    /// <param name="region">The <see cref="RegionEndpoint" /> to use with the client. Default is US East 1.</param>
    /// <returns>A new instance of <see cref="AmazonCloudFormationClient" />.</returns>
    public AmazonCloudFormationClient CreateCloudFormationClient(RegionEndpoint region = default)
    {
        if (region == null) region = RegionEndpoint.USEast1;
        return _cfClients.GetOrAdd(region.SystemName, (r) => new AmazonCloudFormationClient(_credentials, region));
    }

    /// <summary>
    /// Creates a <see cref="AmazonSimpleSystemsManagementClient" />.
    /// </summary>
    /// <param name="region">The <see cref="RegionEndpoint" /> to use with the client. Default is US East 1.</param>
    /// <returns>A new instance of <see cref="AmazonSimpleSystemsManagementClient" />.</returns>
    public AmazonSimpleSystemsManagementClient CreateSimpleSystemsManagementClient(RegionEndpoint region = default)
    {
        if (region == null) region = RegionEndpoint.USEast1;
        return _ssmClients.GetOrAdd(region.SystemName, (r) => new AmazonSimpleSystemsManagementClient(_credentials, region));
    }

    /// <summary>
    /// Creates a <see cref="AmazonCloudWatchClient" />.
    /// </summary>
    /// <param name="region">The <see cref="RegionEndpoint" /> to use with the client. Default is US East 1.</param>
    /// <returns>A new instance of <see cref="AmazonCloudWatchClient" />.</returns>
    public AmazonCloudWatchClient CreateCloudWatchClient(RegionEndpoint region = default)
    {
        if (region == null) region = RegionEndpoint.USEast1;   
        return _cwClients.GetOrAdd(region.SystemName, (r) => new AmazonCloudWatchClient(_credentials, region));
    }

    /// <summary>
    /// Creates a <see cref="AmazonResourceGroupsClient" />.
    /// </summary>
    /// <param name="region">The <see cref="RegionEndpoint" /> to use with the client. Default is US East 1.</param>
    /// <returns>A new instance of <see cref="AmazonResourceGroupsClient" />.</returns>
    public AmazonResourceGroupsClient CreateResourceGroupsClient(RegionEndpoint region = default)
    {
        if (region == null) region = RegionEndpoint.USEast1;
        return _rgClients.GetOrAdd(region.SystemName, (r) => new AmazonResourceGroupsClient(_credentials, region));
    }

    /// <summary>
    /// Creates an <see cref="AmazonIdentityManagementServiceClient" />.
    /// </summary>
    /// <returns>A new instance of <see cref="AmazonIdentityManagementServiceClient" />.</returns>
    public AmazonIdentityManagementServiceClient CreateIAMClient()
    {
        // The null check and assignment are not atomic, so concurrent first calls can each build a
        // client; the last assigned one is kept.
        _iamClient ??= new AmazonIdentityManagementServiceClient(_credentials);

        return _iamClient;
    }

    /// <summary>
    /// Creates an <see cref="AmazonSecurityTokenServiceClient" />.
    /// </summary>
    /// <returns>A new instance of <see cref="AmazonSecurityTokenServiceClient" />.</returns>
    public AmazonSecurityTokenServiceClient CreateSTSClient()
    {
        _stsClient ??= new AmazonSecurityTokenServiceClient(_credentials);

        return _stsClient;
    }

    /// <summary>
    /// Gets the account identifier for the current connection. This is used for building ARN's.
    /// </summary>
    /// <returns>A string value that contains the account identifier.</returns>
    public async Task<string> GetAccountIdAsync()
    {
        // Builds a fresh client each call instead of reusing the cached STS client, and disposes
        // it when the method ends.
        using var token = new AmazonSecurityTokenServiceClient(_credentials);
        return (await token.GetCallerIdentityAsync(new GetCallerIdentityRequest())).Account;
    }

    /// <summary>
    /// Gets the user arn for the current connection.
    /// </summary>
    /// <returns>A string value that contains the user ARN.</returns>
    public async Task<string> GetUserArnAsync()
    {
        using var token = new AmazonSecurityTokenServiceClient(_credentials);
        return (await token.GetCallerIdentityAsync(new GetCallerIdentityRequest())).Arn;
    }

    /// <summary>
    /// Gets an alias to the account.
    /// </summary>
    /// <returns>A list of <see cref="string" /> values that represent the account aliases.</returns>
    public async Task<List<string>> GetAccountAliasesAsync()
    {
        using var client = new AmazonIdentityManagementServiceClient(_credentials);
        // Only one page of at most 10 aliases is requested; no further pages are fetched.
        var response = await client.ListAccountAliasesAsync(new ListAccountAliasesRequest
        {
            MaxItems = 10
        });
        // The list is returned as the response holds it, and may be empty when the account has no
        // alias.
        return response.AccountAliases;
    }
}
