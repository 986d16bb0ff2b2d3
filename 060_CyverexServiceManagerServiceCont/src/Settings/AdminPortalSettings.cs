namespace Cyverex.ServiceManager.Service.Contracts.Settings
{
    /// <summary>
    /// Plain settings holder with public setters so configuration binding can fill it.
    /// </summary>
    public sealed class AdminPortalSettings
    {
        /// <summary>
        /// Null when not configured.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Usernames who allowed to the portal when service is in failed state
        /// </summary>
        public string[] FailedStateAllowedUsers { get; set; }
    }
}
