namespace Cyverex.ServiceManager.Cloud
{
    /// <summary>
    /// Stub for updating azure network settings
    /// </summary>
    public interface IUpdateCloudNetworkSettings
    {
        /// <summary>
        /// Update network security settings on agent side
        /// </summary>
        void UpdateNetworkSettings();
    }
}
