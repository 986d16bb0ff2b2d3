using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Licensing
{
    /// <summary>
    /// Represents the value of an elements license tier annotation.
    /// </summary>
    public class licenseTierAnnotationValue : GraphObject
    {
        /// <summary>
        /// Gets or sets the license feature associated with the tier.
        /// </summary>
        public string feature
        {
            // Feature and level identify which tier this annotation value applies to.
            get => this.GetMember<string>(nameof(feature));
            set => this.SetMember(value, nameof(feature));
        }
        /// <summary>
        /// Gets or sets the license level for the tier.
        /// </summary>
        public int level
        {
            get => this.GetMember<int>(nameof(level));
            set => this.SetMember(value, nameof(level));
        }
        /// <summary>
        /// Gets or sets an array of disabled elements at the tier license level.
        /// </summary>
        public string[] disabledElements
        {
            // Disabled, read-only and writable element lists are held apart; nothing here stops an
            // element from being in more than one.
            get => this.GetMember<string[]>(nameof(disabledElements));
            set => this.SetMember(value, nameof(disabledElements));
        }
        /// <summary>
        /// Gets or sets an array of read-only elements at the tier license level.
        /// </summary>
        public string[] readOnlyElements
        {
            get => this.GetMember<string[]>(nameof(readOnlyElements));
            set => this.SetMember(value, nameof(readOnlyElements));
        }
        /// <summary>
        /// Gets or sets the writable elements at the tier license level.
        /// </summary>
        public string[] writableElements
        {
            get => this.GetMember<string[]>(nameof(writableElements));
            set => this.SetMember(value, nameof(writableElements));
        }
        /// <summary>
        /// Gets or sets the limitations at the tier license level.
        /// </summary>
        public propertyValueItem[] limitations
        {
            // Limits for this tier, held as property-value items.
            get => this.GetMember<propertyValueItem[]>(nameof(limitations));
            set => this.SetMember(value, nameof(limitations));
        }
    }
}
