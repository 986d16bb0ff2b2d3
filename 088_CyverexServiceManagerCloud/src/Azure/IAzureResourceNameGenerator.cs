namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Derives the Azure resource group name for a recovery target.
    /// </summary>
    internal interface IAzureResourceNameGenerator : ICloudResourceNameGenerator
    {
    }
}
