using EnsureThat;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Licensing
{
    /// <summary>
    /// Used to specify standard limit names that are used in Service Manager's default licensing scheme
    /// to apply certain licensing constraints.
    /// </summary>
    public class KnownLimitValues
    {
        /// <summary>
        /// These limit names are matched as exact strings, including spaces and hyphens, so
        /// changing them breaks existing licenses.
        /// </summary>
        public const string HybridUsers = "Hybrid Users";
        public const string NonHybridUsers = "Non-Hybrid Users";
    }
}
