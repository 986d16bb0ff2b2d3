namespace Cyverex.ServiceManager.Cloud.AWS;

/// <summary>
/// Deploys, starts, stops and removes AWS recovery sites (one CloudFormation stack each).
/// </summary>
internal interface IAwsDeploymentService : ICloudSiteDeploymentService
{
}
