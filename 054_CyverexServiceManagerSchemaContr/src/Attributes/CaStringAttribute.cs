using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Allows external decorators to define the custom attribute in text form.
    /// </summary>
    public abstract class CaStringAttribute : Attribute
    {
        /// <summary>
        /// The value is stored as given; null and empty strings are accepted.
        /// </summary>
        public CaStringAttribute(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets or sets the text value of the attribute.
        /// </summary>
        public string Value { get; set; }
    }
}
