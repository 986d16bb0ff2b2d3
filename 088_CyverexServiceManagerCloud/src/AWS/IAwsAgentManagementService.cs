namespace Cyverex.ServiceManager.Cloud.AWS;

/// <summary>
/// Installs and updates the agents on the EC2 instances of an AWS recovery site.
/// </summary>
internal interface IAwsAgentManagementService : ICloudAgentManagementService
{
}
