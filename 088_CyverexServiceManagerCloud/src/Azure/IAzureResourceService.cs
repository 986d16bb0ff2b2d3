namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// The Azure resource operations; the locator hands it out as the cloud-neutral service for Azure sites.
    /// </summary>
    internal interface IAzureResourceService : ICloudResourceService
    {
    }
}
