using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Allows external decorators to define if the underlying property or class has the attribute.
    /// </summary>
    public abstract class CaFlagsAttribute : Attribute
    {
        /// <summary>
        /// Applying a derived attribute marks the element by default; setting Value to false states
        /// the attribute is explicitly off.
        /// </summary>
        public CaFlagsAttribute()
        {
            Value = true;
        }

        /// <summary>
        /// Gets or sets whether the underlying element is decorated with the attribute.
        /// </summary>
        public bool Value { get; set; }
    }
}
