namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// The user licenses statistic  counter well defined names and meanings
    /// </summary>
    public class KnownCounterValues
    {
        /// <summary>
        /// The total hybrid users
        /// </summary>
        public const string TotalHybridUsers = "Hybrid or Cloud Users";

        /// <summary>
        /// The total non hybrid users
        /// </summary>
        public const string TotalNonHybridUsers = "Non-Hybrid Users";

        /// <summary>
        /// The total active directory enabled users
        /// </summary>
        public const string TotalADEnabledUsers = "AD Enabled Users";

        /// <summary>
        /// The per system hybrid users
        /// </summary>
        public const string PerSystemHybridUsers = "Exchange Online Licenses";

        /// <summary>
        /// The per system non hybrid users
        /// </summary>
        public const string PerSystemNonHybridUsers = " AD Enabled Non-Synced Users";

        /// <summary>
        /// The per system active directory enabled users
        /// </summary>
        public const string PerSystemADEnabledUsers = "AD Enabled Users";

        /// <summary>
        /// The others
        /// </summary>
        public const string Others = "Others";

        /// <summary>
        /// The total
        /// </summary>
        public const string Total = "Total";
    }
}
