namespace Cyverex.ServiceManager.Cloud.AWS;

/// <summary>
/// Derives the CloudFormation stack name (the AWS site's resource group) for a recovery target.
/// </summary>
internal interface IAwsResourceNameGenerator : ICloudResourceNameGenerator
{
}
