namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Installs and updates the agents on the virtual machines of an Azure recovery site.
    /// </summary>
    internal interface IAzureAgentManagementService : ICloudAgentManagementService
    {
    }
}
