using System.Collections.Generic;

namespace Cyverex.ServiceManager.Licensing
{
    /// <summary>
    /// Licence rules recorded for a single schema target, either a type or an operation.
    /// </summary>
    internal class LicenseAnnotation
    {
        /// <summary>
        /// Target type or operation in the schema.
        /// </summary>
        internal string Target { get; set; }

        /// <summary>
        /// Product Ids or names.
        /// </summary>
        internal HashSet<string> ProductIds { get; set; }

        /// <summary>
        /// Valid license (or not).
        /// </summary>
        internal bool Valid { get; set; }

        /// <summary>
        /// Open to all.
        /// </summary>
        internal bool DefaultProducts { get; set; }

        /// <summary>
        /// Trials disabled.
        /// </summary>
        internal bool TrialDisabled { get; set; }

        /// <summary>
        /// No license checking.
        /// </summary>
        internal bool NoLicenseCheck { get; set; }
    }
}
