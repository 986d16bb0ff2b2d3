namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Maps a controller's OS version to the Azure marketplace image its recovery VM is built from.
    /// </summary>
    internal interface IAzureVMImageMapper : ICloudVMImageMapper
    {
    }
}
