using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as a external lookup key. The property, upon
    /// receiving the value, will be replaced by the object ID corresponding
    /// to that external key. For example, an AD objectGuid property might
    /// be decorated this, pointing the SAMAccountName as external key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class LookupKeyAttribute : CaFlagsAttribute
    {
        /// <summary>
        /// Value is true by default through the base class.
        /// </summary>
        public LookupKeyAttribute() : base()
        {
        }
    }
}
