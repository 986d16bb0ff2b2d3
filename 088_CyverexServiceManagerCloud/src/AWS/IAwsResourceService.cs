namespace Cyverex.ServiceManager.Cloud.AWS
{
    /// <summary>
    /// The AWS resource operations (CloudFormation stacks stand in for resource groups, S3 buckets for storage
    /// accounts); the locator hands it out as the cloud-neutral service for AWS sites.
    /// </summary>
    internal interface IAwsResourceService : ICloudResourceService
    {
    }
}
