namespace Cyverex.ServiceManager.Storage.Contracts.Models
{
    /// <summary>
    /// Describes a contained property.
    /// </summary>
    /// <seealso cref="object"/>
    public class ContainedProperty
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type of the parent.
        /// </summary>
        /// <value>The type of the parent.</value>
        public string ParentType { get; set; }

        /// <summary>
        /// Gets or sets the type of the property.
        /// </summary>
        /// <value>The type of the property.</value>
        public string PropertyType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the property is single valued.
        /// </summary>
        /// <value><c>true</c> if single valued; otherwise, <c>false</c>.</value>
        public bool SingleValued { get; set; }
    }
}
