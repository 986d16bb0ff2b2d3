using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a class as dynamically defined by source.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DynamicTypeAttribute : CaStringAttribute
    {
        /// <summary>
        /// Keeps the source type name in the inherited Value.
        /// </summary>
        public DynamicTypeAttribute(string name)
            : base(name)
        {
        }
    }
}
