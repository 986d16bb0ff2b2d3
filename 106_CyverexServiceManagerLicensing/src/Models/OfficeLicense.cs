namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// Describes an Office 365 subscription license.
    /// </summary>
    public class OfficeLicense
    {
        /// <summary>
        /// What is the subscription's name used by Azure AD.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// How many licenses are consumed from the total pool.
        /// </summary>
        public int Consumed { get; set; }
        /// <summary>
        /// How many licenses are enabled.
        /// </summary>
        public int Enabled { get; set; }
        /// <summary>
        /// How many licenses are suspended. Suspended licenses are blocked from using the service. Users can be turned to suspended state after free grace period passes.
        /// </summary>
        public int Suspended { get; set; }
        /// <summary>
        /// How many licenses are currently in warning state. Warning state licenses are still operational but will be suspended after grace period.
        /// </summary>
        public int Warning { get; set; }
    }
}
