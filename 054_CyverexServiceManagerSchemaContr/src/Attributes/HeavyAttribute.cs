using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as heavy value.
    /// That is something that requires additional queries/etc to the source
    /// in order to get the values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class HeavyAttribute : CaFlagsAttribute
    {
    }
}
