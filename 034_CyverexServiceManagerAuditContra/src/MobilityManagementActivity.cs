namespace Cyverex.ServiceManager.Audit.Contracts;

/// <summary>
/// Contains all the member names of MobilityManagement activities.
/// </summary>
public static class MobilityManagementActivity
{
    /// <summary>
    /// Policy
    /// </summary>
    public static class Policy
    {
        /// <summary>
        /// Delete policy
        /// </summary>
        public const string Delete = "Delete policy";
        /// <summary>
        /// Update mobility management policy
        /// </summary>
        public const string UpdateMobilityManagementPolicy = "Update mobility management policy";
    }
}
