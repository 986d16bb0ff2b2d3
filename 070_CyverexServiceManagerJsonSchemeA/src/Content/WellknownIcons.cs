using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Content
{
    /// <summary>
    /// Cyverex.ServiceManager icon names.
    /// </summary>
    public class WellknownIcons
    {
        /// <summary>
        /// The 'Add link' icon.
        /// </summary>
        public const string AddLink = "AddLink";

        /// <summary>
        /// The 'Remove link' icon.
        /// </summary>
        public const string RemoveLink = "RemoveLink";
    }
}
