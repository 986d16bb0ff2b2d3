using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Represents a specific time interval for a temporal query's results.
    /// </summary>
    public abstract class queryInterval : GraphObject
    {
        /// <summary>
        /// Subclasses overwrite this type name in their own constructors, so a serialized interval
        /// carries the most derived type name.
        /// </summary>
        public queryInterval()
        {
            this.objectType = TypeNames.GetCyverexFullName(nameof(queryInterval));
        }
        /// <summary>
        /// Gets or sets the query interval's object type.
        /// </summary>
        [Required]
        [System]
        public string objectType
        {
            // Marked required and system, so every interval must carry its type name for the
            // concrete subclass to be told apart.
            get => this.GetMember<string>(nameof(objectType));
            set => this.SetMember(value, nameof(objectType));
        }
    }
}
