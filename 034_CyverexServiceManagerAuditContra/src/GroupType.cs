namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// Group Type Enumeration
    /// </summary>
    public enum GroupType
    {
        /// <summary>
        /// None
        /// </summary>
        None = -1,
        /// <summary>
        /// Unified Groups
        /// </summary>
        UnifiedGroups,
        /// <summary>
        /// AzureAD
        /// </summary>
        AzureAD,
        /// <summary>
        /// Unknown future value
        /// </summary>
        UnknownFutureValue,
    }
}
