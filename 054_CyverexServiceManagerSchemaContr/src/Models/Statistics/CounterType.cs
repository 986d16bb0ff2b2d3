namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// String constants naming counter kinds rather than an enum, so they can be compared with
    /// stored counter names.
    /// </summary>
    public class CounterType
    {
        /// <summary>
        /// The location and entitlement counter type
        /// </summary>
        public const string licenseCounter = "licenseCounter"; 
        
        /// <summary>
        /// The protected items counter type
        /// </summary>
        public const string protectedItemsCounter = "protectedItemsCounter"; 
    }
}
