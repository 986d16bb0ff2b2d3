using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a class as convertible from backed classes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ConvertibleAttribute : CaFlagsAttribute
    {
        /// <summary>
        /// The base constructor already sets Value to true; this repeats it.
        /// </summary>
        public ConvertibleAttribute()
            : base()
        {
            Value = true;
        }
    }
}
