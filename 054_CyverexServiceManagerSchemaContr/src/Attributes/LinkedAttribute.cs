using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as a linked object.
    /// This is the previous version of a navigation property.
    /// Use this only if you really ned to get a navigation property,
    /// our API requires a special setup when defining links/relations.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class LinkedAttribute : Attribute
    {
        /// <summary>
        /// No members; its presence alone marks the property.
        /// </summary>
        public LinkedAttribute() : base()
        {
        }
    }
}
