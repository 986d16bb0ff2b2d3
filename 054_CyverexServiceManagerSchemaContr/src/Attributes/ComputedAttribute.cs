using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as computed value.
    /// That is something that is read-only for the client,
    /// it might not be stored in the directory.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class ComputedAttribute : CaFlagsAttribute
    {
    }
}
