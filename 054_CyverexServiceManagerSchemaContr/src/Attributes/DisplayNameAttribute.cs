using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a class or property with a display name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, Inherited = true)]
    public sealed class DisplayNameAttribute : CaStringAttribute
    {
        /// <summary>
        /// The text is kept unchanged; readable labels from raw names come from DisplayNameHelper
        /// instead.
        /// </summary>
        public DisplayNameAttribute(string displayName)
            : base(displayName)
        {
        }
    }
}
