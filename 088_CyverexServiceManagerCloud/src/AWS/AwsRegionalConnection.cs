using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon;
using Amazon.CloudFormation;
using Amazon.CloudWatch;
using Amazon.EC2;
using Amazon.ResourceGroups;
using Amazon.S3;
using Amazon.SimpleSystemsManagement;

// ReSharper disable once CheckNamespace
namespace Cyverex.ServiceManager.Cloud.AWS;

/// <summary>
/// Binds an AwsConnection to one region so callers need not pass the region to each client factory.
/// </summary>
public class AwsRegionalConnection
{
    private readonly AwsConnection _connection;

    /// <summary>
    /// Creates a new instance of the <see cref="AwsRegionalConnection" /> class.
    /// </summary>
    /// <param name="connection">The AWS Connection.</param>
    /// <param name="region">A string value that represents the Region System Name to use for the credentials.</param>
    public AwsRegionalConnection(AwsConnection connection, string region)
    {
        _connection = connection;
        // Looking up by system name, such as "us-west-2", resolves to the library's endpoint
        // object; clients are then cached under that endpoint's system name.
        Region = RegionEndpoint.GetBySystemName(region);
    }

    /// <summary>
    /// Gets the Region Endpoint of the connection.
    /// </summary>
    public RegionEndpoint Region { get; private init; }

    /// <summary>
    /// Creates an <see cref="AmazonEC2Client" /> from the specified connection using the specified region.
    /// </summary>
    /// <returns>A <see cref="AmazonEC2Client" />.</returns>
    public AmazonEC2Client CreateEC2Client() => _connection.CreateEC2Client(Region);

    /// <summary>
    /// Creates an <see cref="AmazonS3Client" /> using the specified connection and the specified region.
    /// </summary>
    /// <returns>A <see cref="AmazonS3Client" />.</returns>
    public AmazonS3Client CreateS3Client() => _connection.CreateS3Client(Region);

    /// <summary>
    /// Like the other factories, this returns the connection's cached client for this region, so
    /// repeated calls share one instance.
    /// </summary>
    public AmazonCloudFormationClient CreateCloudFormationClient() => _connection.CreateCloudFormationClient(Region);

    public AmazonSimpleSystemsManagementClient CreateSimpleSystemsManagementClient() => _connection.CreateSimpleSystemsManagementClient(Region);

    public AmazonCloudWatchClient CreateCloudWatchClient() => _connection.CreateCloudWatchClient(Region);

    public AmazonResourceGroupsClient CreateResourceGroupsClient() => _connection.CreateResourceGroupsClient(Region);

    /// <summary>
    /// Gets the account identifier for the current connection. This is used for building ARN's.
    /// </summary>
    /// <returns>A string value that contains the account identifier.</returns>
    public Task<string> GetAccountIdAsync() => _connection.GetAccountIdAsync();

    /// <summary>
    /// Gets an alias to the account.
    /// </summary>
    /// <returns>A list of <see cref="string"/> values that represent the account aliases.</returns>
    public Task<List<string>> GetAccountAliasesAsync() => _connection.GetAccountAliasesAsync();
}
